/*
 * Encrypts and decrypts byte arrays with AES in CBC mode using PKCS7 padding and a 128-bit block.
 * Encryption returns the ciphertext as an uppercase hex string without separators, and decryption
 * returns the plaintext read as UTF-8. The same key and IV must be passed to both, and the IV must
 * be 16 bytes to match the block size.
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace FileWatcherService.Helpers
{
    public static class AesEncryption
    {
        /// <summary>
        /// Key is assigned after KeySize, so a valid key of another length resets the key size to
        /// match that key.
        /// </summary>
        public static AesCryptoServiceProvider AesEncryptionType(byte[] privateKeyByte, byte[] sharedIVKeyByte)
        {
            return new AesCryptoServiceProvider
            {
                BlockSize = 128,
                KeySize = 256,
                IV = sharedIVKeyByte,
                Key = privateKeyByte,
                Mode = CipherMode.CBC,
                Padding = PaddingMode.PKCS7
            };
        }

        /// <summary>
        /// PKCS7 pads up to the next multiple of 16 bytes: a 20-byte input gives 32 bytes, or 64
        /// hex characters. A 16-byte input also gives 32 bytes, because a full padding block is
        /// added.
        /// </summary>
        public static string EncryptUsingAes(byte[] inputTextByte, byte[] privateKeyByte, byte[] sharedIVKeyByte)
        {
            using (AesCryptoServiceProvider encAlgo = AesEncryptionType(privateKeyByte, sharedIVKeyByte))
            {
                byte[] outputBytes = new byte[inputTextByte.Length];
                using (ICryptoTransform Tran = encAlgo.CreateEncryptor(encAlgo.Key, encAlgo.IV))
                {
                    outputBytes = Tran.TransformFinalBlock(inputTextByte, 0, inputTextByte.Length);
                    Tran.Dispose();
                }
                // BitConverter produces pairs like "0A-1B", and removing the dashes leaves "0A1B".
                String result = BitConverter.ToString(outputBytes).Replace("-", "");
                return result;
            }
        }

        /// <summary>
        /// Expects raw ciphertext bytes, not the hex string EncryptUsingAes returns, so callers
        /// must turn hex back into bytes first. A wrong key, a wrong IV or a bad length makes
        /// TransformFinalBlock throw CryptographicException.
        /// </summary>
        public static string DecryptUsingAes(byte[] inputTextByte, byte[] privateKeyByte, byte[] sharedIVKeyByte)
        {

            using (AesCryptoServiceProvider decAlgo = AesEncryptionType(privateKeyByte, sharedIVKeyByte))
            {
                //Applying Symmetric_Key_Algorithm_Decryption   
                byte[] outputBytes = new byte[inputTextByte.Length];
                using (ICryptoTransform Tran1 = decAlgo.CreateDecryptor(decAlgo.Key, decAlgo.IV))
                {
                    outputBytes = Tran1.TransformFinalBlock(inputTextByte, 0, inputTextByte.Length);
                    Tran1.Dispose();
                }
                string result1 = System.Text.Encoding.UTF8.GetString(outputBytes);
                return result1;
            }
        }
    }
}
