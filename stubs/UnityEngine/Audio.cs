// Stand-in for Unity's audio: clips made from samples, and sources that play, stop and play
// one-shots, recording what they played and at what volume.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public sealed class AudioClip : Object
    {
        float[] data = Array.Empty<float>();
        public int samples => data.Length / Math.Max(1, channels);
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new() { name = name, data = new float[lengthSamples * channels], channels = channels, frequency = frequency };
        public bool SetData(float[] values, int offsetSamples) { Array.Copy(values, 0, data, offsetSamples * channels, Math.Min(values.Length, data.Length - offsetSamples * channels)); return true; }
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f, pitch = 1f, spatialBlend, minDistance = 1f, maxDistance = 500f, dopplerLevel = 1f;
        public bool loop;
        public AudioRolloffMode rolloffMode;
        public Audio.AudioMixerGroup outputAudioMixerGroup;
        public bool isPlaying { get; private set; }
        /// <summary>Every clip this source started, with its volume, in order.</summary>
        public List<(AudioClip clip, float volume)> played = new();
        public void Play() { isPlaying = clip != null; if (isPlaying) played.Add((clip, volume)); }
        public void Stop() => isPlaying = false;
        public void PlayOneShot(AudioClip oneShot, float volumeScale = 1f) { if (oneShot != null) played.Add((oneShot, volumeScale)); }
        internal override void OnCloned() { played = new(); isPlaying = false; }
    }

    /// <summary>Serialises public fields only, as the engine's JSON utility does.</summary>
    public static class JsonUtility
    {
        /// <summary>
        /// Private fields marked SerializeField are left out here, while Unity's JsonUtility
        /// includes them.
        /// </summary>
        static readonly System.Text.Json.JsonSerializerOptions options = new()
        {
            IncludeFields = true,
            NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals,
            TypeInfoResolver = new System.Text.Json.Serialization.Metadata.DefaultJsonTypeInfoResolver
            {
                Modifiers =
                {
                    info =>
                    {
                        if (info.Kind != System.Text.Json.Serialization.Metadata.JsonTypeInfoKind.Object) return;
                        for (int i = info.Properties.Count - 1; i >= 0; i--)
                            if (info.Properties[i].AttributeProvider is not System.Reflection.FieldInfo) info.Properties.RemoveAt(i);
                    }
                }
            }
        };
        public static string ToJson(object value) => System.Text.Json.JsonSerializer.Serialize(value, value.GetType(), options);
        public static T FromJson<T>(string json) => System.Text.Json.JsonSerializer.Deserialize<T>(json, options);
    }
}

namespace UnityEngine.Audio
{
    public sealed class AudioMixerGroup : Object { }
}
