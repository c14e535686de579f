/*
 * Checks a licence token and returns its claims. Verify trims the token, requires the prefix,
 * splits the rest into exactly two base64url parts, and parses the first part as a JSON object. It
 * reads "kid" from that payload, which is not yet verified, only to choose a key; the Ed25519
 * signature must then verify under that key. Only after that are the claims bound to
 * LicenseClaims. Every failure is a LicenseException with its own message.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace JalroLin.Licensing
{
    /// <summary>
    /// A signed licence token: "TT1." + base64url(claims JSON) + "." + base64url(Ed25519 signature
    /// over the claims JSON bytes). The claims name the signing key in "kid".
    /// </summary>
    public static class LicenseToken
    {
        private const string Prefix = "TT1.";

        /// <summary>
        /// Checks the signature with the key the token's kid names and returns the claims.
        /// Expiry and machine binding are the caller's decision (LicenseManager.Evaluate).
        /// </summary>
        /// <exception cref="LicenseException">The token is malformed, names an unknown key or
        /// does not verify; the message says what to do.</exception>
        public static LicenseClaims Verify(string token, IReadOnlyDictionary<string, byte[]> keysByKid)
        {
            token = token?.Trim();
            if (string.IsNullOrEmpty(token))
                throw new LicenseException("No license token.");
            if (!token.StartsWith(Prefix, StringComparison.Ordinal))
                throw new LicenseException(token.StartsWith("TT", StringComparison.Ordinal) && token.Length > 2 && char.IsDigit(token[2])
                    ? "The license token has a newer format than this version reads. Update JalroLin: torvenex-agent update --check"
                    : "The license token is damaged (it does not start with " + Prefix + ").");

            // "TT1.abc.def" splits into ["abc", "def"]; an extra or missing dot changes the count
            // and is rejected on the next line.
            var parts = token.Substring(Prefix.Length).Split('.');
            byte[] payload, signature;
            try
            {
                // Throwing FormatException here gives a wrong part count the same message as bad
                // base64url.
                if (parts.Length != 2) throw new FormatException();
                payload = LicenseKeys.Decode(parts[0]);
                signature = LicenseKeys.Decode(parts[1]);
            }
            catch (FormatException)
            {
                throw new LicenseException("The license token is damaged (not claims.signature in base64url).");
            }

            JObject json;
            // JObject.Parse also rejects a payload whose top level is not an object.
            try { json = JObject.Parse(Encoding.UTF8.GetString(payload)); }
            catch (JsonException) { throw new LicenseException("The license token is damaged (its claims are not JSON)."); }

            // A "kid" that is present but not a string, such as a number, counts as missing.
            var kid = json["kid"]?.Type == JTokenType.String ? (string)json["kid"] : null;
            if (kid == null)
                throw new LicenseException("The license token is damaged (it names no signing key).");
            if (keysByKid == null || !keysByKid.TryGetValue(kid, out var key) || key == null)
                throw new LicenseException("The license token is signed with a key this version does not know (kid '" + kid +
                    "'). Update JalroLin (torvenex-agent update --check) or activate the key again.");

            // The signature covers the decoded payload bytes, not their base64url text.
            if (!SignatureValid(key, payload, signature))
                throw new LicenseException("The license token's signature does not match: the token was changed or was not issued by JalroLin.");

            // Binding happens only after verification, so a type mismatch in signed claims reads
            // as a version problem, not as tampering.
            try { return json.ToObject<LicenseClaims>(); }
            catch (JsonException) { throw new LicenseException("The license token's claims cannot be read by this version. Update JalroLin: torvenex-agent update --check"); }
        }

        private static bool SignatureValid(byte[] publicKey, byte[] payload, byte[] signature)
        {
            // Ed25519 needs a 32-byte key and a 64-byte signature; checking the lengths first
            // returns false instead of letting the parameter constructor throw.
            if (publicKey.Length != Ed25519PublicKeyParameters.KeySize || signature.Length != Ed25519PrivateKeyParameters.SignatureSize)
                return false;
            var verifier = new Ed25519Signer();
            // Init(false, ...) puts the signer in verify mode.
            verifier.Init(false, new Ed25519PublicKeyParameters(publicKey, 0));
            verifier.BlockUpdate(payload, 0, payload.Length);
            return verifier.VerifySignature(signature);
        }
    }
}
