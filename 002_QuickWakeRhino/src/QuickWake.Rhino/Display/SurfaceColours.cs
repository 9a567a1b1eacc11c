/*
 * Lists the colour schemes that can be chosen for displayed surfaces.
 */
using Rhino.Display;

namespace QuickWake.Rhino.Display {
    public enum SurfaceColours {
        Ocean = 0,
        CrestTrough = 1,
        Monochrome = 2,
        Jet = 3
    }
}
