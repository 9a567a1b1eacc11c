namespace QuickWake.Core.Tests;

/// <summary>A Wigley half hull in the solver frame: 2 m long, 0.2 m beam, 0.125 m draft, 0.2 m deep,
/// keel at z = 0, bow towards +x, open on the centreplane y = 0, wall-sided above the waterline.</summary>
internal static class Wigley
{
    public const double L = 2.0, B = 0.2, T = 0.125, Depth = 0.2;
    /// <summary>
    /// Density 999.1 kg/m³ and gravity 9.80665 m/s², as the tests' mass-over-density checks assume.
    /// </summary>
    public static readonly Water Water = new(999.1, 1.139e-6, 9.80665, 0.0);

    /// <summary>
    /// A parabola in x times one in z below the draft, and constant above it. Zero at the keel and
    /// at both ends.
    /// </summary>
    public static double HalfBeam(double x, double z) =>
        B / 2 * (1 - Math.Pow(2 * x / L, 2)) * (z < T ? 1 - Math.Pow((T - z) / T, 2) : 1);

    public static (double[] Xyz, int[] Tri) Mesh()
    {
        // 41 × 17 vertices: columns of nz + 1 points, one column per x.
        const int nx = 40, nz = 16;
        var xyz = new List<double>();
        var tri = new List<int>();
        for (int i = 0; i <= nx; i++)
            for (int j = 0; j <= nz; j++)
            {
                double x = -L / 2 + L * i / nx, z = Depth * j / nz;
                xyz.AddRange([x, HalfBeam(x, z), z]);
            }
        int V(int i, int j) => i * (nz + 1) + j;
        for (int i = 0; i < nx; i++)
            for (int j = 0; j < nz; j++)   // faces turned outwards (+y)
                tri.AddRange([V(i, j), V(i, j + 1), V(i + 1, j + 1), V(i, j), V(i + 1, j + 1), V(i + 1, j)]);
        return (xyz.ToArray(), tri.ToArray());
    }

    /// <summary>Prepared as the plug-in's HullSetup does: floated to a mass, CG entered, form set, finalised.</summary>
    public static Hull Prepared(double massKg = 20, double vcgZ = 0.05)
    {
        var (xyz, tri) = Mesh();
        var hull = Hull.Create(xyz, tri, Water);
        // Floated first, so the LCB read next is at the floated waterline and the hull is
        // finalised level.
        hull.FloatToMass(massKg);
        var lcb = hull.GetHydrostatics().LcbX;
        hull.SetForm(HullForm.Automatic);
        hull.Finalise(lcb, vcgZ);
        return hull;
    }

    /// <summary>Closed stations over the whole length, starboard side up and port side down, as the plug-in cuts them.</summary>
    public static List<Section> Sections(int n = 80, int levels = 32)
    {
        var list = new List<Section>();
        for (int k = 0; k < n; k++)
        {
            // Stations sit at cell midpoints, never at the zero-beam ends. Each stands for L/n of
            // length.
            double x = -L / 2 + L * (k + 0.5) / n;
            var yz = new double[4 * (levels + 1)];
            // Starboard runs from the start of the array up to the deck, and port is mirrored down
            // from its end. The polygon therefore runs keel to keel, open only across the deck.
            for (int j = 0; j <= levels; j++)
            {
                double z = Depth * j / levels, y = HalfBeam(x, z);
                (yz[2 * j], yz[2 * j + 1]) = (y, z);
                (yz[4 * levels + 2 - 2 * j], yz[4 * levels + 3 - 2 * j]) = (-y, z);
            }
            list.Add(new Section(x, L / n, yz));
        }
        return list;
    }
}
