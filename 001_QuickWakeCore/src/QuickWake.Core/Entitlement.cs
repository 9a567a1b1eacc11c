/*
 * Holds the licence details reported by the native layer and turns them into text for the user.
 * Describe picks one sentence by State; only the Ok case reads Kind, the seat text and the days
 * left, while Expired also shows the email and the expiry month.
 */
namespace QuickWake.Core
{
    /// <summary>
    /// What the installed licence key grants, as reported by the native layer.
    /// </summary>
    public sealed record Entitlement(
        LicenseState State,
        LicenseKind Kind,
        string Email,
        int ExpiryYear,
        int ExpiryMonth,
        int DaysRemaining,
        uint Serial,
        int Seats)
    {
        /// <summary>
        /// Only Ok counts as valid; every other state, including Expired and NotYetValid, reads as
        /// false.
        /// </summary>
        public bool IsValid => State == LicenseState.Ok;

        public bool Perpetual => Kind == LicenseKind.Perpetual;

        /// <summary>A seat count of zero means the key is not limited to a number of seats.</summary>
        public bool UnlimitedSeats => Seats == 0;

        /// <summary>
        /// Zero seats gives "unlimited seats", one gives "1 seat" and three give "3 seats".
        /// </summary>
        public string SeatsText =>
            UnlimitedSeats ? "unlimited seats" : $"{Seats} seat{(Seats == 1 ? "" : "s")}";

        /// <summary>One sentence for the user describing the licence status.</summary>
        public string Describe()
        {
            string text;
            switch (State)
            {
                case LicenseState.Ok:
                    // Yearly keys add the expiry month, padded to two digits so month 3 shows as
                    // 03, and the day count with the same singular rule.
                    if (Perpetual)
                        text = $"Licensed to {Email} (perpetual, {SeatsText}).";
                    else
                        text = $"Licensed to {Email} (yearly, through {ExpiryYear}-{ExpiryMonth:00}, {SeatsText}; {DaysRemaining} day{(DaysRemaining == 1 ? "" : "s")} left).";
                    break;
                case LicenseState.None:
                    text = "No licence key entered. Run QuickWakeLicense to enter one.";
                    break;
                case LicenseState.Expired:
                    text = $"Licence for {Email} expired after {ExpiryYear}-{ExpiryMonth:00}. "
                        + "Renew it and run QuickWakeLicense with the new key.";
                    break;
                case LicenseState.BadSignature:
                    text = "This licence key is not valid (it was altered or is not a QuickWake key).";
                    break;
                case LicenseState.NotYetValid:
                    text = "This licence is not valid yet — your computer's clock is set earlier than the licence's issue date. Check the system date.";
                    break;
                // Any state value without its own case lands here.
                default:
                    text = "This licence key is not recognised. Check it was copied in full.";
                    break;
            }
            return text;
        }
    }
}
