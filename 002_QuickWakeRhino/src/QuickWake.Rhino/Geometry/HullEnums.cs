using QuickWake.Core;
using QuickWake.Rhino.Util;
using Rhino;
using Rhino.Geometry;

namespace QuickWake.Rhino.Geometry {
    /// <summary>Which horizontal model axis the boat's bow points along.</summary>
    public enum ForwardAxis {
        /// <summary>
        /// Keep 0–3 in this order; QuickWakeHull casts the option list index.
        /// </summary>
        PosX = 0,
        NegX = 1,
        PosY = 2,
        NegY = 3
    }

    public enum HullResistanceSource {
        ThinShip = 0,
        Dsyhs = 1
    }
}
