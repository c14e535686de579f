using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace JalroLin.Services
{
    /// <summary>
    /// Server-controlled confirmation for destructive actions:
    /// the caller never supplies the confirm token — the server mints one from the
    /// action + canonical args, so it cannot depend on anything an agent types. A
    /// process-lifetime secret makes tokens unforgeable across restarts; tokens are
    /// single-use and expire.
    /// </summary>
    public static class ConfirmGate
    {
        /// <summary>
        /// Fresh random key per process, so tokens issued before a restart never redeem afterwards.
        /// </summary>
        private static readonly byte[] Secret = Guid.NewGuid().ToByteArray();
        private static readonly Dictionary<string, DateTime> Issued = new Dictionary<string, DateTime>();

        public static string Issue(string action, string canonicalArgs, DateTime? now = null)
        {
            var token = Token(action, canonicalArgs);
            // Re-issuing for the same action and args yields the same token and just pushes its
            // expiry to ten minutes from now.
            lock (Issued) Issued[token] = (now ?? DateTime.UtcNow).AddMinutes(10);
            return token;
        }

        public static bool Redeem(string action, string canonicalArgs, string token, DateTime? now = null)
        {
            if (string.IsNullOrWhiteSpace(token)) return false;
            var expected = Token(action, canonicalArgs);
            lock (Issued)
            {
                // Comparison ignores case and surrounding whitespace, so a retyped lowercase token
                // still matches.
                if (!string.Equals(expected, token.Trim(), StringComparison.OrdinalIgnoreCase)) return false;
                if (!Issued.TryGetValue(expected, out var exp) || exp < (now ?? DateTime.UtcNow)) return false;
                // Removal makes each token single-use; a second redeem fails until Issue is called
                // again.
                Issued.Remove(expected);
                return true;
            }
        }

        /// <summary>
        /// Same action and args always give the same token within one process; the newline keeps
        /// "a"+"b\nc" apart from "a\nb"+"c".
        /// </summary>
        private static string Token(string action, string args)
        {
            using (var hmac = new HMACSHA256(Secret))
            {
                var mac = hmac.ComputeHash(Encoding.UTF8.GetBytes(action + "\n" + args));
                // Keeps 10 hex characters, i.e. the first 5 bytes of the HMAC.
                return "CONFIRM-" + BitConverter.ToString(mac).Replace("-", "").Substring(0, 10);
            }
        }
    }
}
