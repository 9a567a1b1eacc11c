using System;
using System.Runtime.InteropServices;
using System.Text;

namespace QuickWake.Core
{
    /// <summary>
    /// Validates the signed QuickWake licence key through the native library.
    /// DllNotFoundException if the native library is missing.
    /// </summary>
    public static class Licensing
    {
        private static string _key;
        private static bool _pushed;

        /// <summary>Remember the key and push it to the native layer.</summary>
        public static void Install(string key)
        {
            // A null key is stored as empty, so after any Install _key is non-null and
            // EnsureInstalled can retry it.
            _key = key ?? string.Empty;
            // Cleared first so an earlier successful push cannot mask a failed push of the new
            // key.
            _pushed = false;
            TryPush();
        }

        private static void TryPush()
        {
            try
            {
                NativeMethods.EnsureResolver();
                NativeMethods.mc_set_client_token(_key ?? string.Empty);
                _pushed = true;
            }
            catch (DllNotFoundException)
            {
                // Leave it unpushed; a later EnsureInstalled tries again.
                _pushed = false;
            }
        }

        /// <summary>
        /// Push the licence key into the in-process native client if it isn't already there.
        /// </summary>
        public static void EnsureInstalled()
        {
            // _key is null only before the first Install, so nothing is pushed until a key has
            // been installed.
            if (!_pushed && _key != null) TryPush();
        }

        /// <summary>
        /// The entitlement the installed key grants today. Other statuses are
        /// surfaced in the result, not thrown — they're normal user-facing outcomes.
        /// </summary>
        public static Entitlement Query()
        {
            NativeMethods.EnsureResolver();
            var ent = new McEntitlement
            {
                StructSize = (uint)Marshal.SizeOf<McEntitlement>(),
                Email = new byte[128]
            };
            int code = NativeMethods.mc_entitlement_query(ref ent);
            // A non-zero code means the query itself failed. Licence outcomes such as Expired come
            // back in ent.State instead.
            if (code != 0)
                throw new QuickWakeException(code, NativeMethods.LastError());

            // The email is NUL-terminated inside the buffer. If there is no NUL, the whole buffer
            // is decoded.
            int nul = Array.IndexOf(ent.Email, (byte)0);
            if (nul < 0) nul = ent.Email.Length;
            string email = Encoding.UTF8.GetString(ent.Email, 0, nul);
            return new Entitlement((LicenseState)ent.State, (LicenseKind)ent.Kind, email,
                ent.ExpiryYear, ent.ExpiryMonth, ent.DaysRemaining, ent.Serial, ent.Seats);
        }

        /// <summary>True if there's a currently-valid signed licence.</summary>
        public static bool IsLicensed()
        {
            // A failed query or a missing native library reads as unlicensed rather than throwing.
            try { return Query().IsValid; }
            catch (QuickWakeException) { return false; }
            catch (DllNotFoundException) { return false; }
        }
    }
}
