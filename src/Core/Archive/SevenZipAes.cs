using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace PlaybookWizard.Core.Archive
{
    /// <summary>
    /// 7z's AES-256 coder: the key is SHA-256 run 2^NumCyclesPower times over salt, the UTF-16LE
    /// password and a 64-bit counter, and the data is AES-256 in CBC mode without padding.
    /// </summary>
    internal static class SevenZipAes
    {
        /// <summary>
        /// props: the first byte holds NumCyclesPower in its low six bits, and its top two bits
        /// say a salt and an IV follow. The second byte adds to their sizes (salt high nibble,
        /// IV low nibble); then come the salt bytes and the IV bytes, the IV zero-filled to 16.
        /// </summary>
        public static byte[] Decrypt(byte[] props, byte[] src, string password)
        {
            if (props.Length < 1) throw new InvalidDataException("Bad AES properties.");
            int power = props[0] & 0x3F, saltSize = 0, ivSize = 0, p = 1;
            if ((props[0] & 0xC0) != 0)
            {
                if (props.Length < 2) throw new InvalidDataException("Bad AES properties.");
                saltSize = ((props[0] >> 7) & 1) + (props[1] >> 4);
                ivSize = ((props[0] >> 6) & 1) + (props[1] & 0x0F);
                p = 2;
            }
            if (props.Length < p + saltSize + ivSize || ivSize > 16) throw new InvalidDataException("Bad AES properties.");
            // 2^24 rounds is already far more than any archive maker uses; more would only stall.
            if (power > 24 && power != 0x3F) throw new NotSupportedException("The archive's key derivation is too costly.");
            if (password == null) throw new InvalidDataException("The archive is encrypted and no password was given.");
            if (src.Length % 16 != 0) throw new InvalidDataException("The encrypted data is damaged.");
            byte[] salt = new byte[saltSize], iv = new byte[16];
            Buffer.BlockCopy(props, p, salt, 0, saltSize);
            Buffer.BlockCopy(props, p + saltSize, iv, 0, ivSize);
            using (Aes aes = Aes.Create())
            {
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.None;
                aes.Key = Key(salt, Encoding.Unicode.GetBytes(password), power);
                aes.IV = iv;
                using (ICryptoTransform d = aes.CreateDecryptor()) return d.TransformFinalBlock(src, 0, src.Length);
            }
        }

        static byte[] Key(byte[] salt, byte[] pw, int power)
        {
            var key = new byte[32];
            if (power == 0x3F)
            {
                // No hashing at all: salt and password go into the key as they are.
                int n = Math.Min(salt.Length, 32);
                Buffer.BlockCopy(salt, 0, key, 0, n);
                Buffer.BlockCopy(pw, 0, key, n, Math.Min(pw.Length, 32 - n));
                return key;
            }
            // The rounds are hashed in batches, since one TransformBlock per round is slow.
            int unit = salt.Length + pw.Length + 8;
            long rounds = 1L << power;
            int batch = (int)Math.Min(rounds, 4096);
            byte[] buf = new byte[unit * batch];
            for (int i = 0; i < batch; i++)
            {
                Buffer.BlockCopy(salt, 0, buf, i * unit, salt.Length);
                Buffer.BlockCopy(pw, 0, buf, i * unit + salt.Length, pw.Length);
            }
            using (SHA256 sha = SHA256.Create())
            {
                for (long done = 0; done < rounds; done += batch)
                {
                    for (int i = 0; i < batch; i++)
                    {
                        long counter = done + i;
                        int at = i * unit + unit - 8;
                        for (int b = 0; b < 8; b++) buf[at + b] = (byte)(counter >> (8 * b));
                    }
                    sha.TransformBlock(buf, 0, buf.Length, null, 0);
                }
                sha.TransformFinalBlock(buf, 0, 0);
                return sha.Hash;
            }
        }
    }
}
