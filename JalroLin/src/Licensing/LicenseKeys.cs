using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace JalroLin.Licensing
{
    /// <summary>
    /// The Ed25519 public keys a token may be signed with, by the key id ("kid") the token names.
    /// </summary>
    public static class LicenseKeys
    {
        /// <summary>
        /// The build's verification keys: the production key under "k1" and nothing else. No
        /// setting or file adds a key here; tests pass their own key to LicenseManager instead.
        /// </summary>
        public static IReadOnlyDictionary<string, byte[]> Resolve()
        {
            return Single(Decode(LicenseManager.ProductionPublicKey), "k1");
        }

        /// <summary>One key under one kid.</summary>
        public static IReadOnlyDictionary<string, byte[]> Single(byte[] key, string kid)
        {
            return new ReadOnlyDictionary<string, byte[]>(new Dictionary<string, byte[]>(StringComparer.Ordinal) { [kid] = key });
        }

        /// <summary>Base64url without padding (RFC 4648 section 5) to bytes.</summary>
        public static byte[] Decode(string base64Url)
        {
            var s = (base64Url ?? "").Trim().Replace('-', '+').Replace('_', '/');
            switch (s.Length % 4)
            {
                case 2: s += "=="; break;
                case 3: s += "="; break;
                case 1: throw new FormatException("Not base64url: the length is impossible.");
            }
            return Convert.FromBase64String(s);
        }
    }
}
