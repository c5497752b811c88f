// Stand-in for the native half of the POS terminal's ECR library (the C++ side of soldetec, absent here):
// the global memory helpers that the managed wrappers call. Compiled into the soldetec assembly.
using System.Runtime.InteropServices;

internal static unsafe class Native
{
    public static void* @new(uint size) => NativeMemory.AllocZeroed(size);

    public static void delete(void* block, uint size) => NativeMemory.Free(block);

    public static void deleteArray(sbyte* block) => NativeMemory.Free(block);

    public static void __ExceptionPtrCopy(std.exception_ptr* target, std.exception_ptr* source)
    {
        *target = source == null ? default : *source;
    }

    public static void __ExceptionPtrDestroy(std.exception_ptr* target)
    {
        if (target != null)
            *target = default;
    }

    /// <summary>Unmanaged UTF-8 copy of text, freed with deleteArray; null stays null.</summary>
    internal static sbyte* copy(string text)
    {
        if (text == null)
            return null;
        var bytes = System.Text.Encoding.UTF8.GetBytes(text);
        var block = (sbyte*)NativeMemory.AllocZeroed((nuint)bytes.Length + 1);
        Marshal.Copy(bytes, 0, (nint)block, bytes.Length);
        return block;
    }

    internal static sbyte* copy(sbyte* text) => text == null ? null : copy(new string(text));

    /// <summary>The managed object that a native struct refers to through a GCHandle.</summary>
    internal static T target<T>(nint handle) where T : class
        => handle == 0 ? null : GCHandle.FromIntPtr(handle).Target as T;

    internal static nint handle(object owner) => GCHandle.ToIntPtr(GCHandle.Alloc(owner));

    internal static void freeHandle(ref nint handle)
    {
        if (handle != 0)
            GCHandle.FromIntPtr(handle).Free();
        handle = 0;
    }
}
