/*
 * Reports the Mono runtime's garbage-collected heap size through a native call, cast to uint.
 */
using System.Runtime.InteropServices;


internal static class ProfileUtils
{
    [DllImport("mono", EntryPoint = "mono_gc_get_heap_size")]
    extern static long mono_gc_get_heap_size();

    public static uint GetMonoHeapSize()
    {
        return (uint)mono_gc_get_heap_size();
    }
}
