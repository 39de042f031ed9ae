// Stand-in: Windows' key storage (CngKey, ECDsaCng) for the computer's ECDSA P-256 signing key,
// which Mono leaves unimplemented. This computer has no TPM, so only the software key storage
// provider works; it keeps each named key for the user in a file under local application data.
// The elliptic-curve work is done by BouncyCastle.
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.IO.Pem;
using Org.BouncyCastle.X509;

namespace System.Security.Cryptography
{
    internal enum DSASignatureFormat
    {
        Rfc3279DerSequence = 1,
    }

    internal sealed class CngKey : IDisposable
    {
        private CngKey(ECPrivateKeyParameters privateKey) => PrivateKey = privateKey;

        internal ECPrivateKeyParameters PrivateKey { get; }

        public static bool Exists(string keyName, CngProvider provider) => File.Exists(KeyPath(keyName, provider));

        public static CngKey Open(string keyName, CngProvider provider)
        {
            var path = KeyPath(keyName, provider);
            if (!File.Exists(path)) throw new CryptographicException("Keyset does not exist.");
            return new CngKey((ECPrivateKeyParameters)PrivateKeyFactory.CreateKey(Convert.FromBase64String(File.ReadAllText(path))));
        }

        public static CngKey Create(CngAlgorithm algorithm, string keyName, CngKeyCreationParameters creationParameters)
        {
            var path = KeyPath(keyName, creationParameters.Provider);
            if (algorithm != CngAlgorithm.ECDsaP256) throw new NotSupportedException("Only ECDSA P-256 keys are kept by this stand-in.");
            var generator = new ECKeyPairGenerator("EC");
            generator.Init(new ECKeyGenerationParameters(SecObjectIdentifiers.SecP256r1, new SecureRandom()));
            var privateKey = (ECPrivateKeyParameters)generator.GenerateKeyPair().Private;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, Convert.ToBase64String(PrivateKeyInfoFactory.CreatePrivateKeyInfo(privateKey).GetDerEncoded()));
            return new CngKey(privateKey);
        }

        public void Dispose() { }

        private static string KeyPath(string keyName, CngProvider? provider)
        {
            // Windows answers the same way for the TPM's provider on a computer without a TPM.
            if (provider != CngProvider.MicrosoftSoftwareKeyStorageProvider) throw new CryptographicException("The device that is required by this cryptographic provider is not ready for use.");
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Crypto", "Keys", keyName);
        }
    }

    internal sealed class ECDsaCng(CngKey key) : IDisposable
    {
        public CngAlgorithm HashAlgorithm { get; set; } = CngAlgorithm.Sha256;

        /// <summary>The SubjectPublicKeyInfo of the key as "BEGIN PUBLIC KEY" PEM.</summary>
        public string ExportSubjectPublicKeyInfoPem()
        {
            var privateKey = key.PrivateKey;
            var publicKey = new ECPublicKeyParameters(privateKey.AlgorithmName, privateKey.Parameters.G.Multiply(privateKey.D).Normalize(), privateKey.PublicKeyParamSet);
            using var writer = new StringWriter { NewLine = "\n" };
            new PemWriter(writer).WriteObject(new PemObject("PUBLIC KEY", SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(publicKey).GetDerEncoded()));
            return writer.ToString().TrimEnd();
        }

        /// <summary>A DER-encoded ECDSA signature over the SHA-256 of data.</summary>
        public byte[] SignData(byte[] data, HashAlgorithmName hashAlgorithm, DSASignatureFormat signatureFormat)
        {
            if (hashAlgorithm != HashAlgorithmName.SHA256) throw new NotSupportedException("Only SHA-256 signatures are made by this stand-in.");
            var signer = SignerUtilities.GetSigner("SHA-256withECDSA");
            signer.Init(true, key.PrivateKey);
            signer.BlockUpdate(data, 0, data.Length);
            return signer.GenerateSignature();
        }

        public void Dispose() => key.Dispose();
    }
}
