/*
 * Reads the service settings embedded as pip-service.json, and converts P-256 public keys between
 * CNG's public blob and the JSON Web Key form. Load rejects settings without an absolute apiBase,
 * an issuer and an audience. It also replaces a missing issuerKeys map with an empty one, so
 * callers can look keys up without a null check. From and PublicBlob are inverses over the 72-byte
 * layout, and Thumbprint gives a stable identifier for a key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace PeldaRo
{
    internal sealed class PipServiceConfig
    {
        /// <summary>
        /// JavaScriptSerializer fills these through their public setters, matching the JSON member
        /// names.
        /// </summary>
        public string apiBase { get; set; }
        public string supportHome { get; set; }
        public string issuer { get; set; }
        public string audience { get; set; }
        public Dictionary<string, PipJwk> issuerKeys { get; set; }
        public bool sandboxCheckout { get; set; }
        public bool measurementStaging { get; set; }

        internal static PipServiceConfig Load()
        {
            using (var stream = typeof(PipServiceConfig).Assembly.GetManifestResourceStream("pip-service.json"))
            {
                // A null stream means no embedded resource has exactly this name.
                if (stream == null) throw new FileNotFoundException("pip-service.json");
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                {
                    var cfg = new JavaScriptSerializer().Deserialize<PipServiceConfig>(reader.ReadToEnd());
                    Uri api;
                    // TryCreate fails for a null or relative apiBase.
                    if (cfg == null || !Uri.TryCreate(cfg.apiBase, UriKind.Absolute, out api) ||
                        string.IsNullOrEmpty(cfg.issuer) || string.IsNullOrEmpty(cfg.audience))
                        throw new InvalidDataException("Pip service settings");
                    // issuerKeys is never null after Load.
                    if (cfg.issuerKeys == null) cfg.issuerKeys = new Dictionary<string, PipJwk>();
                    return cfg;
                }
            }
        }
    }

    /// <summary>
    /// A P-256 public key as a JSON Web Key (RFC 7517), as the service publishes and receives it.
    /// </summary>
    internal sealed class PipJwk
    {
        const int PublicP256Magic = 0x31534345;
        public string kty { get; set; }
        public string crv { get; set; }
        public string x { get; set; }
        public string y { get; set; }

        internal static PipJwk From(CngKey key)
        {
            byte[] blob = key.Export(CngKeyBlobFormat.EccPublicBlob);
            // 72 bytes: a 4-byte header, a 4-byte key length of 32, then X and Y of 32 bytes each.
            if (blob.Length != 72 || BitConverter.ToInt32(blob, 0) != PublicP256Magic || BitConverter.ToInt32(blob, 4) != 32)
                throw new CryptographicException("P-256 public key");
            var xs = new byte[32]; var ys = new byte[32];
            Buffer.BlockCopy(blob, 8, xs, 0, 32); Buffer.BlockCopy(blob, 40, ys, 0, 32);
            return new PipJwk { kty = "EC", crv = "P-256", x = PipLicense.Encode(xs), y = PipLicense.Encode(ys) };
        }

        internal byte[] PublicBlob()
        {
            // Each coordinate must decode to exactly 32 bytes. kty and crv must match
            // case-sensitively.
            byte[] xs = PipLicense.Decode(x), ys = PipLicense.Decode(y);
            if (kty != "EC" || crv != "P-256" || xs.Length != 32 || ys.Length != 32)
                throw new InvalidDataException("Issuer key");
            var blob = new byte[72];
            // BitConverter uses the machine's byte order, the same order From reads the header in.
            Buffer.BlockCopy(BitConverter.GetBytes(PublicP256Magic), 0, blob, 0, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(32), 0, blob, 4, 4);
            Buffer.BlockCopy(xs, 0, blob, 8, 32); Buffer.BlockCopy(ys, 0, blob, 40, 32);
            return blob;
        }

        // RFC 7638: SHA-256 over the required members in lexical order, base64url.
        internal string Thumbprint()
        {
            // No whitespace, and the members in the order crv, kty, x, y, so equal keys hash
            // alike.
            using (var sha = SHA256.Create())
                return PipLicense.Encode(sha.ComputeHash(Encoding.UTF8.GetBytes(
                    "{\"crv\":\"" + crv + "\",\"kty\":\"" + kty + "\",\"x\":\"" + x + "\",\"y\":\"" + y + "\"}")));
        }
    }
}
