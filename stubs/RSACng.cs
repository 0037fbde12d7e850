// Stand-in for System.Security.Cryptography.RSACng, which Mono ships but leaves unimplemented
// (its members throw), so the update signature check in src/Core/Update/Updates.cs could not run
// here. It hands the work on to RSACryptoServiceProvider, which Mono does implement. Compiled off
// Windows only; a Windows build uses the real RSACng. It is internal: the compiler then prefers it
// over System.Core's public type inside Core (warning CS0436), and no other assembly sees two of them.
namespace System.Security.Cryptography
{
    internal sealed class RSACng : RSA
    {
        private readonly RSACryptoServiceProvider _rsa = new RSACryptoServiceProvider();

        // The base class keeps its own size; the real one is the imported key's.
        public override int KeySize { get { return _rsa.KeySize; } set { _rsa.KeySize = value; } }

        public override void FromXmlString(string xmlString) { _rsa.FromXmlString(xmlString); }
        public override RSAParameters ExportParameters(bool includePrivateParameters) { return _rsa.ExportParameters(includePrivateParameters); }
        public override void ImportParameters(RSAParameters parameters) { _rsa.ImportParameters(parameters); }

        // SignData and VerifyData hash through here, then sign or verify the hash below.
        protected override byte[] HashData(byte[] data, int offset, int count, HashAlgorithmName hashAlgorithm)
        {
            using (var h = HashAlgorithm.Create(hashAlgorithm.Name)) return h.ComputeHash(data, offset, count);
        }

        public override byte[] SignHash(byte[] hash, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding)
        {
            return _rsa.SignHash(hash, hashAlgorithm, padding);
        }

        public override bool VerifyHash(byte[] hash, byte[] signature, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding)
        {
            return _rsa.VerifyHash(hash, signature, hashAlgorithm, padding);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _rsa.Dispose();
            base.Dispose(disposing);
        }
    }
}
