// Stand-in for Unity.Collections (referenced by the plug-in's usings): written from the plug-in's calls; not Unity's code.
namespace Unity.Collections
{
    public enum Allocator { Temp }
}
