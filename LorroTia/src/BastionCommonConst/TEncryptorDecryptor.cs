/*
 * Encrypts strings with AES into Base64 text that carries a fresh random 16-byte IV ahead of the
 * ciphertext, and decrypts such text by splitting the IV off again. Both directions use the
 * built-in key unless another one is given.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace BastionCommonConst
{
    internal static class TEncryptorDecryptor {
        private static readonly byte[] FKey = new[] {
        (byte)0, (byte)0, (byte)0, (byte)0, (byte)0, (byte)0, (byte)0, (byte)0, (byte)0, (byte)0, (byte)0, (byte)0, (byte)0, (byte)0, (byte)0, (byte)0
        };

        public static string Encrypt(string AValue, byte[] ANewKey = null) {

            using (Aes aes = Aes.Create())
            {
                aes.GenerateIV();

                // A supplied key must be 16, 24 or 32 bytes long, or the Key setter throws.
                if (ANewKey != null)
                    aes.Key = ANewKey;
                else
                    aes.Key = FKey;

                byte[] inputBuffer = Encoding.UTF8.GetBytes(AValue);
                byte[] outputBuffer;
                using (ICryptoTransform encryptor = aes.CreateEncryptor())
                    outputBuffer = encryptor.TransformFinalBlock(inputBuffer, 0, inputBuffer.Length);

                byte[] result = aes.IV.Concat(outputBuffer).ToArray();

                return Convert.ToBase64String(result, 0, result.Length);
            }

        }

        public static string Decrypt(string AValue, byte[] ANewKey = null) {
            // Empty input comes back unchanged. Encrypt never yields an empty string, because its
            // output always holds at least the IV.
            if (AValue == "")
                return AValue;

            var inputBuffer = Convert.FromBase64String(AValue);

            using (Aes aes = Aes.Create())
            {
                if (ANewKey != null)
                    aes.Key = ANewKey;
                else
                    aes.Key = FKey;
                var iv = new byte[16];
                // Decoded input shorter than 16 bytes makes Array.Copy throw.
                Array.Copy(inputBuffer, iv, 16);
                aes.IV = iv;

                var data = new byte[inputBuffer.Length - 16];
                Array.Copy(inputBuffer, 16, data, 0, inputBuffer.Length - 16);

                using (var decryptorStream = aes.CreateDecryptor())
                {
                    // A wrong key or altered data usually fails the padding check and throws
                    // CryptographicException.
                    var result = decryptorStream.TransformFinalBlock(data, 0, data.Length);

                    return Encoding.UTF8.GetString(result);
                }
            }

        }
    }
}
