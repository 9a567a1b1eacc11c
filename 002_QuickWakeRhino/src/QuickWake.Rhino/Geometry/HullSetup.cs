using System.Globalization;
using QuickWake.Core;
using Rhino;
using Rhino.Geometry;

namespace QuickWake.Rhino.Geometry;

/// <summary>
/// The user's choices for one hull setup, given in model units and model points. Prepare converts
/// them to solver metres through the hull's frame.
/// </summary>
public sealed class HullInput
{
    public ForwardAxis Forward { get; set; }
    public Point3d FrameOrigin { get; set; } = Point3d.Origin;   // model point the transverse centreplane is solved at
    public bool FloatToMass { get; set; } = true;                // if false, sit on WaterlineModelZ
    public double MassKg { get; set; }                           // the full hull's mass
    public double WaterlineModelZ { get; set; }                  // in model units, relative to the world origin
    public Point3d? CentreOfGravity { get; set; }                // model point; null puts LCG at the LCB and VCG at the waterline
    public Water Water { get; set; } = new(999.1, 1.139e-6, 9.80665, 0.0);
    public HullForm Form { get; set; }
    public bool Catamaran { get; set; }                          // a catamaran even if no spacing is entered here
    public double SpacingModel { get; set; }                     // centre to centre, model units; 0 = taken from the model
    public double HeelDeg { get; set; }                          // imposed heel to starboard, degrees
}

/// <summary>
/// The extracted hull with its frame decided, floated to its mass or waterline, and its
/// Rhino-side hydrostatics check and solver hull held side by side.
/// </summary>
public sealed class HullSetup : IDisposable
{
    public ExtractedHull Extracted { get; }
    public double CatamaranSpacing { get; private init; }        // centre to centre, m (0 = single hull)
    public double TwinOffsetY { get; private init; }             // solver y of the second demihull's centreplane
    public Water Water { get; private init; } = new(999.1, 1.139e-6, 9.80665, 0.0);
    public Hull Hull { get; }
    public Hydrostatics Hydrostatics { get; }
    public RhinoHydrostatics.Result? RhinoCheck { get; }
    public bool CgDefaulted { get; }             // no CG entered: LCG put on the LCB, VCG at the waterline
    public HullFrame Frame => Extracted.Frame;
    public HeelCase? Heel { get; private set; }

    // Each cut works on its own copy of the half mesh.
    private readonly object _meshLock = new();
    /// <summary>
    /// The lock keeps two callers from duplicating the shared half mesh at the same time.
    /// </summary>
    public Mesh CopyHalfMesh() { lock (_meshLock) return Extracted.HalfMesh.DuplicateMesh(); }

    /// <summary>
    /// HalfBox is taken once, here, from the half mesh as extracted.
    /// </summary>
    private HullSetup(ExtractedHull x, Hull h, Hydrostatics hy, RhinoHydrostatics.Result? check, bool cgDefaulted)
    {
        Extracted = x;
        Hull = h;
        Hydrostatics = hy;
        RhinoCheck = check;
        CgDefaulted = cgDefaulted;
        HalfBox = x.HalfMesh.GetBoundingBox(accurate: true);
    }

    /// <summary>
    /// Order matters. Extraction fixes the frame. The hull is floated before an equivalent
    /// demihull's centreplane can move. The CG is read through the final frame. Any throw after
    /// Hull.Create disposes the hull and rethrows.
    /// </summary>
    public static HullSetup Prepare(RhinoDoc doc, GeometryBase geom, HullInput input)
    {
        // Written as !(MassKg > 0) so a NaN mass is refused, as well as zero or a negative one.
        if (input.FloatToMass && !(input.MassKg > 0.0))
            throw new HullGeometryException("set the full-hull mass, or give a waterline instead");

        var frame = HullFrame.ForDocument(doc, input.FrameOrigin, input.Forward);
        var diag = geom.GetBoundingBox(accurate: true).Diagonal.Length;
        var x = HullExtractor.Extract(HullExtractor.ToMesh(geom, HullExtractor.DefaultMeshing(diag)), frame, input.Catamaran);
        // Extraction can move the frame, so every later conversion must use this one.
        frame = x.Frame;
        var pairAsModelled = x.CatamaranSpacing > 0.0;
        var spacing = x.CatamaranSpacing;
        // An entered spacing counts only for a catamaran (a modelled pair or the flag). On a
        // monohull it is ignored.
        if ((pairAsModelled || input.Catamaran) && input.SpacingModel > 0.0)
        {
            // Model units to metres: 3000 at 0.001 m per unit gives 3.0 m.
            spacing = input.SpacingModel * frame.MetresPerUnit;
            // Only a spacing that differs from the modelled pair's is noted.
            if (pairAsModelled && Math.Abs(spacing - x.CatamaranSpacing) > 1e-6 * Math.Max(1.0, spacing))
                x.Notes.Add(string.Format(Inv, "catamaran spacing {0:F4} m as entered, not the model's {1:F4} m",
                    spacing, x.CatamaranSpacing));
        }
        else if (!pairAsModelled && input.Catamaran)
            spacing = 2.0 * Math.Abs(x.CentreOffset);   // a single demihull modelled at its place off the centreline
        // This also refuses a NaN spacing. A lone demihull drawn on the centreline gives 0 here.
        if (input.Catamaran && !(spacing > 0.0))
            throw new HullGeometryException("set the catamaran spacing (centre to centre), or model the demihull at its place off the centreline, or both demihulls");
        // The twin lies one spacing away on the other side. It is at -spacing for a modelled pair
        // or a demihull at y >= 0, at +spacing for one at negative y, and at 0 for a single hull.
        // With 3 m and the demihull at y = +1.5, the twin is at solver y -3.
        var twinOffset = spacing <= 0.0 ? 0.0 : (pairAsModelled || x.CentreOffset >= 0.0) ? -spacing : spacing;

        var hull = Hull.Create(x.Xyz, x.Triangles, input.Water);
        try
        {
            var equivalent = x.EquivalentStations != null;
            // An equivalent demihull's spacing depends on the waterline, so its SetCatamaran waits
            // until the centreplane has moved below.
            if (spacing > 0.0 && !equivalent) hull.SetCatamaran(spacing);

            double waterZ;
            if (input.FloatToMass)
            {
                // Each demihull of a pair floats at half the mass; a lone hull at the whole mass.
                waterZ = hull.FloatToMass(spacing > 0.0 ? 0.5 * input.MassKg : input.MassKg);
            }
            else
            {
                // The entered waterline is a model height; it becomes a solver height through the
                // frame.
                waterZ = frame.HeightToSolver(input.WaterlineModelZ);
                hull.SetWaterline(waterZ);
            }

            // With an equivalent demihull, the centreplane is moved to the immersed-volume centroid
            // at rest, and the spacing and twin offset follow it.
            if (equivalent)
            {
                var restY = Demihull.CentroidY(x.EquivalentStations!, waterZ);
                // A centroid that is not finite means nothing of the demihull is under this
                // waterline.
                if (!double.IsFinite(restY))
                    throw new HullGeometryException("the demihull is not immersed at this waterline");
                // Shifting the frame by -dy puts the solver centreplane on the centroid. A CG
                // entered later is converted through this shifted frame.
                var dy = restY - x.CentreOffset;
                x.Frame = x.Frame.WithCentreplaneShift(x.Frame.CentreplaneShift - dy);
                frame = x.Frame;
                x.CentreOffset = restY;
                // For a modelled pair, the spacing is twice the centroid's distance from the
                // pair's centre. With the centre at 0 and the centroid at 1.2 m, the spacing is
                // 2.4 m.
                if (pairAsModelled) x.CatamaranSpacing = 2.0 * (restY - x.PairCentreY);
                // unless entered, the spacing follows the moved centreplane
                if (!(input.SpacingModel > 0.0)) spacing = pairAsModelled ? x.CatamaranSpacing : 2.0 * Math.Abs(restY);
                // The same side rule as before, now applied with the moved centre.
                twinOffset = spacing <= 0.0 ? 0.0 : (pairAsModelled || x.CentreOffset >= 0.0) ? -spacing : spacing;
                x.Notes.Add(string.Format(Inv,
                    "catamaran: two demihulls {1:F0} mm apart, centre to centre, each centreplane at the real demihull's immersed-volume centroid at rest ({0:F0} mm from the boat's centreline); one demihull is solved, with the hulls' interference",
                    1000.0 * (pairAsModelled ? restY - x.PairCentreY : Math.Abs(restY)), 1000.0 * spacing));
                // A lone demihull whose centroid falls on the boat's centreline gives no spacing
                // and is refused here.
                if (!(spacing > 0.0)) throw new HullGeometryException("set the catamaran spacing (centre to centre)");
                hull.SetCatamaran(spacing);
            }

            // A tunnel or bridge deck joining the demihulls must clear the waterline; a small
            // clearance is noted.
            if (double.IsFinite(x.CapZ))
            {
                var floor = x.SolverBox.Min.Z;             // the hull's lowest point, solver metres
                var clear = x.CapZ - waterZ;
                // Written as !(clear > 0) so a waterline at or above the underside is refused, and
                // so is a NaN.
                if (!(clear > 0.0)) throw new HullGeometryException(string.Format(Inv,
                    "the waterline is {0:F0} mm above the underside of the tunnel or bridge deck joining the demihulls; QuickWake solves the demihulls below it",
                    -1000.0 * clear));
                // A clearance under a quarter of the depth from the lowest point to the waterline
                // is noted. With the waterline 0.40 m above the lowest point, the limit is 0.10 m,
                // so a clearance of 0.08 m is noted.
                if (clear < 0.25 * (waterZ - floor)) x.Notes.Add(string.Format(Inv,
                    "the tunnel or bridge deck's underside is only {0:F0} mm above the waterline at rest; a run that sinks the boat that far is outside the model",
                    1000.0 * clear));
            }

            // LCG set to LCB and VCG at the waterline when the user gave no CG point.
            var cgDefaulted = !input.CentreOfGravity.HasValue;
            Point3d cg;
            if (cgDefaulted)
            {
                // The default CG needs the LCB of the floated hull, read before Finalise.
                var hy = hull.GetHydrostatics();
                cg = new Point3d(hy.LcbX, 0.0, waterZ);
            }
            else
            {
                // An entered CG is a model point, converted through the frame as it stands after
                // any centreplane shift.
                cg = frame.PointToSolver(input.CentreOfGravity!.Value);
            }

            hull.SetForm(input.Form);
            hull.Finalise(lcgX: cg.X, vcgZ: cg.Z);
            // Read again after Finalise so the hydrostatics carry the LCG and VCG just set.
            var hydrostatics = hull.GetHydrostatics();

            // The equivalent demihull's wetted area at rest against the model's; a difference over
            // 0.5 % is noted.
            if (x.EquivalentStations != null)
            {
                var sEquiv = Demihull.WettedArea(x.EquivalentStations, waterZ);
                var sModel = hydrostatics.WettedArea;
                // sEquiv must be finite and positive for the ratio to mean anything. 10.06 against
                // 10.00 m2 is +0.6 % and is noted.
                if (double.IsFinite(sEquiv) && sEquiv > 0.0 && Math.Abs(sModel / sEquiv - 1.0) > 0.005)
                    x.Notes.Add(string.Format(Inv,
                        "the equivalent demihull's wetted area at rest differs from the real one's by {0:+0.0;-0.0} % ({1:F3} vs {2:F3} m2); friction is computed on the equivalent's",
                        100.0 * (sModel / sEquiv - 1.0), sModel, sEquiv));
            }

            // The document's absolute tolerance, converted to metres for the boolean.
            var tol = doc.ModelAbsoluteTolerance * frame.MetresPerUnit;
            var check = RhinoHydrostatics.Submerged(geom, frame, waterZ, tol);
            // a half model's solid counts twice; a modelled pair is reported per demihull
            if (check != null && !x.WasFullHull) check = check with { Volume = 2.0 * check.Volume };
            // Both corrections apply in turn, so a half model of a pair is doubled and then
            // halved.
            if (check != null && x.CatamaranSpacing > 0.0) check = check with { Volume = 0.5 * check.Volume };

            var setup = new HullSetup(x, hull, hydrostatics, check, cgDefaulted)
            {
                CatamaranSpacing = spacing,
                TwinOffsetY = twinOffset,
                Water = input.Water,
            };
            // An imposed heel is allowed only on a single hull, within ±60 degrees. The !(... <=
            // 60) form also refuses NaN.
            if (input.HeelDeg != 0.0)
            {
                if (spacing > 0.0)
                    throw new HullGeometryException("an imposed heel is not modelled for catamarans");
                if (!(Math.Abs(input.HeelDeg) <= 60.0))
                    throw new HullGeometryException("the heel must be within 60 degrees");
                // An ArgumentException from the heel build is passed on as a
                // HullGeometryException. Any throw here also disposes the hull through the outer
                // catch.
                try { setup.Heel = BuildHeel(setup, input.HeelDeg, input.Water); }
                catch (ArgumentException e) { throw new HullGeometryException(e.Message); }
            }
            return setup;
        }
        catch
        {
            hull.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The upright equivalent hull comes first because its static trim is passed to the heeled one.
    /// Both share the upright volume and CG.
    /// </summary>
    private static HeelCase BuildHeel(HullSetup setup, double heelDeg, Water water)
    {
        var h = setup.Hydrostatics;
        var upright = HullSections.Build(setup);
        // the same hull again, with its stations clustered towards the ends
        var ends = HullSections.BuildAt(setup, HullSections.EndClustered(setup));
        var volume = Stability.UprightBelow(upright, h.WaterlineZ).Item1;
        var cg = (h.LcgX, 0.0, h.VcgZ);
        var uprightHull = QuickWake.Core.Heel.Equivalent(upright, ends, volume, cg, 0.0, 0.0, HullExtractor.EquivalentLevels);
        var heeled = QuickWake.Core.Heel.Equivalent(upright, ends, volume, cg, heelDeg, uprightHull.StaticTrimDeg, HullExtractor.EquivalentLevels);

        IReadOnlyList<string> outside;
        // An unmeasurable form does not stop the heel case; it is listed as outside the range.
        try { outside = DsyhsResistance.OutsideRange(DsyhsForm.FromSections(ends, h.WaterlineZ, h.WettedArea)); }
        catch (ArgumentException) { outside = ["the form could not be measured"]; }
        return HeelCase.Prepare(heeled, uprightHull, setup.Hull, water,
            h.PlaningForm ? HullForm.Planing : HullForm.Displacement, outside);
    }

    private static string F(double v, string fmt) => v.ToString(fmt, Inv);
    /// <summary>
    /// Rounds before formatting so a value that rounds to zero takes the unsigned section. 0.0004
    /// at 3 decimals gives "0.000"; 1.5 at 1 decimal gives "+1.5".
    /// </summary>
    private static string Signed(double v, int decimals)
    {
        var zero = "0." + new string('0', decimals);
        return Math.Round(v, decimals).ToString("+" + zero + ";-" + zero + ";" + zero, Inv);
    }

    /// <summary>One line per thing the plugin has done or noticed, for the command's reply.</summary>
    public IEnumerable<string> Describe()
    {
        var x = Extracted;
        var h = Hydrostatics;
        yield return $"QuickWake hull: {x.Xyz.Length / 3} vertices, {x.Triangles.Length / 3} triangles, " +
                     (x.WasFullHull ? $"full hull (sides differ by {F(x.AsymmetryFraction * 100, "F2")} %)" : x.Mirrored ? "half hull (mirrored from -y)" : "half hull") +
                     $", {x.DroppedCentreplaneFaces} centreplane faces removed";
        foreach (var n in x.Notes) yield return "  " + n;
        if (CatamaranSpacing > 0.0)
            yield return $"  catamaran: demihulls {F(CatamaranSpacing, "F4")} m apart, centre to centre; " +
                         $"the hydrostatics below are per demihull " +
                         $"(the boat: displacement {F(2.0 * h.Displacement, "F6")} m3, mass {F(2.0 * h.Mass, "F2")} kg, " +
                         $"wetted area {F(2.0 * h.WettedArea, "F4")} m2); " +
                         $"resistance is for both hulls";
        // Adding 0.0 turns a rounded -0 into +0, so "-0.0000" is never printed.
        yield return $"  waterline z {F(Math.Round(h.WaterlineZ, 4) + 0.0, "F4")} m, " +
                     $"displacement {F(h.Displacement, "F6")} m3, mass {F(h.Mass, "F2")} kg";
        yield return $"  Lwl {F(h.LengthWl, "F4")} m, Bwl {F(h.BeamWl, "F4")} m, T {F(h.Draft, "F4")} m, " +
                     $"S {F(h.WettedArea, "F4")} m2, Cb {F(h.BlockCoefficient, "F4")}";
        yield return $"  LCB x {F(h.LcbX, "F4")} m, LCG x {F(h.LcgX, "F4")} m, " +
                     $"VCG z {F(Math.Round(h.VcgZ, 4) + 0.0, "F4")} m" +
                     (CgDefaulted ? " (CG defaulted: above the LCB, at the waterline)" : "") +
                     $", deadrise {F(h.DeadriseDeg, "F1")} deg, {(h.PlaningForm ? "planing" : "displacement")} form" +
                     (h.HasTransom ? $", transom beam {F(h.BeamTransom, "F3")} m" : ", no transom");
        if (Heel is { } hc)
        {
            var p = hc.Geometry.Particulars;
            var u = hc.Upright.Particulars;
            yield return $"  heel {F(hc.Geometry.HeelDeg, "F1")} deg to starboard (imposed): floats at trim {Signed(hc.Geometry.StaticTrimDeg, 3)} deg " +
                         $"({Signed(hc.Upright.StaticTrimDeg, 3)} upright); " +
                         $"Lwl {F(p.Lwl, "F4")} m ({F(u.Lwl, "F4")} upright), Bwl {F(p.Bwl, "F4")} m ({F(u.Bwl, "F4")}), " +
                         $"Tc {F(p.Tc, "F4")} m ({F(u.Tc, "F4")}), Cx {F(p.Cx, "F3")} ({F(u.Cx, "F3")}); " +
                         $"wetted area x{F(hc.Geometry.WettedArea / hc.Upright.WettedArea, "F4")} of upright" +
                         (hc.Geometry.SplitStations > 0 ? $"; {hc.Geometry.SplitStations} stations cut into pieces (a chine or the deck edge in the water)" : "");
            yield return "  the heeled hull is solved as its symmetric thickness part (half the heeled chord at each station and height), added to the upright result as the difference from the same construction upright; side force, induced drag and the camber part's waves are not modelled";
        }
        if (RhinoCheck == null)
            yield return "  Rhino check: not available (the object is not a closed solid)";
        else
        {
            var rc = RhinoCheck;
            // The relative difference from Rhino's volume. The 1e-12 floor keeps a zero check
            // volume from dividing by zero. 1.02 against 1.00 m3 shows "+2.00 %".
            var dv = (h.Displacement - rc.Volume) / Math.Max(1e-12, rc.Volume);
            yield return $"  Rhino check ({rc.Method}{(x.WasFullHull ? "" : ", half solid x 2")}): " +
                         $"displacement {F(rc.Volume, "F6")} m3 ({Signed(dv * 100, 2)} %), " +
                         $"LCB x {F(rc.LcbX, "F4")} m ({Signed((h.LcbX - rc.LcbX) * 1000, 1)} mm)";
        }
    }

    /// <summary>Disposes the hull and its heel case; the rest is ordinary data.</summary>
    public void Dispose()
    {
        Heel?.Dispose();
        Hull.Dispose();
    }

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // The half mesh's bounding box.
    public BoundingBox HalfBox { get; }
}
