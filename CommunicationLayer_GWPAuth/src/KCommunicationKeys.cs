/*
 * Bundles the client's key pair with a cache of per-server keys and the default cloud service
 * address. The constructor checks both strings, normalizes the cloud URL so it ends in
 * gwpservice.asmx, and creates the server-key dictionary with case-insensitive keys. It then
 * attaches the shared KClientKey instance and gives it the client name. Because KClientKey is one
 * process-wide instance, building a second KCommunicationKeys with another name renames the client
 * for every existing holder. KCommunicationMethods reads and fills UrlToServerKeys and compares
 * URLs against DefaultCloudURL.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace CommunicationLayer_GWPAuth
{
    public sealed class KCommunicationKeys
    {
        //------------------------------------------------------------------------------------------
        //                                          VARIABLES
        //------------------------------------------------------------------------------------------

        private KClientKey m_objClientCommKeys;
        /// <summary>
        /// Keys compare case-insensitively, as set in the constructor, so URLs differing only in
        /// case share one entry. The setter can swap in a dictionary that uses another comparer.
        /// </summary>
        private Dictionary<String, KServerKey> m_diUrlToServerKeys; //Server URL to server public keys
        internal static readonly Int16 SecureCommunicationMaximumRetries = 3;

        /// <summary>
        /// KServerKey.fnProcessVersion marks servers below this version as unsupported.
        /// KCommunicationMethods also assigns it to servers that do not recognise the version
        /// command.
        /// </summary>
        internal static Version MinimumVersionForSecurity = new Version("5.6.17.0");
        private String m_strDefaultCloudURL;


        //------------------------------------------------------------------------------------------
        //                                          ACCESSORS
        //------------------------------------------------------------------------------------------

        public KClientKey ClientCommKeys
        {
            get
            {
                return m_objClientCommKeys;
            }
        }

        public Dictionary<String, KServerKey> UrlToServerKeys
        {
            get
            {
                return m_diUrlToServerKeys;
            }
            set
            {
                m_diUrlToServerKeys = value;
            }
        }

        public String DefaultCloudURL
        {
            get
            {
                return m_strDefaultCloudURL;
            }
            set
            {
                m_strDefaultCloudURL = value;
            }

        }

        //------------------------------------------------------------------------------------------
        //                                          CONSTRUCTORS
        //------------------------------------------------------------------------------------------


        /// <summary>
        /// Constructor which initializes the client and server keys collection.
        /// </summary>
        public KCommunicationKeys(String strClientName, String strDefaultCloudURL)
        {
            // Trim runs before the check, so a null argument fails at Trim with
            // NullReferenceException, while a whitespace-only name reaches this throw.
            if (String.IsNullOrEmpty(strClientName.Trim()))
            {
                throw new ArgumentNullException("Client name cannot be empty");
            }

            if (String.IsNullOrEmpty(strDefaultCloudURL.Trim()))
            {
                throw new ArgumentNullException("Default Cloud URL cannot be empty");
            }

            // The URL is normalized before the dictionary and client key are set up. A failure
            // here leaves the object unconstructed.
            fnSetDefaultCloudURL(strDefaultCloudURL);
            m_diUrlToServerKeys = new Dictionary<String, KServerKey>(StringComparer.OrdinalIgnoreCase);
            // This is the shared instance; the name assigned next replaces the name set by any
            // earlier KCommunicationKeys.
            m_objClientCommKeys = KClientKey.GetClientKeys();
            m_objClientCommKeys.ClientName = strClientName;
        }

        private void fnSetDefaultCloudURL(String strDefaultCloudURL)
        {
            try
            {
                // Example: " host/svc/ " trims to "host/svc/", loses its trailing slash, then
                // gains "/gwpservice.asmx", giving "host/svc/gwpservice.asmx". Only one trailing
                // slash is removed.
                strDefaultCloudURL = strDefaultCloudURL.Trim();
                if(strDefaultCloudURL.EndsWith("/"))
                {
                    strDefaultCloudURL = strDefaultCloudURL.Substring(0, strDefaultCloudURL.Length - 1);
                }
                // The suffix check ignores case, so a URL already ending in "GWPService.asmx" is
                // kept as given.
                if (!strDefaultCloudURL.EndsWith("gwpservice.asmx", StringComparison.OrdinalIgnoreCase))
                {
                    strDefaultCloudURL += "/gwpservice.asmx";
                }
                m_strDefaultCloudURL = strDefaultCloudURL;
            }
            catch (Exception)
            {
                throw;      //Not throwing exception will cause the object state to be invalid
            }
        }

        //------------------------------------------------------------------------------------------
        //                                          OPERATORS
        //------------------------------------------------------------------------------------------


        //------------------------------------------------------------------------------------------
        //                                          METHODS
        //------------------------------------------------------------------------------------------
    }
}
