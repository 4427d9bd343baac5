using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;

namespace SolroDex.Verifier
{
    /// <summary>The signed manifest, for example {"release": 31, "variant": "normal", "sha256": "..."}.</summary>
    [DataContract]
    public class Manifest
    {
        [DataMember(Name = "release", IsRequired = true)] public ulong Release;
        [DataMember(Name = "variant", IsRequired = true)] public string Variant;
        [DataMember(Name = "sha256", IsRequired = true)] public string Sha256;
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            ulong minimum;
            if (args.Length != 6 || !ulong.TryParse(args[5], out minimum))
                return Fail("usage: wyvern-patch-verifier <public key> <manifest> <signature> <archive> normal|reverse <minimum release>");
            try
            {
                // The key is the uncompressed P-256 point: 0x04, then X and Y, 32 bytes each.
                byte[] key = File.ReadAllBytes(args[0]);
                if (key.Length != 65 || key[0] != 4) return Fail("The public key is not a 65-byte uncompressed P-256 point.");
                var publicKey = new ECParameters
                {
                    Curve = ECCurve.NamedCurves.nistP256,
                    Q = new ECPoint { X = key.Skip(1).Take(32).ToArray(), Y = key.Skip(33).ToArray() }
                };
                // The signature is r then s, 32 bytes each, over SHA-256 of the manifest's bytes.
                byte[] manifestBytes = File.ReadAllBytes(args[1]);
                using (ECDsa ecdsa = ECDsa.Create(publicKey))
                    if (!ecdsa.VerifyData(manifestBytes, File.ReadAllBytes(args[2]), HashAlgorithmName.SHA256))
                        return Fail("The manifest's signature does not match the public key.");

                Manifest manifest;
                using (var input = new MemoryStream(manifestBytes))
                    manifest = (Manifest)new DataContractJsonSerializer(typeof(Manifest)).ReadObject(input);
                if (manifest.Variant != args[4])
                    return Fail("The patch is made for the " + manifest.Variant + " variant, not " + args[4] + ".");
                // Equal passes, so the same release can be installed again.
                if (manifest.Release < minimum)
                    return Fail("Release " + manifest.Release + " is older than release " + minimum + ".");

                // The installer holds the archive open with FileShare.Read, so it is read the same way.
                string hash;
                using (var archive = new FileStream(args[3], FileMode.Open, FileAccess.Read, FileShare.Read))
                using (SHA256 sha = SHA256.Create())
                    hash = BitConverter.ToString(sha.ComputeHash(archive)).Replace("-", "");
                if (!hash.Equals(manifest.Sha256, StringComparison.OrdinalIgnoreCase))
                    return Fail("The archive's SHA-256 does not match the manifest.");

                Console.WriteLine("Verified PridaRo patch release " + manifest.Release);
                return 0;
            }
            catch (Exception ex) { return Fail(ex.Message); }
        }

        private static int Fail(string reason)
        {
            Console.WriteLine(reason);
            return 1;
        }
    }
}
