/*
 * Encrypts and decrypts single certificate lines with DES in its default CBC mode, using a key
 * built from lockKey and the fixed IV in Keys, with Base64 text as the encrypted form. Decrypt
 * reverses Encrypt only while both use the same key and IV; because the IV never changes, the same
 * plaintext always yields the same line.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace LockDll
{
    public class Encryption
    {
        private static string lockKey = "LOCK_KEY";
        private static byte[] Keys = new byte[] { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08 };

        /// <summary>
        /// 对字符串
        /// </summary>
        /// <param name="encryptString"></param>
        /// <returns></returns>
        public static string Encrypt(string encryptString)
        {
            // The key string is padded with spaces and cut to eight characters, giving the
            // eight-byte key DES requires when those characters are single-byte in UTF-8.
            lockKey = lockKey.PadRight(8, ' ');
            byte[] rgbKey = Encoding.UTF8.GetBytes(lockKey.Substring(0, 8));
            byte[] rgbIV = Keys;
            byte[] inputByteArray = Encoding.UTF8.GetBytes(encryptString);
            DESCryptoServiceProvider DCSP = new DESCryptoServiceProvider();
            MemoryStream mStream = new MemoryStream();
            CryptoStream cStream = new CryptoStream  //输出
            (mStream, DCSP.CreateEncryptor(rgbKey, rgbIV), CryptoStreamMode.Write);
            cStream.Write(inputByteArray, 0, inputByteArray.Length);
            cStream.FlushFinalBlock();

            return Convert.ToBase64String(mStream.ToArray());
        }
        /// <summary>
        /// 解密
        /// </summary>
        /// <param name="decryptString"></param>
        /// <returns></returns>
        public static string Decrypt(string decryptString)
        {
            lockKey = lockKey.PadRight(8, ' ');
            byte[] rgbKey = Encoding.UTF8.GetBytes(lockKey.Substring(0, 8));
            byte[] rgbIV = Keys;
            // Input that is not Base64 throws FormatException, and a wrong key or damaged block
            // throws at FlushFinalBlock; GetCertificateInfo catches both.
            byte[] inputByteArray = Convert.FromBase64String(decryptString);
            DESCryptoServiceProvider dCSP = new DESCryptoServiceProvider();
            MemoryStream mStream = new MemoryStream();
            CryptoStream cStream = new CryptoStream(mStream, dCSP.CreateDecryptor(rgbKey, rgbIV), CryptoStreamMode.Write);
            cStream.Write(inputByteArray, 0, inputByteArray.Length);
            cStream.FlushFinalBlock();

            return Encoding.UTF8.GetString(mStream.ToArray());
        }
    }
}
