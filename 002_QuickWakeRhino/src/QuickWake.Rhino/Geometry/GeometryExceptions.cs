using System;

namespace QuickWake.Rhino.Geometry
{
    /// <summary>Raised when Rhino geometry cannot provide the mesh QuickWake needs.</summary>
    public sealed class HullGeometryException : Exception
    {
        /// <summary>
        /// Carries only a message; no inner exception is kept.
        /// </summary>
        public HullGeometryException(string message) : base(message) { }
    }
}
