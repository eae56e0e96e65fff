/*
 * Holds one process-wide RSA key pair for the client, created lazily on the first call to
 * GetClientKeys. The constructor generates a 2048-bit key and keeps the public half as RSA XML
 * text. The private half is stored only after KSecure.Symm encrypts it under a random per-instance
 * password, and the PrivateKey getter decrypts it on each read. ClientName is the one part that
 * changes later; it is set from inside the assembly, so every holder of the instance sees the last
 * name assigned.
 */
using System;
using System.Linq;
using System.Security.Cryptography;

namespace CommunicationLayer_GWPAuth
{
    public sealed class KClientKey
    {

        //Singleton code for single instance
        private static Lazy<KClientKey> m_objInstance = new Lazy<KClientKey>(() =>
        {
            return new KClientKey();
        });

        #region MemberVariables

        private DateTime m_dtCreationDateTime;

        private String m_strClientName;

        private String m_strPublicKey;

        private String m_strPrivateKey;     //Encrypted with a randomly generated per-instance password

        /// <summary>
        /// Base64 text of 32 random bytes from fnCreateKeyPassword. fnGetDynamicPassword returns it
        /// both when the private key is encrypted and when it is decrypted.
        /// </summary>
        private String m_strKeyPassword;

        #endregion

        //------------------------------------------------------------------------------------------
        //                                          ACCESSORS
        //------------------------------------------------------------------------------------------
        public String ClientName
        {
            get
            {
                return m_strClientName;
            }
            internal set
            {
                m_strClientName = value;
            }
        }

        public String PublicKey
        {
            get
            {
                return m_strPublicKey;
            }
        }

        public String PrivateKey
        {
            get
            {
                // The creation time is passed in, but fnGetDynamicPassword returns
                // m_strKeyPassword whatever the date.
                String strPass = fnGetDynamicPassword(m_dtCreationDateTime);
                String strDecodedPrivateKey = "";
                // With no stored key, the getter returns an empty string and does not attempt
                // decryption.
                if (!String.IsNullOrEmpty(m_strPrivateKey))
                {
                    KSecure.Symm.Decrypt(m_strPrivateKey, strPass, ref strDecodedPrivateKey);
                }
                return strDecodedPrivateKey;
            }
        }

        //------------------------------------------------------------------------------------------
        //                                          CONSTRUCTORS
        //------------------------------------------------------------------------------------------
        private KClientKey()
        {
            try
            {
                m_dtCreationDateTime = DateTime.Now;
                // Must run before the encryption below, which reads this password.
                m_strKeyPassword = fnCreateKeyPassword();

                m_strClientName = "";
                RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048);
                // false exports only the public parameters; the true export below also includes
                // the private ones.
                m_strPublicKey = rsa.ToXmlString(false);

                String strPrivateKey = rsa.ToXmlString(true);
                m_strPrivateKey = KSecure.Symm.Encrypt(strPrivateKey, fnGetDynamicPassword(m_dtCreationDateTime));
            }
            catch (Exception)
            {
                throw;      //If exception occurs, you need to throw out of this constructor else the object state will be wrong
            }
        }


        private String fnGetDynamicPassword(DateTime givenDate)
        {
            return m_strKeyPassword;
        }

        private static String fnCreateKeyPassword()
        {
            // 32 bytes encode to 44 Base64 characters: 32 = 3*10 + 2, so 11 groups of 4, with one
            // '=' pad.
            byte[] abyPassword = new byte[32];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(abyPassword);
            }
            return Convert.ToBase64String(abyPassword);
        }

        /// <summary>
        /// The only way to reach the instance, because the constructor is private.
        /// </summary>
        internal static KClientKey GetClientKeys()
        {
            return m_objInstance.Value;
        }

        //------------------------------------------------------------------------------------------
        //                                          OPERATORS
        //------------------------------------------------------------------------------------------

        //------------------------------------------------------------------------------------------
        //                                          METHODS
        //------------------------------------------------------------------------------------------


    }//public sealed class KClientKey
}
