/*
 * Reinterprets a buffer struct as a run of its element type. It returns a read-only span of a
 * given length, or a reference to an indexed element, with no bounds check against the buffer's
 * real size.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

internal static class InlineArrayUnsafeExtensions
{
    internal static ReadOnlySpan<TElement> InlineArrayAsReadOnlySpan<TBuffer, TElement>(
        in TBuffer buffer,
        int length)
    {
        return MemoryMarshal.CreateReadOnlySpan(
            reference: in Unsafe.As<TBuffer, TElement>(ref Unsafe.AsRef(in buffer)),
            length: length);
    }

    internal static ref TElement InlineArrayElementRef<TBuffer, TElement>(
        ref TBuffer buffer,
        int index)
    {
        return ref Unsafe.Add(ref Unsafe.As<TBuffer, TElement>(ref buffer), index);
    }
}
