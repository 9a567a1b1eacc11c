/*
 * Declares the P/Invoke entry points of a native library for hull geometry, hydrostatics, flow,
 * wave, planing-load and propeller calculations, along with the status codes they return. The
 * static constructor registers a resolver that loads a platform-specific library file from the
 * assembly's folder. The type has an explicit static constructor, so that registration runs before
 * the first call into any member. A hull comes back from mc_hull_create as a raw IntPtr and is
 * released through mc_hull_destroy, while the calls in between take a HullHandle.
 */
using System;
using System.Runtime.InteropServices;

namespace QuickWake.Core;

// Mirrors michell_capi.h. Every entry point takes/returns only
// scalars, arrays and simple structs.
internal static class NativeMethods
{
    /// <summary>
    /// Resolve compares this name exactly; imports under any other library name use the runtime's
    /// default search.
    /// </summary>
    internal const string Lib = "michell_capi";

    // MUST equal MC_ABI_VERSION in the native header.
    internal const int AbiVersion = 9;
    /// <summary>
    /// The int-returning entry points report status: zero means success, and other values such as
    /// MC_E_LICENSE are error codes whose text can be read through LastError.
    /// </summary>
    internal const int MC_OK = 0;
    internal const int MC_E_LICENSE = -6;
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] internal static extern int mc_abi_version();
    /// <summary>
    /// Returns a pointer to a native string rather than a managed string, so callers must convert
    /// it themselves, as LastError does.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] internal static extern IntPtr mc_version();
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] internal static extern IntPtr mc_last_error();
    /// <summary>
    /// CharSet.Ansi makes the marshaller pass the token as a narrow, null-terminated C string.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)] internal static extern int mc_set_client_token(string token);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] internal static extern int mc_entitlement_query(ref McEntitlement ent);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int mc_hull_create(double[] xyz, int nv, int[] tri, int nt, ref McEnv env, out IntPtr hull);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int mc_hull_float_to_mass(HullHandle hull, double massKg, out double waterline);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int mc_hull_set_waterline(HullHandle hull, double z);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int mc_hull_finalise(HullHandle hull, double lcgX, double vcgZ);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int mc_hull_set_form(HullHandle hull, int form);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int mc_hull_set_catamaran(HullHandle hull, double separationM);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int mc_hull_hydrostatics(HullHandle hull, ref McHydro hydro);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int mc_solve_point(HullHandle hull, double speed, ref McOpts opts, ref McPoint point);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void mc_hull_destroy(IntPtr hull);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int mc_hull_vertex_count(HullHandle hull);
    /// <summary>
    /// Arrays marked [Out] must be allocated by the caller at their full size; the marshaller
    /// copies what the native side writes back into them.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int mc_propeller_wake(
        HullHandle hull, double speed, double heaveM, double trimDeg,
        double[] centreRef, double dHub, double dProp, int nRadial, int nTheta, int includeLocal,
        [Out] double[] axial, [Out] double[] radial, [Out] double[] tangential, ref McWake wake);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int mc_prop_operate(HullHandle hull, ref McPropCase c, int blades, double diameterM,
                                               double pitchRatio, double ear, ref McPropPoint point);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int mc_prop_design_rpm(HullHandle hull, ref McPropCase c, int blades, double rpm,
                                                  double dMaxM, ref McPropPoint point);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int mc_prop_design_diameter(HullHandle hull, ref McPropCase c, int blades, double dMaxM,
                                                       ref McPropPoint point);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int mc_prop_disk_pressure(HullHandle hull, ref McPropCase c, double diameterM,
                                                     double[] xyz, int n, [Out] double[] pOut,
                                                     [Out] double[] centreRestOut);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int mc_hull_posed_vertices(HullHandle hull, double heaveM, double trimDeg,
                                                      [Out] double[] xyz, out double waterline);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int mc_hull_flow_at_vertices(HullHandle hull, double speed, double heaveM, double trimDeg,
                                                        [Out] double[] xyz, [Out] double[] uvw, out double waterline);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int mc_flow_at_points(HullHandle hull, double speed, double heaveM, double trimDeg,
                                                 double[] xyz, int n, [Out] double[] uvw, out double waterlineZ);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int mc_wave_elevation(HullHandle hull, double speed, double heaveM, double trimDeg,
                                                 double[] xs, int nx, double[] ys, int ny, [Out] double[] z,
                                                 out double waterline);
    /// <summary>
    /// The native side reports through nOut how much of the output array it filled, so only that
    /// part is meaningful.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int mc_planing_load(HullHandle hull, double speed, double heaveM, double trimDeg,
                                               int nBins, [Out] double[] output, out int nOut);

    static NativeMethods()
    {
        // Registering twice for the same assembly throws, and the static constructor guarantees
        // this line runs exactly once.
        NativeLibrary.SetDllImportResolver(typeof(NativeMethods).Assembly, Resolve);
    }

    private static IntPtr Resolve(string name, System.Reflection.Assembly asm, DllImportSearchPath? path)
    {
        // Returning IntPtr.Zero tells the runtime to fall back to its default probing, both for
        // other names and when the load below fails.
        if (name != Lib) return IntPtr.Zero;
        // The assembly's Location can be empty, for example in a single-file app, and
        // GetDirectoryName then yields null; in that case AppContext.BaseDirectory is used
        // instead.
        string dir = System.IO.Path.GetDirectoryName(asm.Location) ?? AppContext.BaseDirectory;
        // For example, on Linux this loads "<dir>/libmichell_capi.so", and on Windows it loads
        // "<dir>/michell_capi.dll".
        string file = OperatingSystem.IsWindows() ? "michell_capi.dll"
                    : OperatingSystem.IsMacOS() ? "libmichell_capi.dylib" : "libmichell_capi.so";
        return NativeLibrary.TryLoad(System.IO.Path.Combine(dir, file), out var h) ? h : IntPtr.Zero;
    }

    /// <summary>
    /// The body is empty on purpose: calling this forces the static constructor to run, so the
    /// resolver is in place before any import is resolved.
    /// </summary>
    internal static void EnsureResolver() { /* static ctor already registered */ }
    /// <summary>
    /// A null error pointer converts to null, which is returned as an empty string so callers never
    /// get null.
    /// </summary>
    internal static string LastError() => Marshal.PtrToStringAnsi(mc_last_error()) ?? "";
}
