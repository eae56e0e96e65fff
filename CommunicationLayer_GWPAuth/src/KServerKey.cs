/*
 * Describes one server's secure-communication state: its RSA public key as XML, its reported
 * version, and whether secure exchange is supported. The support flag is derived. Setting a valid
 * public key makes it true, setting a version makes it reflect a comparison with
 * KCommunicationKeys.MinimumVersionForSecurity, and it can also be set directly. Whichever of
 * these writes comes last wins. fnGetString and fnSetString round-trip the key and version through
 * a small ServerKey XML document.
 */
using System;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Xml;

namespace CommunicationLayer_GWPAuth
{
    public sealed class KServerKey
    {

        #region MemberVariables

        private String m_strPublicKey;

        private Version m_objVersion;

        /// <summary>
        /// Starts true in the constructor, so a fresh entry counts as supported until a version or
        /// key says otherwise.
        /// </summary>
        private Boolean m_bSupported;

        #endregion

        //------------------------------------------------------------------------------------------
        //                                          ACCESSORS
        //------------------------------------------------------------------------------------------

        public String PublicKey
        {
            get
            {
                return m_strPublicKey;
            }
            set
            {
                // The flag is cleared first, so a rejected key leaves the entry unsupported while
                // the old key text stays in place.
                m_bSupported = false;
                if (String.IsNullOrEmpty(value))
                {
                    throw new ArgumentNullException("Public key of server cannot be null");
                }
                // The value is checked by loading it into an RSA provider, and any parse failure
                // rejects it.
                if (!fnIsValidRSAXml(value))
                {
                    throw new FormatException("Public key is not in correct format");
                }
                m_strPublicKey = value;
                m_bSupported = true;
            }
        }

        public Version ServerVersion
        {
            get
            {
                return m_objVersion;
            }
            set
            {
                m_objVersion = value;
                fnProcessVersion();
            }
        }

        public Boolean ServerSupports
        {
            get
            {
                return m_bSupported;
            }
            set
            {
                m_bSupported = value;
            }
        }

        //------------------------------------------------------------------------------------------
        //                                          CONSTRUCTORS
        //------------------------------------------------------------------------------------------

        public KServerKey()
        {
            m_bSupported = true;
        }

        //------------------------------------------------------------------------------------------
        //                                          OPERATORS
        //------------------------------------------------------------------------------------------

        //------------------------------------------------------------------------------------------
        //                                          METHODS
        //------------------------------------------------------------------------------------------

       
        public String fnGetString()
        {
            String strKeys = "";
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                XmlNode xnRoot = xmlDoc.CreateElement("ServerKey");
                XmlNode xnPublicKey = xmlDoc.CreateElement("PublicKey");
                // InnerXml, not InnerText, so the RSA XML is nested as child elements rather than
                // escaped text.
                xnPublicKey.InnerXml = this.m_strPublicKey;
                xnRoot.AppendChild(xnPublicKey);
                if(this.m_objVersion != null)
                {
                    XmlNode xnVersion = xmlDoc.CreateElement("Version");
                    xnVersion.InnerText = this.m_objVersion.ToString();
                    xnRoot.AppendChild(xnVersion);
                }
                xmlDoc.AppendChild(xnRoot);
                strKeys = xmlDoc.OuterXml;
                /*
                 * <ServerKey>
                 * <PublicKey>XMLString</PublicKey>
                 * <Version>Version</Version>
                 * </ServerKey>
                 * */
            }
            catch (Exception)
            {
            }


            return strKeys;
        }

        /// <summary>
        /// Null or empty input returns true and changes nothing.
        /// </summary>
        public Boolean fnSetString(String strString)
        {
            Boolean bResult = true;

            try
            {
                if (!String.IsNullOrEmpty(strString))
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.LoadXml(strString);
                    // The key is assigned directly, bypassing the PublicKey setter, so no RSA
                    // check runs and the support flag changes only through the version. A missing
                    // PublicKey node throws and returns false.
                    this.m_strPublicKey = xmlDoc.SelectSingleNode("ServerKey/PublicKey").InnerXml;
                    XmlNode xnVersion = xmlDoc.SelectSingleNode("ServerKey/Version");
                    if (xnVersion != null && (!String.IsNullOrEmpty(xnVersion.InnerText)))
                    {
                        // A malformed version throws after the key has already been replaced,
                        // leaving the new key in place and the result false.
                        this.m_objVersion = new Version(xnVersion.InnerText);
                        fnProcessVersion();
                    }
                }
            }
            catch (Exception)
            {
                bResult = false;
                
            }
            return bResult;
        }

        private void fnProcessVersion()
        {
            try
            {
                int comparedValue = m_objVersion.CompareTo(KCommunicationKeys.MinimumVersionForSecurity);
                if(comparedValue < 0)
                {
                    m_bSupported = false;
                }
                else if(comparedValue >=0)
                {
                    m_bSupported = true;
                }
            }
            catch (Exception)
            {
            }
        }

        private Boolean fnIsValidRSAXml(String strKey)
        {
            Boolean bResult = false;
            try
            {
                if (!String.IsNullOrEmpty(strKey))
                {
                    // A default provider is used only to parse the text and is disposed right
                    // after.
                    using (RSACryptoServiceProvider rsaProv = new RSACryptoServiceProvider())
                    {
                        rsaProv.FromXmlString(strKey);
                    }
                    //If we're here, then the passed string was a correct RSA' xml key
                    bResult = true;
                }
                else
                {
                    bResult = false;
                }
            }
            catch (Exception)
            {
                bResult = false;
            }
            return bResult;
        }
    }
}
