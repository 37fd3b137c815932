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

        // Keystream is made this many blocks (64 KB) at a time, so a whole served file costs no
        // more memory than its own buffer.
        private const int PieceBlocks = 4096;

        public static void EncryptDecrypt(byte[] data, int length, long offset)
        {
            if (length <= 0) return;

            long firstBlock = offset / 16;
            long lastBlock = (offset + length - 1) / 16;
            int skip = (int)(offset - firstBlock * 16);
            byte[] counters = new byte[(int)Math.Min(PieceBlocks, lastBlock - firstBlock + 1) * 16];
            byte[] keystream = new byte[counters.Length];

            int done = 0;
            for (long block = firstBlock; block <= lastBlock; block += PieceBlocks)
            {
                int bytes = (int)Math.Min(PieceBlocks, lastBlock - block + 1) * 16;

                // One counter block per 16 bytes of file, numbered by the block's file position.
                for (int b = 0; b < bytes / 16; b++)
                {
                    BitConverter.TryWriteBytes(counters.AsSpan(b * 16 + 8, 8), block + b);
                }

                lock (Cipher)
                {
                    Cipher.EncryptEcb(counters.AsSpan(0, bytes), keystream, PaddingMode.None);
                }

                for (int i = block == firstBlock ? skip : 0; i < bytes && done < length; i++)
                {
                    data[done++] ^= keystream[i];
                }
            }
        }
    }
}
