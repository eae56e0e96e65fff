/*
 * Stateless helpers that convert text to and from Base64 over its UTF-8 bytes, and that build
 * random letter strings from one shared cryptographic random number generator. Each public helper
 * catches its own exceptions and returns an empty string instead of throwing.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Net.Security;
using System.IO;
using System.IO.Compression;
using KSecure;

namespace CommunicationLayer_GWPAuth
{
    public static class KCommunicationUtility
    {
        #region Public methods
        public static string fnConvertFromBase64ForUTF8(string strData)
        {
            string strRetVal = "";

            try
            {
                // Null, empty or invalid Base64 input all yield an empty string, so a failed
                // decode looks the same as empty data.
                if (!string.IsNullOrEmpty(strData))
                {
                    Byte[] toDecodeByte = Convert.FromBase64String(strData);
                    strRetVal = System.Text.Encoding.UTF8.GetString(toDecodeByte);
                }
            }
            catch
            {
            }
            return strRetVal;
        }

        public static string fnConvertToBase64ForUTF8(string strData)
        {
            string strRetVal = "";
            try
            {
                if (!string.IsNullOrEmpty(strData))
                {
                    strRetVal = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(strData));
                }
            }
            catch
            {
            }

            return strRetVal;
        }

        public static string fnRandomString(int size, bool lowerCase)
        {
            string strRetVal = "";
            try
            {
                StringBuilder builder = new StringBuilder();
                // A size of zero or less skips the loop and returns an empty string.
                for (int i = 0; i <= (size - 1); i++)
                {
                    int nRand = fnNextRandom(10);
                    // The digit 0 to 9 is scaled into the alphabet with integer division, so only
                    // ten letters can appear: 0→A, 1→C, 2→F, 3→H, 4→K, 5→N, 6→P, 7→S, 8→U, 9→X.
                    char ch = (char)('A' + (26 * nRand) / 10);
                    builder.Append(ch);
                }
                if (lowerCase)
                {
                    strRetVal = builder.ToString().ToLower();
                }
                else
                {
                    strRetVal = builder.ToString();
                }
            }
            catch
            {
            }
            return strRetVal;
        }
        #endregion

        #region Private methods
        private static int fnNextRandom(int nMax)
        {
            byte[] buffer = new byte[4];
            random.GetBytes(buffer);
            // Four random bytes are read as an unsigned integer and reduced modulo nMax, which
            // gives 0 to nMax - 1. nMax must be positive.
            return (int)(BitConverter.ToUInt32(buffer, 0) % (uint)nMax);
        }
        #endregion

        #region Private Constants
        private static readonly RandomNumberGenerator random = RandomNumberGenerator.Create();

        #endregion

    }
}
