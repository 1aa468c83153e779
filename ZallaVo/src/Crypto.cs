/*
 * Turns a string into AES cipher bytes and back; decryption restores the text only with the key
 * and IV that encrypted it.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace ZallaVo
{
    /// <summary>
    /// AES over UTF-8 text with the caller's 32-byte key and 16-byte IV.
    /// </summary>
    internal static class Crypto
    {
        public static byte[] EncryptStringToBytes(string sPlainText, byte[] aKey, byte[] aIV)
        {
            using (Aes oAes = Aes.Create())
            using (ICryptoTransform oEncryptor = oAes.CreateEncryptor(aKey, aIV))
            {
                byte[] aPlain = Encoding.UTF8.GetBytes(sPlainText);
                // Aes.Create defaults to CBC with PKCS7 padding, so output rounds up to whole
                // 16-byte blocks: 5 bytes of text give 16, exactly 16 give 32.
                return oEncryptor.TransformFinalBlock(aPlain, 0, aPlain.Length);
            }
        }

        public static string DecryptStringFromBytes(byte[] aCipher, byte[] aKey, byte[] aIV)
        {
            using (Aes oAes = Aes.Create())
            using (ICryptoTransform oDecryptor = oAes.CreateDecryptor(aKey, aIV))
            {
                return Encoding.UTF8.GetString(oDecryptor.TransformFinalBlock(aCipher, 0, aCipher.Length));
            }
        }
    }
}
