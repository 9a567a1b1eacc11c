namespace QuickWake.Core;

/// <summary>
/// Sail-force model of a sloop rig: lift and drag coefficient tables for the main, the jib, the
/// symmetric spinnaker and the gennaker against apparent wind angle, combined by area, with induced
/// drag, flat and reef factors, and the windage of the above-water hull and the mast.
/// </summary>
public sealed class SailModel
{
    /// <summary>
    /// Air density in kg/m³, the standard sea-level value. It scales every force computed here.
    /// </summary>
    public const double AirDensity = 1.225;

    /// <summary>
    /// Surface roughness length of the log wind profile, in metres.
    /// </summary>
    private const double Z0 = 0.005;
    /// <summary>
    /// Reference height of the tws10 input, in metres. WindAt returns tws10 unchanged at this
    /// height.
    /// </summary>
    private const double ZRef = 10.0;

    // Induced-drag factors of the main, jib, spinnaker and gennaker.
    private const double KpMain = 0.01379;
    private const double KpJib = 0.016;
    private const double KpSym = 0.02639;
    private const double KpAsym = 0.02648;

    // Windage drag coefficients: above-water hull, mast front and side, bare mast above the sails.
    private const double CdHull = 0.816;
    private const double CdMastFront = 0.4;
    private const double CdMastSide = 0.6;
    private const double CdMastBare = 0.8;

    /// <summary>
    /// Apparent wind angle, in degrees, below which a spinnaker or gennaker is not counted as carried.
    /// </summary>
    public const double SpinnakerMinAwaDeg = 28.0;

    private readonly Rig _rig;
    private readonly Pchip _mainCl, _mainCd;               // against apparent wind angle, degrees
    private readonly Pchip _jibCl, _jibCd;
    private readonly Pchip _symCl, _symCd, _asyCl, _asyCd;
    private readonly Pchip _kheff;
    private readonly double _loa, _beam, _freeboard;

    /// <summary>
    /// Builds the coefficient splines for the rig's tune and spinnaker plan. A rig that reports
    /// problems is refused with an <see cref="ArgumentException"/>.
    /// </summary>
    public SailModel(Rig rig, double loa, double beam, double meanFreeboard)
    {
        // The rig is validated before any state is stored, so every constructed model holds a rig
        // with no reported problems.
        var defects = rig.Problems();
        if (defects.Count > 0)
            throw new ArgumentException("The rig is not usable: " + string.Join("; ", defects) + ".");

        // A negative freeboard is clamped to 0, and 0 switches the hull windage term off in
        // Forces.
        _rig = rig;
        (_loa, _beam, _freeboard) = (loa, beam, Math.Max(0, meanFreeboard));

        // The tune selects the main's Cl and Cd tables and the jib's Cl table. The jib's Cd table
        // is the same for both tunes.
        var high = rig.Tune == RigTune.High;
        _mainCl = new Pchip(MainB, high ? MainClHigh : MainClLow);
        _mainCd = new Pchip(MainB, high ? MainCdHigh : MainCdLow);
        _jibCl = new Pchip(JibB, high ? JibClHigh : JibClLow);
        _jibCd = new Pchip(JibB, JibCd);
        _symCl = new Pchip(SpinB, SymCl);
        _symCd = new Pchip(SpinB, SymCd);
        // The pole tables match the free gennaker's up to 100°. From 115° they depart, and at 150°
        // and above they equal the symmetric spinnaker's.
        _asyCl = new Pchip(SpinB, rig.GennakerOnPole ? AsymPoleCl : AsymCl);
        _asyCd = new Pchip(SpinB, rig.GennakerOnPole ? AsymPoleCd : AsymCd);
        _kheff = new Pchip(KheffB, Kheff);
    }

    public Rig Rig => _rig;

    /// <summary>
    /// Whether this rig can hoist <paramref name="set"/>.
    /// </summary>
    public bool Carries(SailSet set) => set switch
    {
        SailSet.Jib => true,
        SailSet.Spinnaker => _rig.CarriesSpinnaker,
        SailSet.Gennaker => _rig.CarriesGennaker,
        _ => false,
    };

    /// <summary>
    /// The smallest reef factor allowed for <paramref name="set"/>.
    /// </summary>
    public static double MinReef(SailSet set) => set == SailSet.Jib ? 0.5 : 0.85;

    /// <summary>
    /// The smallest flat factor allowed for <paramref name="set"/>.
    /// </summary>
    public static double MinFlat(SailSet set) => set == SailSet.Jib ? 0.4 : 0.53;

    /// <summary>
    /// True wind at height <paramref name="z"/> above the waterline, off the ten-metre figure, by the
    /// logarithmic profile over water of 5 millimetres roughness.
    /// </summary>
    public static double WindAt(double tws10, double z)
        => tws10 * Math.Log(Math.Max(z, 0.01) / Z0) / Math.Log(ZRef / Z0);

    /// <summary>
    /// <see cref="WindAt"/> combined with the boat speed into the apparent wind, the cross component
    /// reduced by heel, returned as apparent angle and speed.
    /// </summary>
    public static (double AwaRad, double Speed) Apparent(double tws10, double twaRad, double speed, double heelRad, double z)
    {
        // The height is floored at 0.01 m so the logarithm stays finite. At that floor the wind is
        // ln 2 / ln 2000 ≈ 0.09 of tws10.
        var wind = WindAt(tws10, z);
        // Along-boat component: the boat speed adds to the wind's projection, so a head wind
        // raises it. The cross component is shortened by cos(heel), and Atan2 keeps its sign.
        var awa = wind * Math.Cos(twaRad) + speed;
        var cwa = wind * Math.Sin(twaRad) * Math.Cos(heelRad);
        return (Math.Atan2(cwa, awa), Math.Sqrt(awa * awa + cwa * cwa));
    }

    /// <summary>
    /// Drive, heeling force and heeling moment of the main with <paramref name="set"/>, at the given
    /// flat and reef factors, including the windage of the hull and the mast.
    /// </summary>
    public AeroForce Forces(SailSet set, double tws10, double twaRad, double speed, double heelRad,
        double flat, double reef)
    {
        var r = _rig;
        // Reef scales areas by its square and heights linearly. A reef of 0.9 leaves 81% of the
        // area. The main's CE sits 0.4·P·reef above Bas.
        var (hbi, mainArea, mainCe) = (r.Hbi, r.MainArea * reef * reef, r.Bas + 0.4 * r.P * reef);

        (double Area, double Height, Pchip Cl, Pchip Cd, double Kp) sh = set switch
        {
            SailSet.Jib => (r.JibArea, r.JibCeHeight, _jibCl, _jibCd, KpJib),
            SailSet.Spinnaker => (r.SpinnakerArea, r.SpinnakerCeHeight, _symCl, _symCd, KpSym),
            _ => (r.GennakerArea, r.SpinnakerCeHeight, _asyCl, _asyCd, KpAsym),
        };
        // Any set other than Jib or Spinnaker takes the gennaker entry, with the spinnaker's CE
        // height.
        var area = sh.Area * reef * reef;
        var sailCe = sh.Height * reef;

        var total = mainArea + area;
        var cosHeel = Math.Cos(heelRad);
        var ceEstimate = hbi + (mainArea * mainCe + area * sailCe) / total;
        // First guess of the CE height is area-weighted. It is projected by cos(heel) to set the
        // height for the apparent wind.
        var (awa, v) = Apparent(tws10, twaRad, speed, heelRad, ceEstimate * cosHeel);

        double ceHeight = 0, lift = 0, drag = 0, efficiency = 0, awaDeg = 0, cdSail = 0, cTarget = 1;
        // Pass 0 replaces the area-weighted CE with the force-weighted one and recomputes the
        // apparent wind. Pass 1 recomputes the coefficients at that wind, and its own CE goes into
        // the moment only.
        for (var pass = 0; pass < 2; pass++)
        {
            awaDeg = Math.Abs(awa) * 180.0 / Math.PI;
            var clMain = _mainCl.At(awaDeg);
            var cdMain = _mainCd.At(awaDeg);
            var clSail = sh.Cl.At(awaDeg);
            cdSail = sh.Cd.At(awaDeg);

            // A jib larger than the foretriangle loses its overlap progressively from 135 to 180 degrees.
            cTarget = 1.0;
            if (set == SailSet.Jib && awaDeg > 135.0)
            {
                // Example: a 30 m² jib in a 20 m² foretriangle has overhang 1/3. cTarget falls to
                // 0.83 at 157.5° and to 0.67 at 180°. A jib no larger than the foretriangle keeps
                // 1.
                var overhang = (r.JibArea - Math.Min(r.JibArea, r.ForetriangleArea)) / r.JibArea;
                cTarget = 1 - overhang * (awaDeg - 135.0) / 45.0;
            }

            // The sail's share carries cTarget, so m + s drops below 1 as overlap is lost, while q
            // below still uses the full total area.
            var m = mainArea / total;
            var s = cTarget * area / total;
            lift = clMain * m + clSail * s;
            drag = cdMain * m + cdSail * s;
            // Kp·Cl² is weighted by share and divided by the combined lift squared. Near-zero lift
            // gives 0 rather than a division by zero.
            efficiency = Math.Abs(lift) > 1e-9 ? (KpMain * clMain * clMain * m + sh.Kp * clSail * clSail * s) / (lift * lift) : 0;

            // Centre of effort above the base height, weighted by each sail's resultant force.
            var mainForce = Math.Sqrt(clMain * clMain + cdMain * cdMain);
            var sailForce = Math.Sqrt(clSail * clSail + cdSail * cdSail);
            var resultant = Math.Sqrt(lift * lift + drag * drag);
            // With a zero resultant the arm falls back to the main's CE.
            var arm = resultant > 1e-12 ? (mainCe * mainForce * m + sailCe * sailForce * s) / resultant : mainCe;
            if (set == SailSet.Jib)
            {
                var fractionality = r.Fractionality;
                var overlap = r.Overlap;
                // The weight is 1 at overlap 0.9 or less, falls linearly to 0 at 1.5 or more, and
                // is 0.5 at 1.2.
                var overlapWeight = Math.Clamp(1 - (overlap - 0.9) / 0.6, 0.0, 1.0);
                // flat = 1 leaves the arm as it is. Lower flat lowers the CE, and more so on a
                // less fractional rig.
                arm *= 1 - (0.5 * (1 - flat) + 0.902 * (1 - flat) * (1 - Math.Min(1.0, fractionality))) * overlapWeight;
            }

            ceHeight = hbi + arm;
            // Only pass 0 feeds its CE back into the apparent wind. The second pass's CE goes into
            // the moment only.
            if (pass == 0)
                (awa, v) = Apparent(tws10, twaRad, speed, heelRad, ceHeight * cosHeel);
        }

        // Spinnaker and gennaker forces are still computed below 28°. The flag only reports
        // whether the set counts as carried.
        var carried = set == SailSet.Jib || awaDeg >= SpinnakerMinAwaDeg;

        // Effective span for the induced drag.
        double span;
        if (set == SailSet.Jib)
        {
            var mainHoist = r.P * reef + r.Bas;
            var jibHoist = r.I * reef;
            // A jib hoisted higher than the main counts half of the difference. Otherwise the
            // main's hoist alone sets the span.
            var hoist = jibHoist > mainHoist ? 0.5 * (jibHoist + mainHoist) : mainHoist;
            span = (1.1 + 0.08 * (r.Roach - 0.2) + 0.5 * (0.68 + 0.31 * r.Fractionality + 0.075 * r.Overlap - 1.1))
                 * _kheff.At(awaDeg) * (hoist + hbi);
        }
        else
        {
            var gaff = 1.00016;
            span = r.P * gaff * reef + r.Bas + hbi;
        }

        // Induced-drag factor: the sails' own part plus total area / (π·span²).
        var induced = efficiency + total / (Math.PI * span * span);
        // This is the jib's share of the profile drag, 0 for other sets. Only that share is scaled
        // by flat; the induced part scales with flat².
        var jibDragShare = set == SailSet.Jib && drag > 1e-12 ? cTarget * cdSail * area / total / drag : 0;
        var cl = flat * lift;
        var cd = drag * (flat * jibDragShare + (1 - jibDragShare)) + induced * lift * lift * flat * flat;
        var q = 0.5 * AirDensity * v * v * total;
        var sinAwa = Math.Sin(Math.Abs(awa));
        var cosAwa = Math.Cos(awa);
        // Both projections use |awa|, so drive and heeling force keep their signs on either tack.
        var drive = q * (cl * sinAwa - cd * cosAwa);
        var heel = q * (cl * cosAwa + cd * sinAwa);
        // The moment arm is the CE height from the second pass, not the one used for the apparent
        // wind.
        var moment = heel * ceHeight;

        // The above-water hull and the mast, each as a stream meeting a cross-section normal to itself.
        var heelSin = Math.Sin(Math.Abs(heelRad));
        // Hull windage needs positive freeboard, beam and LOA. Its height, 0.66·(freeboard +
        // beam·sin heel), is used as given rather than tilted by cos(heel).
        if (_freeboard > 0 && _beam > 0 && _loa > 0)
            AddForce(0.66 * (_freeboard + _beam * heelSin), CdHull * _freeboard * _beam, CdHull * _freeboard * _loa, vertical: true);

        if (r.MastDiameter > 0)
        {
            // The mast alongside the main's luff.
            var up = Math.Min(r.MastHeight, r.P * reef + r.Bas);
            // The mast beside the main's luff is capped at the mast height. Only the part above
            // the main's hoist counts as bare.
            var bare = r.MastHeight - up;
            AddForce(hbi + 0.5 * up, CdMastFront * r.MastDiameter * up, CdMastSide * r.MastDiameter * up, vertical: false);

            // The bare mast above the sails.
            if (bare > 0)
                AddForce(hbi + up + 0.5 * bare, CdMastBare * r.MastDiameter * bare, CdMastBare * r.MastDiameter * bare, vertical: false);
        }

        // The AddForce calls above run before this line, so the returned force includes the
        // windage.
        return new AeroForce(drive, heel, moment, Math.Abs(awa) * 180.0 / Math.PI, v, carried);

        // Each windage element gets its own apparent wind at its height. It always reduces drive
        // and adds to heel and moment whatever the tack.
        void AddForce(double zEl, double frontCdA, double sideCdA, bool vertical = false)
        {
            var (awaEl, vEl) = Apparent(tws10, twaRad, speed, heelRad, vertical ? zEl : zEl * cosHeel);
            var absAwa = Math.Abs(awaEl);
            // Frontal CdA is weighted by |cos awa| and side CdA by sin awa, so a beam wind sees
            // only the side area.
            var qEl = 0.5 * AirDensity * vEl * vEl * (frontCdA * Math.Abs(Math.Cos(absAwa)) + sideCdA * Math.Sin(absAwa));
            drive -= qEl * Math.Cos(absAwa);
            heel += qEl * Math.Sin(absAwa);
            moment += qEl * Math.Sin(absAwa) * zEl;
        }
    }

    // Main lift and drag coefficients against apparent wind angle, low and high tune.
    private static readonly double[] MainB = { 0, 7, 9, 12, 28, 60, 90, 120, 150, 180 };
    /// <summary>
    /// Each coefficient array must have one value per breakpoint in MainB, which has 10.
    /// </summary>
    private static readonly double[] MainCdLow  = { 0.04310, 0.02586, 0.02328, 0.02328, 0.03259, 0.11302, 0.38250, 0.96888, 1.31578, 1.34483 };
    private static readonly double[] MainClLow  = { 0, 0.86207, 1.05172, 1.16379, 1.34698, 1.35345, 1.26724, 0.93103, 0.38793, -0.11207 };
    private static readonly double[] MainCdHigh = { 0.03448, 0.01724, 0.01466, 0.01466, 0.02586, 0.11302, 0.38250, 0.96888, 1.31578, 1.34483 };
    private static readonly double[] MainClHigh = { 0, 0.94828, 1.13793, 1.25, 1.42681, 1.38319, 1.26724, 0.93103, 0.38793, -0.11207 };

    /// <summary>
    /// Jib tables have 9 points and start at 7°.
    /// </summary>
    private static readonly double[] JibB    = { 7, 15, 20, 27, 50, 60, 100, 150, 180 };
    private static readonly double[] JibCd   = { 0.050, 0.032, 0.031, 0.037, 0.250, 0.350, 0.730, 0.950, 0.900 };
    private static readonly double[] JibClLow  = { 0, 1.0, 1.375, 1.45, 1.45, 1.25, 0.40,  0, -0.10 };
    private static readonly double[] JibClHigh = { 0, 1.1, 1.475, 1.50, 1.45, 1.25, 0.40,  0, -0.10 };

    /// <summary>
    /// Spinnaker and gennaker tables have 12 points and start at 28°, the same as
    /// SpinnakerMinAwaDeg.
    /// </summary>
    private static readonly double[] SpinB   = { 28, 41, 50, 60, 67, 75, 100, 115, 130, 150, 170, 180 };
    private static readonly double[] SymCd   = { 0.18194, 0.26744, 0.33721, 0.41724, 0.47100, 0.51100, 0.58824, 0.63200, 0.66200, 0.70200, 0.65500, 0.63500 };
    private static readonly double[] SymCl   = { -0.02360, 0.65965, 0.86143, 0.99180, 1.01300, 1.00000, 0.92500, 0.82700, 0.67300, 0.39100, 0.11500, 0 };
    private static readonly double[] AsymCd  = { 0.15405, 0.23500, 0.28500, 0.33500, 0.36500, 0.40000, 0.51500, 0.56500, 0.54000, 0.42000, 0.22800, 0.19500 };
    private static readonly double[] AsymCl  = { 0.01738, 0.69825, 0.92000, 1.08000, 1.12500, 1.13000, 1.03500, 0.88500, 0.59200, 0.24000, 0.03900, 0 };

    // Span factor of the jib against apparent wind angle.
    private static readonly double[] KheffB = { 0, 5, 10, 15, 18.5, 20, 25, 30, 35, 40, 45, 50, 60, 70, 80, 90 };
    /// <summary>
    /// Kheff has 16 points and ends at 90°. It stays at 0.80 from 80° on.
    /// </summary>
    private static readonly double[] Kheff  = { 1, 1.18, 1.35, 1.43, 1.453, 1.45, 1.36, 1.25, 1.14, 1.03, 0.95, 0.90, 0.845, 0.81, 0.80, 0.80 };

    // Gennaker set on a pole.
    private static readonly double[] AsymPoleCd  = { 0.15405, 0.23500, 0.28500, 0.33500, 0.36500, 0.40000, 0.51500, 0.59000, 0.68000, 0.70200, 0.65500, 0.63500 };
    /// <summary>
    /// AsymPoleCd and AsymPoleCl must keep the 12 SpinB breakpoints.
    /// </summary>
    private static readonly double[] AsymPoleCl  = { 0.01738, 0.69825, 0.92000, 1.08000, 1.12500, 1.13000, 1.03500, 0.95000, 0.71000, 0.39100, 0.11500, 0 };
}
