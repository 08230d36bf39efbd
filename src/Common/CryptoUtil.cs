using System;
using System.Security.Cryptography;
using System.Text;

namespace Priveren.Web.Common
{
    /// <summary>
    /// The cipher the login page uses for the password it keeps in the session: Triple DES (CBC,
    /// PKCS7) over the UTF-8 text, in base64.
    /// </summary>
    public class CryptoUtil
    {
        private static readonly byte[] Key = Encoding.ASCII.GetBytes("Priveren.Web.Session.Key");
        private static readonly byte[] IV = Encoding.ASCII.GetBytes("PrivWeb1");

        public static string DecryptTripleDES(string cipherText)
        {
            byte[] data = Convert.FromBase64String(cipherText);
            using (TripleDES des = TripleDES.Create())
            using (ICryptoTransform decryptor = des.CreateDecryptor(Key, IV))
            {
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, 0, data.Length));
            }
        }
    }
}
