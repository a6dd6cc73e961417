/*
 * Builds an AES provider (CBC, PKCS7) from a caller-supplied key and IV. It then either encrypts
 * bytes into an uppercase hex string or decrypts bytes into UTF-8 text. Decryption takes raw
 * bytes, so a round trip must turn the hex back into bytes and reuse the same key and IV.
 */
using System.Security.Cryptography;
using System.Text;
using System;

namespace DordaZo.Helpers
{
    public static class AesEncryption
    {
        /// <summary>
        /// The IV must be 16 bytes to fit the 128-bit block. Key is assigned after KeySize, so the
        /// key's own length (16, 24 or 32 bytes) sets the final key size.
        /// </summary>
        public static AesCryptoServiceProvider AesEncryptionType(byte[] privateKeyByte, byte[] sharedIVKeyByte)
        {
            AesCryptoServiceProvider encryptionAlgorithm = new AesCryptoServiceProvider();
            encryptionAlgorithm.BlockSize = 128;
            encryptionAlgorithm.KeySize = 256;
            encryptionAlgorithm.IV = sharedIVKeyByte;
            encryptionAlgorithm.Key = privateKeyByte;
            encryptionAlgorithm.Mode = CipherMode.CBC;
            encryptionAlgorithm.Padding = PaddingMode.PKCS7;
            return encryptionAlgorithm;
        }

        public static string EncryptUsingAes(byte[] inputTextByte, byte[] privateKeyByte, byte[] sharedIVKeyByte)
        {
            using (AesCryptoServiceProvider encryptionAlgorithm = AesEncryptionType(privateKeyByte, sharedIVKeyByte))
            {
                byte[] encryptedBytes = new byte[inputTextByte.Length];
                using (ICryptoTransform encryptor = encryptionAlgorithm.CreateEncryptor(encryptionAlgorithm.Key, encryptionAlgorithm.IV))
                {
                    // PKCS7 always pads to the next multiple of 16, so a 20-byte input gives 32
                    // bytes and an exactly 16-byte input also gives 32.
                    encryptedBytes = encryptor.TransformFinalBlock(inputTextByte, 0, inputTextByte.Length);
                    encryptor.Dispose();
                }

                // BitConverter writes "0A-FF" style pairs, and dropping the dashes leaves two hex
                // digits per byte, so 32 bytes become 64 characters.
                return BitConverter.ToString(encryptedBytes).Replace("-", "");
            }
        }
        public static string DecryptUsingAes(byte[] inputTextByte, byte[] privateKeyByte, byte[] sharedIVKeyByte)
        {
            using (AesCryptoServiceProvider encryptionAlgorithm = AesEncryptionType(privateKeyByte, sharedIVKeyByte))
            {
                byte[] decryptedBytes = new byte[inputTextByte.Length];

                using (ICryptoTransform decryptor = encryptionAlgorithm.CreateDecryptor(encryptionAlgorithm.Key, encryptionAlgorithm.IV))
                {
                    // A wrong key or IV, or altered input, usually surfaces here as a
                    // CryptographicException about bad padding.
                    decryptedBytes = decryptor.TransformFinalBlock(inputTextByte, 0, inputTextByte.Length);
                    decryptor.Dispose();
                }

                return Encoding.UTF8.GetString(decryptedBytes);
            }
        }
    }
}
