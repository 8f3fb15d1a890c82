/*
 * Holds the plugin's fixed identifier, display name and version strings.
 */
namespace PresentMimic;

public static class PluginInfo
{
    public const string PLUGIN_GUID = "JalbeRo.PresentMimic";
    public const string PLUGIN_NAME = "PresentMimic";
    public const string PLUGIN_VERSION = "0.4.0";
}
