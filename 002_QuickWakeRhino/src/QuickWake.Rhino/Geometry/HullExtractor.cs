/*
 * Turns a selected Rhino object into a welded triangle mesh, then reduces it to the positive-y
 * half hull that the solver works on. Extract moves the mesh into the hull frame and reads its
 * bounding box to tell a whole hull, a half hull on either side of y = 0, or a catamaran pair
 * apart. A pair joined by a deck is first clipped below the join. SplitAt side areas and mirrored
 * extents test the symmetry, and an asymmetric demihull is swapped for an equivalent symmetric
 * mesh built from Stations and Station. The half is then stripped of centreplane faces, checked by
 * CheckSingleSheet and packed into flat arrays, and every rejection throws HullGeometryException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using QuickWake.Core;
using static System.FormattableString;

namespace QuickWake.Rhino.Geometry
{
    public static class HullExtractor
    {
        /// <summary>
        /// Largest allowed relative difference between the two side areas, and also the fraction of
        /// the overall width used as the clearance that marks demihulls as standing apart.
        /// </summary>
        public const double MaxAsymmetry = 0.01;
        /// <summary>
        /// Fraction of the hull's height that the lowest centreplane crossing must stand above the
        /// keel before the model is treated as a pair joined by a cross structure.
        /// </summary>
        public const double JoinedMinHeight = 0.1;
        public const int EquivalentStationCount = 121;
        public const int EquivalentLevels = 64;
        /// <summary>
        /// Largest share of the sampling lines in CheckSingleSheet that may cross more than one
        /// surface layer.
        /// </summary>
        public const double MaxMultiSheetFraction = 0.02;

        /// <summary>
        /// Edge lengths and tolerance scale with the model; for a 12 m model the maximum edge is
        /// 0.1 m and the minimum edge and tolerance are 3 mm.
        /// </summary>
        public static MeshingParameters DefaultMeshing(double modelLength) => new MeshingParameters {
            JaggedSeams = false,
            RefineGrid = true,
            SimplePlanes = false,
            ComputeCurvature = false,
            GridAspectRatio = 4,
            MaximumEdgeLength = modelLength / 120.0,
            MinimumEdgeLength = modelLength / 4000.0,
            Tolerance = modelLength / 4000.0,
            RelativeTolerance = 0,
            RefineAngle = global::Rhino.RhinoMath.ToRadians(10.0)
        };

        /// <summary>Mesh any supported geometry: a Mesh, a SubD, or a Brep or Extrusion built from faces.</summary>
        public static Mesh ToMesh(GeometryBase g, MeshingParameters mp)
        {
            Mesh result = null;

            // A Mesh input is duplicated so the caller's object is never changed by the
            // triangulation and welding below.
            if (g is Mesh m)
                result = m.DuplicateMesh();
            else if (g is SubD sd)
                result = Mesh.CreateFromSubD(sd, 4);
            else
            {
                // Types other than Mesh, SubD, Extrusion and Brep leave brep null, so they end at
                // the exception below.
                Brep brep = g is Extrusion e ? e.ToBrep() : g as Brep;
                Mesh[] parts = brep != null ? Mesh.CreateFromBrep(brep, mp) : null;
                if (parts != null && parts.Length > 0)
                {
                    // CreateFromBrep can return several meshes, and they are appended into one.
                    result = new Mesh();
                    foreach (var part in parts) result.Append(part);
                }
            }

            if (result == null || result.Faces.Count == 0)
                throw new HullGeometryException("the selected object could not be meshed");

            // Extract needs triangles only: it packs three indices per face and throws on a quad.
            result.Faces.ConvertQuadsToTriangles();
            result.Vertices.CombineIdentical(true, true);
            return result;
        }

        static BoundingBox Bounds(Mesh m) => m.GetBoundingBox(true);

        /// <summary>
        /// Align the mesh to the hull frame, deal with it being the full hull or a half with an open mirror plane,
        /// weld, check the halves are mirror images.
        /// <para/>
        /// Throws <see cref="HullGeometryException"/> when the model cannot be a hull in this frame.
        /// </summary>
        public static ExtractedHull Extract(Mesh modelMesh, HullFrame frame, bool catamaran = false)
        {
            // Work on a copy in double precision, so the caller's mesh is untouched and the
            // length-scaled tolerance below is not lost to single-precision rounding.
            Mesh mesh = modelMesh.DuplicateMesh();
            mesh.Vertices.UseDoublePrecisionVertices = true;

            // After this transform x runs along the hull, and y = 0 is where the frame expects the
            // centreplane.
            if (!mesh.Transform(frame.ToSolver))
                throw new HullGeometryException("could not transform the mesh to the hull frame");

            var bb = Bounds(mesh);
            double length = bb.Max.X - bb.Min.X;
            // Written as !(length > 0) so that a NaN length is rejected as well as zero.
            if (!(length > 0)) throw new HullGeometryException("the hull has no length along the forward axis");

            // the tolerance scales with the hull's own length, never an absolute number
            double tol = Math.Max(1e-6, 1e-5 * length);

            var notes = new List<string>();
            mesh.Vertices.Align(tol); // snap nearly coincident vertices together
            mesh.Vertices.CombineIdentical(true, true);
            // Several unconnected pieces after welding are reported in the notes but are not an
            // error.
            int pieces0 = mesh.DisjointMeshCount;
            if (pieces0 > 1)
                notes.Add(Invariant($"the hull mesh has {pieces0} unconnected pieces after welding"));

            // A whole hull reaches past the centreplane by more than tol on both sides.
            bool wholeHull = (bb.Min.Y < -tol) && (bb.Max.Y > tol);
            bool wasHalf = false;
            double asym = 0;
            // Middle of the box across; for y from -1.2 to 1.0 it is -0.1, and any shift of the
            // frame origin shows up here.
            var centreOfPair = 0.5 * (bb.Min.Y + bb.Max.Y);

            // a half hull has one side of its bounding box on the centreplane
            bool sideOnCentreplane = Math.Abs(bb.Min.Y) <= tol || Math.Abs(bb.Max.Y) <= tol;
            // The tuple holds the part above the cut, the two side areas and their relative
            // difference. A half hull lying on the centreplane is not split; it keeps its whole
            // mesh with zero areas and asymmetry 1, so the area checks below never count it as
            // symmetric.
            var below = wholeHull || !sideOnCentreplane ? SplitAt(mesh, centreOfPair) : (mesh, 0.0, 0.0, 1.0);

            // For a 2 m overall width the clearance is 20 mm.
            double clearance = Math.Max(tol, MaxAsymmetry * (bb.Max.Y - bb.Min.Y));

            // hulls joined by a tunnel or a bridge deck meet along their middle; the catamaran must be cut below
            // that part, where each demihull is on its own
            double capZ = double.NaN;
            bool cappedBelow = false;
            string capNote = "";
            // Tried only when the positive half comes within the clearance of the middle, as a
            // monohull or a pair joined along the middle would.
            if ((wholeHull || !sideOnCentreplane) && below.Item1.Faces.Count > 0
                && Bounds(below.Item1).Min.Y - centreOfPair <= clearance)
            {
                // For a monohull this is the keel; for joined demihulls it is the underside of the
                // tunnel or deck.
                double join = LowestOnPlane(mesh, centreOfPair, tol);
                // With a 1.5 m high model the join must be more than 0.15 m above the lowest
                // point.
                if (join - bb.Min.Z > JoinedMinHeight * (bb.Max.Z - bb.Min.Z))
                {
                    // Set even when the cut is rejected, so that a later single-sheet failure is
                    // reported as a joined catamaran.
                    cappedBelow = true;
                    var clipped = ClipBelow(mesh, join, tol);
                    var splitBelow = SplitAt(clipped, centreOfPair);
                    var bbBelow = Bounds(splitBelow.Item1);

                    // Only builds text for that failure message; the factor 1000 prints model
                    // units as millimetres.
                    if (splitBelow.Item1.Faces.Count > 0)
                        capNote = Invariant($" (below it they come {(bbBelow.Min.Y - centreOfPair) * 1000:F0} mm from the centreline and run {100 * (bbBelow.Max.X - bbBelow.Min.X) / length:F0} % of the length)");

                    // The clipped model is kept only if its demihulls then stand clear of the
                    // middle by more than the clearance and span at least half the hull length;
                    // otherwise the uncut mesh goes on.
                    if (splitBelow.Item1.Faces.Count > 0 && bbBelow.Min.Y - centreOfPair > clearance
                        && bbBelow.Max.X - bbBelow.Min.X >= 0.5 * length)
                    {
                        mesh = clipped;
                        below = splitBelow;
                        capZ = join;
                        notes.Add(Invariant($"catamaran joined by a tunnel or bridge deck: the demihulls are taken below its underside ({(join - bb.Min.Z) * 1000:F0} mm above the keel); the cross structure is left out"));
                    }
                }
            }

            // A zero spacing means no catamaran pair was found.
            double pairSpacing = 0, pairY = double.NaN;
            IReadOnlyList<DemihullStation> equivalent = null;

            // When the half beyond the centreplane stands clear of it, the model is a catamaran: the two demihulls
            // must be mirror images, and one of them is solved with their spacing.
            if ((wholeHull || !sideOnCentreplane) && below.Item1.Faces.Count > 0)
            {
                var demi = below.Item1;
                var dbb = Bounds(demi);

                // The positive half stands clear of the middle, so the model is two separate
                // demihulls.
                if (dbb.Min.Y - centreOfPair > clearance)
                {
                    // Item4 here compares the areas on either side of the pair centre, that is,
                    // one demihull against the other.
                    if (below.Item4 > MaxAsymmetry)
                        throw new HullGeometryException(
                            Invariant($"the two demihulls differ (wetted-surface areas differ by {below.Item4 * 100:F1} %); ") +
                            "QuickWake solves one demihull for both, so they must be mirror images");

                    // Mirroring the whole model about the pair centre brings the negative demihull
                    // onto the positive side, so its box must match the positive demihull's box.
                    var demiFlipped = mesh.DuplicateMesh();
                    demiFlipped.Transform(global::Rhino.Geometry.Transform.Mirror(new Plane(new Point3d(0, centreOfPair, 0), Vector3d.YAxis)));
                    var bbMirror = Bounds(SplitAt(demiFlipped, centreOfPair).Item1);

                    // The largest difference among the six box extents; for a 10 m hull it may
                    // reach 50 mm before the pair is rejected.
                    double gap = Math.Max(Math.Max(Math.Abs(bbMirror.Min.X - dbb.Min.X),
                        Math.Abs(bbMirror.Max.X - dbb.Max.X)),
                        Math.Max(Math.Max(Math.Abs(bbMirror.Min.Y - dbb.Min.Y), Math.Abs(bbMirror.Max.Y - dbb.Max.Y)),
                        Math.Max(Math.Abs(bbMirror.Min.Z - dbb.Min.Z), Math.Abs(bbMirror.Max.Z - dbb.Max.Z))));
                    if (gap > Math.Max(10 * tol, 0.005 * length))
                        throw new HullGeometryException(
                            Invariant($"the two demihulls differ (their extents differ by up to {gap * 1000:F1} mm, mirrored); ") +
                            "QuickWake solves one demihull for both, so they must be mirror images, side by side");

                    // a demihull that is not symmetric about its own centreplane is replaced by its equivalent
                    // symmetric hull
                    double dipc = 0.5 * (dbb.Min.Y + dbb.Max.Y);
                    // Splitting the demihull about the middle of its own box measures how far it
                    // is from being symmetric in itself.
                    var cutc = SplitAt(below.Item1, dipc);
                    if (cutc.Item4 > MaxAsymmetry)
                    {
                        // The equivalent hull replaces the stations, the demihull centre (now its
                        // centroid in y) and the split tuple.
                        var eq = Equivalent(below.Item1, length, cutc.Item4, notes);
                        equivalent = eq.Item1;
                        dipc = eq.Item2;
                        cutc = eq.Item3;
                    }
                    // Centre-to-centre spacing; with the pair centre at 0 and the demihull centre
                    // at 1.5 it is 3.0.
                    pairSpacing = 2 * (dipc - centreOfPair);
                    pairY = centreOfPair;

                    if (equivalent == null)
                        notes.Add(Invariant($"catamaran: two demihulls {pairSpacing * 1000:F0} mm apart, centre to centre; ") +
                            "one demihull is solved, with the hulls' interference");
                    // From here the demihull's own positive half is handled like the half of a
                    // whole hull, centred at dipc.
                    below = cutc;
                    centreOfPair = dipc;
                }
            }

            // a hull flagged as a catamaran that is not symmetric is solved as its equivalent symmetric hull
            if (catamaran && pairSpacing == 0
                && (wholeHull || !sideOnCentreplane) && below.Item4 > MaxAsymmetry
                && below.Item2 > 0 && below.Item3 > 0)
            {
                // The whole mesh, not a split, is cut into sections for the equivalent hull.
                var eq = Equivalent(mesh, length, below.Item4, notes);
                equivalent = eq.Item1;
                below = eq.Item3;
                centreOfPair = eq.Item2;
            }

            // a full hull, a catamaran pair or a symmetric model is cut down to its half
            bool symmetric = wholeHull || pairSpacing > 0 || equivalent != null
                || (!sideOnCentreplane && below.Item4 <= MaxAsymmetry && below.Item2 > 0 && below.Item3 > 0);

            if (symmetric)
            {
                // Side areas of 10.3 and 9.7 give 0.6 / 20 = 0.03, above MaxAsymmetry, so the
                // model is rejected.
                if (below.Item2 <= 0 || below.Item3 <= 0 || below.Item4 > MaxAsymmetry)
                    throw new HullGeometryException(
                        Invariant($"the hull is not symmetric about its centreplane (side areas differ by {below.Item4 * 100:F1} %); ") +
                        "check the forward axis or model a half hull");
                asym = below.Item4;

                // The frame's centreplane is moved by the same offset that the mesh is translated
                // back, so the solver frame and the half mesh stay consistent.
                if (Math.Abs(centreOfPair) > tol)
                {
                    frame = frame.WithCentreplaneShift(frame.CentreplaneShift - centreOfPair);
                    if (pairSpacing == 0 && equivalent == null)
                        notes.Add(Invariant($"centreplane taken from the bounding box ({centreOfPair * 1000:F1} mm off the frame origin)"));
                }
                mesh = below.Item1;
                mesh.Translate(0, -centreOfPair, 0);
                // Welds the vertices that the clipping in SplitAt added once per triangle.
                mesh.Vertices.CombineIdentical(true, true);
            }
            else if (bb.Max.Y <= tol)
            {
                // a half hull modelled on the negative side of the centreplane is mirrored over
                mesh.Transform(global::Rhino.Geometry.Transform.Mirror(new Plane(Point3d.Origin, Vector3d.YAxis)));
                // The mirror reverses the winding, and flipping the faces and normals restores
                // their orientation.
                mesh.Flip(true, true, true);
                wasHalf = true;
                bb = Bounds(mesh);
            }

            bb = Bounds(mesh);
            // The half must reach y = 0 within tol or within 1 % of its width, whichever is
            // larger.
            if (bb.Min.Y > Math.Max(tol, MaxAsymmetry * (bb.Max.Y - bb.Min.Y)))
                throw new HullGeometryException(
                    Invariant($"the half hull does not reach the centreplane (closest point {bb.Min.Y * 1000:F1} mm away); ") +
                    "move the frame origin onto the centreplane");

            // faces lying on the centreplane are dropped
            var cut = new List<int>();
            // A face with all three corners within tol of y = 0 lies in the mirror plane, such as
            // a lid closing a half model, and is removed.
            for (int i = 0; i < mesh.Faces.Count; i++)
            {
                var f = mesh.Faces[i];
                if (Math.Abs(mesh.Vertices.Point3dAt(f.A).Y) < tol
                    && Math.Abs(mesh.Vertices.Point3dAt(f.B).Y) < tol
                    && Math.Abs(mesh.Vertices.Point3dAt(f.C).Y) < tol)
                    cut.Add(i);
            }
            if (cut.Count > 0) mesh.Faces.DeleteFaces(cut, true);
            int before = mesh.Faces.Count;
            // The faces removed here are counted for DroppedDegenerateFaces.
            mesh.Faces.CullDegenerateFaces();
            int culled = before - mesh.Faces.Count;
            mesh.Compact();
            if (mesh.Faces.Count == 0) throw new HullGeometryException("no hull surface left after removing centreplane faces");

            // pin vertices that ended up on or behind the mirror plane to the plane itself
            int nv = mesh.Vertices.Count;
            var xyz = new double[3 * nv];
            for (int i = 0; i < nv; i++)
            {
                var p = mesh.Vertices.Point3dAt(i);
                // Any vertex below tol, including one slightly negative after clipping, is set
                // exactly onto the plane in the solver copy; HalfMesh itself is not moved.
                double y = p.Y < tol ? 0.0 : p.Y;
                xyz[3 * i] = p.X; xyz[3 * i + 1] = y; xyz[3 * i + 2] = p.Z;
            }

            // Flat index array, three per triangle, matching the vertex order in xyz.
            var tris = new int[3 * mesh.Faces.Count];
            for (int i = 0; i < mesh.Faces.Count; i++)
            {
                var f = mesh.Faces[i];
                if (f.IsQuad) throw new HullGeometryException("internal error: quad left after triangulation");
                tris[3 * i] = f.A; tris[3 * i + 1] = f.B; tris[3 * i + 2] = f.C;
            }

            // An equivalent hull is built as one sheet and skips the check; a failure after a deck
            // cut is rethrown with capNote and the conditions that cut had to meet.
            if (equivalent == null)
            {
                // the half hull must be a single surface layer; an equivalent hull is built as one and is not checked
                try { CheckSingleSheet(mesh, tol); }
                catch (HullGeometryException e) when (cappedBelow)
                {
                    throw new HullGeometryException(
                        "a catamaran joined by a tunnel or bridge deck, whose demihulls could not be taken apart below it" + capNote +
                        "; they must stand 1 % of the beam clear of the centreline and run half the boat's length: " + e.Message);
                }
            }

            var result = new ExtractedHull
            {
                Frame = frame,
                HalfMesh = mesh,
                Xyz = xyz,
                Triangles = tris,
                WasFullHull = symmetric,
                CentreOffset = symmetric ? centreOfPair : 0,
                Mirrored = wasHalf,
                AsymmetryFraction = asym,
                DroppedCentreplaneFaces = cut.Count,
                DroppedDegenerateFaces = culled,
                SolverBox = mesh.GetBoundingBox(true),
                CatamaranSpacing = pairSpacing,
                CapZ = capZ,
                EquivalentStations = equivalent,
                PairCentreY = pairY
            };
            result.Notes.AddRange(notes);
            return result;
        }

        /// <summary>
        /// The equivalent symmetric hull of an asymmetric demihull, built from its stations about their
        /// centroid, with its centre and the mesh and areas of one side.
        /// </summary>
        static (IReadOnlyList<DemihullStation>, double, (Mesh, double, double, double)) Equivalent(Mesh demi, double length, double asym, List<string> notes)
        {
            // Stations keeps only non-empty sections, and fewer than three cannot describe a hull.
            var stations = Stations(demi, EquivalentStationCount, EquivalentLevels);
            if (stations.Count < 3)
                throw new HullGeometryException("the demihull could not be cut into sections for its equivalent symmetric hull");

            // The y of the stations' centroid becomes the centre of the equivalent hull.
            double yc = Demihull.CentroidY(stations, double.PositiveInfinity);
            // EquivalentMesh returns flat vertex and triangle arrays; each vertex is shifted by yc
            // so the mesh sits about the demihull's centroid.
            var sheet = Demihull.EquivalentMesh(stations);
            var m = new Mesh();
            m.Vertices.UseDoublePrecisionVertices = true;
            for (int i = 0; i < sheet.Item1.Length / 3; i++)
                m.Vertices.Add(sheet.Item1[3 * i], sheet.Item1[3 * i + 1] + yc, sheet.Item1[3 * i + 2]);
            for (int i = 0; i < sheet.Item2.Length / 3; i++)
                m.Faces.AddFace(sheet.Item2[3 * i], sheet.Item2[3 * i + 1], sheet.Item2[3 * i + 2]);
            m.Normals.ComputeNormals();

            double area = AreaMassProperties.Compute(m)?.Area ?? 0;
            notes.Add(Invariant($"asymmetric demihulls (their sides differ by {asym * 100:F0} % in area): solved as their ") +
                "equivalent symmetric hull, half the demihull's chord at each station and height; " +
                "the camber part (side force) is not modelled");
            // The same area is given for both sides with asymmetry 0, so the symmetry checks in
            // Extract pass for this mesh.
            return (stations, yc, (m, area, area, 0));
        }

        static List<DemihullStation> Stations(Mesh demi, int count, int levels)
        {
            var bb = demi.GetBoundingBox(true);
            var length = bb.Max.X - bb.Min.X;

            // at the very bow or stern a surface can end edge-on to the x axis, so the stations keep off the ends
            double lo = bb.Min.X + 0.001 * length, hi = bb.Max.X - 0.001 * length;
            // Cosine spacing crowds stations towards bow and stern; with 121 stations the second
            // lies about 0.017 % of the span from lo, and the 61st at mid-span.
            var xs = Enumerable.Range(0, count).Select(i => lo + (hi - lo) * 0.5 * (1 - Math.Cos(Math.PI * i / (count - 1)))).ToList();

            var cuts = HullSections.CutAll(demi, xs);
            // Keyed by x, the dictionary keeps stations in order, and a refined cut at an x
            // already present replaces the earlier one.
            var result = new SortedDictionary<double, DemihullStation>();
            for (int i = 0; i < xs.Count; i++)
            {
                var st = Station(cuts[i], xs[i], levels, length);
                if (st != null) result[st.X] = st;
            }

            // where the keel height changes fast between two stations, cut again half way along
            for (int pass = 0; pass < 16; pass++)
            {
                var sorted = result.Values.ToList();
                var extra = new List<double>();
                for (int i = 0; i + 1 < sorted.Count; i++)
                {
                    var a = sorted[i]; var b = sorted[i + 1];
                    // r is the taller of the two sections, top level minus keel level.
                    double r = Math.Max(a.Z[a.Z.Length - 1] - a.Z[0], b.Z[b.Z.Length - 1] - b.Z[0]);
                    // A pair is split when the keel heights differ by more than a quarter of r,
                    // unless the stations are already within 0.02 % of the length of each other.
                    if (Math.Abs(a.Z[0] - b.Z[0]) > 0.25 * r && b.X - a.X > 2e-4 * length)
                        extra.Add(0.5 * (a.X + b.X));
                }
                if (extra.Count == 0) break;
                var cuts2 = HullSections.CutAll(demi, extra);
                for (int i = 0; i < extra.Count; i++)
                {
                    var st = Station(cuts2[i], extra[i], levels, length);
                    if (st != null) result[st.X] = st;
                }
            }
            return result.Values.ToList();
        }

        /// <summary>One section: its chord and height level by level, from the keel up to the sheer (and, with
        /// <see cref="DemihullStation.Girth"/>, its girth below each level). Null where the cut is empty or has
        /// no height.</summary>
        static DemihullStation Station(List<Polyline> cut, double x, int levels, double length)
        {
            // Each polyline is broken into segments in the section's (y, z) plane.
            var segments = new List<((double Y, double Z) A, (double Y, double Z) B)>();
            foreach (var p in cut)
                for (int i = 0; i + 1 < p.Count; i++)
                    segments.Add(((p[i].Y, p[i].Z), (p[i + 1].Y, p[i + 1].Z)));
            if (segments.Count == 0) return null;

            // z0 and z1 are the keel and the top of the section.
            double z0 = segments.Min(s => Math.Min(s.A.Z, s.B.Z));
            double z1 = segments.Max(s => Math.Max(s.A.Z, s.B.Z));
            if (z1 - z0 <= 1e-6 * length) return null;

            double eps = 1e-9 * (z1 - z0);
            var Z = new double[levels];
            var chords = new double[levels];
            var moments = new double[levels];
            var girth = new double[levels];
            for (int j = 0; j < levels; j++)
            {
                // Levels are spread evenly from keel to top; 64 levels give 63 equal steps.
                Z[j] = z0 + (z1 - z0) * j / (levels - 1);
                // The first and last levels are moved eps inside the range for the chord, while
                // the girth below takes the exact level.
                var (chord, moment, _) = Demihull.ChordAt(segments, Math.Clamp(Z[j], z0 + eps, z1 - eps));
                chords[j] = chord; moments[j] = moment;
                girth[j] = Demihull.GirthBelow(segments, Z[j]);
            }
            return new DemihullStation(x, Z, chords, moments) { Girth = girth };
        }

        /// <summary>Height of the lowest point of the mesh on the plane y = y0.</summary>
        static double LowestOnPlane(Mesh m, double y0, double tol)
        {
            double z = double.PositiveInfinity;
            foreach (var f in m.Faces)
            {
                // Quads are handled too, as this may run on a mesh that has not been triangulated.
                var corners = f.IsQuad
                    ? new[] { m.Vertices.Point3dAt(f.A), m.Vertices.Point3dAt(f.B), m.Vertices.Point3dAt(f.C), m.Vertices.Point3dAt(f.D) }
                    : new[] { m.Vertices.Point3dAt(f.A), m.Vertices.Point3dAt(f.B), m.Vertices.Point3dAt(f.C) };
                for (int i = 0; i < corners.Length; i++)
                {
                    var a = corners[i]; var b = corners[(i + 1) % corners.Length];
                    double sa = a.Y - y0, sb = b.Y - y0;
                    // A corner within tol of the plane counts directly; otherwise an edge whose
                    // ends lie on opposite sides gives an interpolated height, e.g. sa = -0.1 at z
                    // 1 and sb = 0.3 at z 2 give 1.25. With no crossing the result stays positive
                    // infinity.
                    if (Math.Abs(sa) <= tol) z = Math.Min(z, a.Z);
                    else if ((sa < 0) != (sb < 0) && Math.Abs(sb) > tol)
                        z = Math.Min(z, a.Z + (b.Z - a.Z) * (sa / (sa - sb)));
                }
            }
            return z;
        }

        /// <summary>Keep the surface on and below the plane z = z0.</summary>
        static Mesh ClipBelow(Mesh m, double z0, double tol)
        {
            var below = new Mesh();
            below.Vertices.UseDoublePrecisionVertices = true;
            var poly = new List<Point3d>(5);

            void Tri(Point3d a, Point3d b, Point3d c)
            {
                // A triangle lying within tol of the cutting plane is dropped, so no cap surface
                // is kept along the cut.
                if (Math.Abs(a.Z - z0) <= tol && Math.Abs(b.Z - z0) <= tol && Math.Abs(c.Z - z0) <= tol) return;
                var t = new[] { a, b, c };
                poly.Clear();
                for (int i = 0; i < 3; i++)
                {
                    var p = t[i]; var q = t[(i + 1) % 3];
                    double sp = z0 - p.Z, sq = z0 - q.Z;
                    // Corners at or below z0 are kept, and each edge crossing the plane adds its
                    // crossing point, giving a polygon of three or four points.
                    if (sp >= 0) poly.Add(p);
                    if ((sp >= 0) != (sq >= 0)) poly.Add(p + (q - p) * (sp / (sp - sq)));
                }
                // Pieces that are too small or lie wholly on the cut plane are skipped.
                if (poly.Count < 3 || poly.TrueForAll(q => Math.Abs(q.Z - z0) <= tol)) return;

                int i0 = below.Vertices.Count;
                foreach (var p in poly) below.Vertices.Add(p);
                // The polygon is fan-triangulated from its first point.
                for (int i = 1; i + 1 < poly.Count; i++) below.Faces.AddFace(i0, i0 + i, i0 + i + 1);
            }

            foreach (var f in m.Faces)
            {
                var a = m.Vertices.Point3dAt(f.A); var b = m.Vertices.Point3dAt(f.B); var c = m.Vertices.Point3dAt(f.C);
                Tri(a, b, c);
                // A quad is taken as the two triangles a-b-c and a-c-d.
                if (f.IsQuad) Tri(a, c, m.Vertices.Point3dAt(f.D));
            }
            // Each triangle added its own copies of its corners, so shared corners are welded
            // here.
            below.Vertices.CombineIdentical(true, true);
            below.Faces.CullDegenerateFaces();
            below.Normals.ComputeNormals();
            return below;
        }

        /// <summary>Check that the surface is a single layer along y over its whole footprint.</summary>
        static void CheckSingleSheet(Mesh m, double tol)
        {
            var bb = m.GetBoundingBox(true);
            // the gap that separates two layers is scaled by the half-hull width
            double t = Math.Max(10 * tol, 1e-3 * (bb.Max.Y - bb.Min.Y));
            int hits = 0;
            int multiple = 0;
            const int nx = 80;
            const int nz = 30;
            // An 80 by 30 grid of lines across y, at the cell centres of the box's x-z footprint,
            // each reaching 1 unit past the box on both sides.
            for (int a = 0; a < nx; a++)
            {
                double x = bb.Min.X + (a + 0.5) / nx * (bb.Max.X - bb.Min.X);
                for (int b = 0; b < nz; b++)
                {
                    double z = bb.Min.Z + (b + 0.5) / nz * (bb.Max.Z - bb.Min.Z);
                    var line = new global::Rhino.Geometry.Line(x, bb.Min.Y - 1, z, x, bb.Max.Y + 1, z);
                    var pts = global::Rhino.Geometry.Intersect.Intersection.MeshLine(m, line);
                    if (pts == null || pts.Length == 0) continue;
                    hits++;
                    var ys = pts.Select(p => p.Y).OrderBy(v => v).ToList();
                    int runs = 1;
                    // Sorted hits are grouped into runs wherever the jump exceeds t, so close
                    // hits, as at a shared edge, count as one layer.
                    for (int i = 1; i < ys.Count; i++) if (ys[i] - ys[i - 1] > t) runs++;
                    if (runs > 1) multiple++;
                }
            }
            // With 1000 lines hitting the surface and 25 of them crossing two layers the share is
            // 2.5 %, above 2 %, so the mesh is rejected.
            if (hits > 0 && (double)multiple / hits > MaxMultiSheetFraction)
                throw new HullGeometryException(
                    Invariant($"the half hull has more than one surface layer along y on {100.0 * multiple / hits:F0} % of sample lines; ") +
                    "remove internal, duplicated or nested surfaces (they would be counted as extra volume)");
        }

        /// <summary>
        /// Split a triangle mesh at y = y0: the part with y &gt; y0 (clipped onto the plane), the area on the
        /// y &gt; y0 side, the area on the y &lt; y0 side, and the relative difference of those areas.
        /// </summary>
        static (Mesh plus, double areaPlus, double areaMinus, double asym) SplitAt(Mesh m, double y0)
        {
            var plus = new Mesh();
            plus.Vertices.UseDoublePrecisionVertices = true;
            double ap = 0, am = 0;

            var above = new List<Point3d>(5);
            var below = new List<Point3d>(5);

            // side = +1 keeps the part with y at or above h and side = -1 the part at or below it;
            // points on the plane go to both.
            void Clip(Point3d[] t, double h, double side, List<Point3d> poly)
            {
                poly.Clear();
                for (int i = 0; i < 3; i++)
                {
                    var p = t[i]; var q = t[(i + 1) % 3];
                    double sp = side * (p.Y - h), sq = side * (q.Y - h);
                    if (sp >= 0) poly.Add(p);
                    if ((sp >= 0) != (sq >= 0)) poly.Add(p + (q - p) * (sp / (sp - sq)));
                }
            }

            // Summing the cross products of the fan gives twice the area of the planar polygon.
            double Area(List<Point3d> poly)
            {
                var s = Vector3d.Zero;
                for (int i = 1; i + 1 < poly.Count; i++)
                    s += Vector3d.CrossProduct(poly[i] - poly[0], poly[i + 1] - poly[0]);
                return 0.5 * s.Length;
            }

            void Triangle(Point3d a, Point3d b, Point3d c)
            {
                var t = new[] { a, b, c };
                Clip(t, y0, +1, above);
                Clip(t, y0, -1, below);
                // Both sides add to the areas, but only the y > y0 part is built into the returned
                // mesh.
                ap += Area(above); am += Area(below);

                if (above.Count < 3) return;
                int i0 = plus.Vertices.Count;
                foreach (var p in above) plus.Vertices.Add(p);
                for (int i = 1; i + 1 < above.Count; i++) plus.Faces.AddFace(i0, i0 + i, i0 + i + 1);
            }

            foreach (var f in m.Faces)
            {
                var a = m.Vertices.Point3dAt(f.A); var b = m.Vertices.Point3dAt(f.B); var c = m.Vertices.Point3dAt(f.C);
                Triangle(a, b, c);
                if (f.IsQuad) Triangle(a, c, m.Vertices.Point3dAt(f.D));
            }

            plus.Vertices.CombineIdentical(true, true);
            plus.Faces.CullDegenerateFaces();
            plus.Normals.ComputeNormals();

            // Areas 10.3 and 9.7 give 0.03; the 1e-12 floor keeps an empty mesh from dividing by
            // zero.
            double asym = Math.Abs(ap - am) / Math.Max(1e-12, ap + am);
            return (plus, ap, am, asym);
        }
    }
}
