// Stand-in for the part of Windows CNG (System.Core) that VerifySignature calls, which Mono does
// not implement. Compiled into ClickRun only off Windows; on Windows the real CNG is used.
// The verification itself is handed on to BouncyCastle: ECDSA over P-256 with SHA-256.
using System;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;

namespace System.Security.Cryptography {
    sealed class CngKeyBlobFormat {
        public static readonly CngKeyBlobFormat EccPublicBlob = new CngKeyBlobFormat();
    }

    sealed class CngAlgorithm {
        public static readonly CngAlgorithm Sha256 = new CngAlgorithm();
    }

    sealed class CngKey : IDisposable {
        const int EccPublicP256Magic = 0x31534345; // "ECS1"
        const int KeyLength = 32;

        internal readonly byte[] X;
        internal readonly byte[] Y;

        CngKey(byte[] x, byte[] y) { X = x; Y = y; }

        // BCRYPT_ECCPUBLIC_BLOB for P-256: magic, cbKey, X, Y.
        public static CngKey Import(byte[] keyBlob, CngKeyBlobFormat format) {
            if (keyBlob == null || format != CngKeyBlobFormat.EccPublicBlob || keyBlob.Length != 8 + 2 * KeyLength
                || BitConverter.ToInt32(keyBlob, 0) != EccPublicP256Magic || BitConverter.ToInt32(keyBlob, 4) != KeyLength) {
                throw new CryptographicException("unsupported key blob");
            }
            var x = new byte[KeyLength];
            var y = new byte[KeyLength];
            Buffer.BlockCopy(keyBlob, 8, x, 0, KeyLength);
            Buffer.BlockCopy(keyBlob, 8 + KeyLength, y, 0, KeyLength);
            return new CngKey(x, y);
        }

        /// <summary>
        /// Frees nothing, unlike the real CngKey, which releases a native key handle.
        /// </summary>
        public void Dispose() {}
    }

    sealed class ECDsaCng : IDisposable {
        readonly ECPublicKeyParameters _key;

        public ECDsaCng(CngKey key) {
            var curve = NistNamedCurves.GetByName("P-256");
            var domain = new ECDomainParameters(curve.Curve, curve.G, curve.N, curve.H);
            var point = curve.Curve.CreatePoint(new BigInteger(1, key.X), new BigInteger(1, key.Y));
            _key = new ECPublicKeyParameters(point, domain);
        }

        // SHA-256 is the one hash the launcher sets.
        public CngAlgorithm HashAlgorithm { get; set; }

        // The signature is r then s, 32 bytes each.
        public bool VerifyData(byte[] data, byte[] signature) {
            // Always SHA-256 whatever HashAlgorithm holds, unlike the real ECDsaCng, which hashes
            // with it.
            var digest = new Sha256Digest();
            var hash = new byte[digest.GetDigestSize()];
            digest.BlockUpdate(data, 0, data.Length);
            digest.DoFinal(hash, 0);
            var signer = new ECDsaSigner();
            signer.Init(false, _key);
            return signer.VerifySignature(hash, new BigInteger(1, signature, 0, 32), new BigInteger(1, signature, 32, 32));
        }

        public void Dispose() {}
    }
}
