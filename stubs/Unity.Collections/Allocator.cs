// Stand-in for Unity.Collections: the allocator labels that buffers take.
namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}
