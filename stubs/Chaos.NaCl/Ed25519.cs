// Replacement for Chaos.NaCl, which no registry here serves: the two Ed25519 members the project
// calls, handed on to BouncyCastle.Cryptography. The expanded private key is the 32-byte seed
// followed by the 32-byte public key.
using System;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace Chaos.NaCl
{
    public static class Ed25519
    {
        public static void KeyPairFromSeed(out byte[] publicKey, out byte[] expandedPrivateKey, byte[] privateKeySeed)
        {
            if (privateKeySeed == null || privateKeySeed.Length != 32)
                throw new ArgumentException("privateKeySeed must be 32 bytes");

            publicKey = new Ed25519PrivateKeyParameters(privateKeySeed, 0).GeneratePublicKey().GetEncoded();
            expandedPrivateKey = new byte[64];
            Buffer.BlockCopy(privateKeySeed, 0, expandedPrivateKey, 0, 32);
            Buffer.BlockCopy(publicKey, 0, expandedPrivateKey, 32, 32);
        }

        public static void Sign(ArraySegment<byte> signature, ArraySegment<byte> message, ArraySegment<byte> expandedPrivateKey)
        {
            if (signature.Count != 64 || expandedPrivateKey.Count != 64)
                throw new ArgumentException("signature and expandedPrivateKey must be 64 bytes");

            var signer = new Ed25519Signer();
            signer.Init(true, new Ed25519PrivateKeyParameters(expandedPrivateKey.Array, expandedPrivateKey.Offset));
            signer.BlockUpdate(message.Array, message.Offset, message.Count);
            var sig = signer.GenerateSignature();
            Buffer.BlockCopy(sig, 0, signature.Array, signature.Offset, 64);
        }
    }
}
