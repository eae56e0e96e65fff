// Stand-in for the maker's KSecure crypto library, which cannot be had. Only the members that the
// project calls are here, built on the framework's own AES, SHA, HMAC and RNG classes.
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace KSecure
{
    public static class Constants
    {
        /// <summary>
        /// Key shared by client and server for parse type 1 replies and the appliance version.
        /// </summary>
        public const string IOSEXCHANGE = "KSecure stand-in IOS exchange key";
    }

    /// <summary>
    /// Password-based encryption: a key derived with PBKDF2 and a random salt, then SymmIOS.
    /// The text is the salt, a colon and the cipher text.
    /// </summary>
    public static class Symm
    {
        public static string Encrypt(string strPlain, string strPassword)
        {
            byte[] abySalt = new byte[16];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(abySalt);
            }
            string strSalt = Convert.ToBase64String(abySalt);
            return strSalt + ":" + SymmIOS.Encrypt(strPlain, DerivedKey(strPassword, strSalt));
        }

        public static bool Decrypt(string strCipher, string strPassword, ref string strPlain)
        {
            string[] astrParts = strCipher.Split(':');
            string strResult;
            if (astrParts.Length != 2 || !SymmIOS.Decrypt(astrParts[1], DerivedKey(strPassword, astrParts[0]), out strResult))
            {
                return false;
            }
            strPlain = strResult;
            return true;
        }

        private static string DerivedKey(string strPassword, string strSalt)
        {
            using (Rfc2898DeriveBytes objKey = new Rfc2898DeriveBytes(strPassword, Convert.FromBase64String(strSalt), 10000))
            {
                return Convert.ToBase64String(objKey.GetBytes(32));
            }
        }
    }

    /// <summary>
    /// Text-key encryption: AES-256-CBC and an HMAC-SHA256 over the IV and the cipher text, both
    /// keys taken from the SHA-512 of the key text, so a wrong key is told apart from a right one.
    /// The text is the Base64 of the IV, the cipher text and the 32-byte MAC.
    /// </summary>
    public static class SymmIOS
    {
        public static string Encrypt(string strPlain, string strKey)
        {
            byte[] abyKeys = KeyBytes(strKey);
            byte[] abyPlain = Encoding.UTF8.GetBytes(strPlain);
            using (Aes aes = Aes.Create())
            using (HMACSHA256 hmac = new HMACSHA256(abyKeys.Skip(32).ToArray()))
            {
                aes.Key = abyKeys.Take(32).ToArray();
                aes.GenerateIV();
                byte[] abyBody;
                using (ICryptoTransform enc = aes.CreateEncryptor())
                {
                    abyBody = aes.IV.Concat(enc.TransformFinalBlock(abyPlain, 0, abyPlain.Length)).ToArray();
                }
                return Convert.ToBase64String(abyBody.Concat(hmac.ComputeHash(abyBody)).ToArray());
            }
        }

        /// <summary>
        /// False, with an empty strPlain, for a wrong key or damaged input.
        /// </summary>
        public static bool Decrypt(string strCipher, string strKey, out string strPlain)
        {
            strPlain = "";
            try
            {
                byte[] abyKeys = KeyBytes(strKey);
                byte[] abySealed = Convert.FromBase64String(strCipher);
                byte[] abyBody = abySealed.Take(abySealed.Length - 32).ToArray();
                using (Aes aes = Aes.Create())
                using (HMACSHA256 hmac = new HMACSHA256(abyKeys.Skip(32).ToArray()))
                {
                    if (abyBody.Length < 16 || !hmac.ComputeHash(abyBody).SequenceEqual(abySealed.Skip(abyBody.Length)))
                    {
                        return false;
                    }
                    aes.Key = abyKeys.Take(32).ToArray();
                    aes.IV = abyBody.Take(16).ToArray();
                    using (ICryptoTransform dec = aes.CreateDecryptor())
                    {
                        strPlain = Encoding.UTF8.GetString(dec.TransformFinalBlock(abyBody, 16, abyBody.Length - 16));
                    }
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static byte[] KeyBytes(string strKey)
        {
            using (SHA512 sha = SHA512.Create())
            {
                return sha.ComputeHash(Encoding.UTF8.GetBytes(strKey));
            }
        }
    }

    public static class SimpleHash
    {
        /// <summary>
        /// Base64 of the named hash of the UTF-8 text. The stand-in has only the unsalted form,
        /// the one its callers use, so bSalted is not read.
        /// </summary>
        public static string ComputeHash(string strPlain, string strHashAlgorithm, bool bSalted)
        {
            using (HashAlgorithm hash = HashAlgorithm.Create(strHashAlgorithm))
            {
                return Convert.ToBase64String(hash.ComputeHash(Encoding.UTF8.GetBytes(strPlain)));
            }
        }
    }
}
