using System.Collections.Generic;

namespace QuickWake.Core
{
    /// <summary>
    /// A yacht's rig, expressed in the conventional sail-makers' letters.
    /// </summary>
    public sealed record Rig
    {
        /// <summary>Height of the foretriangle.</summary>
        public double I { get; init; }

        /// <summary>Base of the foretriangle.</summary>
        public double J { get; init; }

        /// <summary>Luff length of the mainsail.</summary>
        public double P { get; init; }

        /// <summary>Foot length of the mainsail.</summary>
        public double E { get; init; }

        /// <summary>Height of the boom above the deck.</summary>
        public double Bas { get; init; }

        /// <summary>LPG of the headsail (Luff Perpendicular Girth).</summary>
        public double Lpg { get; init; }

        /// <summary>Roach of the mainsail.</summary>
        public double Roach { get; init; } = 0.15;

        /// <summary>The sheer's height at the mast.</summary>
        public double Hbi { get; init; }

        /// <summary>The mast's diameter.</summary>
        public double MastDiameter { get; init; }

        /// <summary>How the rig is tuned.</summary>
        public RigTune Tune { get; init; }

        /// <summary>The spinnaker's hoist height; I is used where it is 0.</summary>
        public double Isp { get; init; }

        /// <summary>The spinnaker pole length; J is used where it is 0.</summary>
        public double Spl { get; init; }

        /// <summary>The tack point distance; J is used where it is 0.</summary>
        public double Tps { get; init; }

        /// <summary>Whether the rig carries a spinnaker.</summary>
        public bool CarriesSpinnaker { get; init; }

        /// <summary>The spinnaker's luff length.</summary>
        public double SpinnakerSl { get; init; }

        /// <summary>The spinnaker's foot length.</summary>
        public double SpinnakerSfl { get; init; }

        /// <summary>The spinnaker's half-width.</summary>
        public double SpinnakerShw { get; init; }

        /// <summary>Whether the rig carries a gennaker.</summary>
        public bool CarriesGennaker { get; init; }

        /// <summary>The gennaker's luff length.</summary>
        public double GennakerSlu { get; init; }

        /// <summary>The gennaker's leech length.</summary>
        public double GennakerSle { get; init; }

        /// <summary>The gennaker's foot length.</summary>
        public double GennakerSfl { get; init; }

        /// <summary>The gennaker's half-width.</summary>
        public double GennakerShw { get; init; }

        /// <summary>Whether the gennaker is set on a pole.</summary>
        public bool GennakerOnPole { get; init; }

        /// <summary>Isp, or I where Isp is not set.</summary>
        public double IspOrI => Isp > 0 ? Isp : I;

        /// <summary>Spl, or J where Spl is not set.</summary>
        public double SplOrJ => Spl > 0 ? Spl : J;

        /// <summary>Tps, or J where Tps is not set.</summary>
        public double TpsOrJ => Tps > 0 ? Tps : J;

        /// <summary>The mainsail's area (m²) — ½·P·E·(1 + Roach).</summary>
        public double MainArea => 0.5 * P * E * (1 + Roach);

        /// <summary>The jib's area (m²) — half the forestay's length times the LPG.</summary>
        public double JibArea => 0.5 * System.Math.Sqrt(I * I + J * J) * Lpg;

        /// <summary>The foretriangle's area (m²) — ½·I·J.</summary>
        public double ForetriangleArea => 0.5 * I * J;

        /// <summary>The spinnaker's area (m²), from its luff, foot and half-width; where these are 0
        /// they are taken from the rig (luff 0.95·√(IspOrI² + J²), foot 1.8·max(SplOrJ, J),
        /// half-width 0.75·foot).</summary>
        public double SpinnakerArea
        {
            get
            {
                double luff = SpinnakerSl > 0 ? SpinnakerSl : 0.95 * System.Math.Sqrt(IspOrI * IspOrI + J * J);
                // Max with J keeps the default foot at 1.8·J or more even when a shorter pole is
                // set.
                double foot = SpinnakerSfl > 0 ? SpinnakerSfl : 1.8 * System.Math.Max(SplOrJ, J);
                // The default half-width is scaled from the foot already chosen, so foot must be
                // worked out first.
                double girth = SpinnakerShw > 0 ? SpinnakerShw : 0.75 * foot;
                // Simpson's rule over the luff with the head taken as zero width: foot, four times
                // the half-width, nothing at the head, over six. For a luff of 10, a foot of 6 and
                // a half-width of 4.5, this gives 10·(6 + 18)/6 = 40 m².
                return luff * (foot + 4 * girth) / 6.0;
            }
        }

        /// <summary>The gennaker's area (m²), from its luff, leech, foot and half-width; where these
        /// are 0 they are taken from the rig (luff and leech 0.95·√(IspOrI² + J²), foot the larger of
        /// 1.8·max(SplOrJ, J) and 1.6·TpsOrJ, half-width 0.75·foot).</summary>
        public double GennakerArea
        {
            get
            {
                // For I = 12 and J = 4, this is 0.95·√160 ≈ 12.02.
                double slu = 0.95 * System.Math.Sqrt(IspOrI * IspOrI + J * J);
                // The luff and the leech fall back to the same default on their own, so a gennaker
                // with only one of them set still gets a mean of the two.
                double luff = 0.5 * ((GennakerSlu > 0 ? GennakerSlu : slu) + (GennakerSle > 0 ? GennakerSle : slu));
                // The default foot is the larger of the pole-based and the tack-point-based
                // lengths. For SplOrJ = 4 and TpsOrJ = 5, this is max(7.2, 8.0) = 8.0.
                double foot = GennakerSfl > 0 ? GennakerSfl : System.Math.Max(1.8 * System.Math.Max(SplOrJ, J), 1.6 * TpsOrJ);
                double girth = GennakerShw > 0 ? GennakerShw : 0.75 * foot;
                return luff * (foot + 4 * girth) / 6.0;
            }
        }

        /// <summary>The height of the mast — the larger of P + Bas and I.</summary>
        public double MastHeight => System.Math.Max(P + Bas, I);

        /// <summary>The fractionality of the rig — I to P + Bas.</summary>
        public double Fractionality => I / (P + Bas);

        /// <summary>Headsail overlap — the LPG to J.</summary>
        public double Overlap => Lpg / J;

        /// <summary>The rig's invalid inputs, one message each.</summary>
        public IReadOnlyList<string> Problems()
        {
            // An empty list means the rig has no problems. Each failed check adds exactly one
            // message.
            List<string> list = new List<string>();

            // Written as a negated conjunction so that a NaN input fails the test and is reported.
            // Every comparison with NaN is false.
            if (!(I > 0 && J > 0 && P > 0 && E > 0))
            {
                list.Add("I, J, P and E must be positive");
            }

            if (!(Lpg > 0))
            {
                list.Add("the headsail's LPG must be positive");
            }

            if (!(Bas >= 0))
            {
                list.Add("the boom's height must not be negative");
            }

            if (!(Hbi >= 0))
            {
                list.Add("the sheer's height at the mast must not be negative");
            }

            if (!(MastDiameter >= 0))
            {
                list.Add("the mast diameter must not be negative");
            }

            // Negated for the same reason, so a NaN roach is reported and not passed as lying in
            // range.
            if (!(Roach >= -0.2 && Roach <= 1.0))
            {
                list.Add("the roach must lie between -0.2 and 1");
            }

            return list;
        }

        /// <summary>The height of the mainsail's CE — Bas + 0.4·P.</summary>
        public double MainCeHeight => Bas + 0.4 * P;

        /// <summary>The height of the jib's CE — 0.39·I.</summary>
        public double JibCeHeight => 0.39 * I;

        /// <summary>The height of the spinnaker's CE — 0.565·IspOrI.</summary>
        public double SpinnakerCeHeight => 0.565 * IspOrI;
    }
}
