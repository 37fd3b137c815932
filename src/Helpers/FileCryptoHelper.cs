using System;
using System.Security.Cryptography;

namespace SyveRio.Helpers
{
    /// <summary>
    /// AES in counter mode over file positions: the same call encrypts and decrypts, and each byte
    /// depends only on its position in the file, so a file written chunk by chunk can be read back
    /// in one piece from offset 0.
    /// </summary>
    public static class FileCryptoHelper
    {
        private static readonly byte[] Key = Convert.FromHexString("5379766552696f4c6f63616c566964656f4b6579323032365f5f536563726574");
        private static readonly Aes Cipher = CreateCipher();

        private static Aes CreateCipher()
        {
            var aes = Aes.Create();
            aes.Key = Key;
            return aes;
        }

        public static void EncryptDecrypt(byte[] data, int length, long offset)
        {
            if (length <= 0) return;

            long firstBlock = offset / 16;
            long lastBlock = (offset + length - 1) / 16;
            int blockCount = (int)(lastBlock - firstBlock + 1);

            // One counter block per 16 bytes of file, numbered by the block's file position.
            byte[] counters = new byte[blockCount * 16];
            for (int b = 0; b < blockCount; b++)
            {
                BitConverter.TryWriteBytes(counters.AsSpan(b * 16 + 8, 8), firstBlock + b);
            }

            byte[] keystream;
            lock (Cipher)
            {
                keystream = Cipher.EncryptEcb(counters, PaddingMode.None);
            }

            int skip = (int)(offset - firstBlock * 16);
            for (int i = 0; i < length; i++)
            {
                data[i] ^= keystream[skip + i];
            }
        }
    }
}
