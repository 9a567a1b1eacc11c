/*
 * Owns a native hull pointer; zero counts as invalid, and release destroys it through the native
 * library.
 */
namespace QuickWake.Core;

using System.Runtime.InteropServices;

internal sealed class HullHandle : SafeHandle
{
    public HullHandle() : base(System.IntPtr.Zero, true) { }
    internal HullHandle(nint h) : this() => SetHandle(h);
    public override bool IsInvalid => handle == System.IntPtr.Zero;
    protected override bool ReleaseHandle()
    {
        NativeMethods.mc_hull_destroy(handle);
        return true;
    }
}
