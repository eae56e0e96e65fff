/*
 * Decides whether to talk to a service URL securely, then builds the secured messages and unwraps
 * the replies. fnLoadServerKeysFromNet does the network work. For servers other than the default
 * cloud URL it first asks for the appliance version. If that version allows it, it sends the
 * client public key and name, encrypted under a random key, and stores the returned server public
 * key in UrlToServerKeys under the caller's URL. fnShouldCommunicateSecurely and
 * fnDoesServerSupportSecureCommunication consult that cache and call the loader on a miss. With a
 * key cached, fnGetSecureParameters wraps request parameters for the server's key, and
 * fnDecryptSecuredResponse opens replies with the client's private key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;

namespace CommunicationLayer_GWPAuth
{
    public class KCommunicationMethods
    {
        //------------------------------------------------------------------------------------------
        //                                          VARIABLES
        //------------------------------------------------------------------------------------------

        KSecure.KEventLogger eventLogger;   //Logging class - function is used below in program

        //------------------------------------------------------------------------------------------
        //                                          ACCESSORS
        //------------------------------------------------------------------------------------------

        public KSecure.KEventLogger EventLogger
        {
            set
            {
                eventLogger = value;
            }
        }

        /// <summary>
        /// The lock is static, so it serializes dictionary updates across all instances. Only the
        /// write in fnLoadServerKeysFromNet takes it; reads of UrlToServerKeys elsewhere run
        /// without it.
        /// </summary>
        private static object m_objLock = new object();
        //------------------------------------------------------------------------------------------
        //                                          CONSTRUCTORS
        //------------------------------------------------------------------------------------------

        //------------------------------------------------------------------------------------------
        //                                          OPERATORS
        //------------------------------------------------------------------------------------------

        //------------------------------------------------------------------------------------------
        //                                          METHODS
        //------------------------------------------------------------------------------------------


        public Boolean fnDoesServerSupportSecureCommunication( KCommunicationKeys objSecureCommKeys, String strGwpServiceUrl,out String strError)
        {
            // Returns the cached ServerSupports flag, loading keys first on a cache miss. A null
            // key object, a failed load or an exception all yield false; strError is set only by
            // the loader.
            Boolean bResult = false;
            strError = "";
            try
            {
                if (objSecureCommKeys != null)
                {
                    if (!objSecureCommKeys.UrlToServerKeys.ContainsKey(strGwpServiceUrl))
                    {
                        // The loader's return value is not used. The second ContainsKey decides,
                        // because a failed load adds no entry.
                        fnLoadServerKeysFromNet(objSecureCommKeys, strGwpServiceUrl, out strError);
                    }
                    if (objSecureCommKeys.UrlToServerKeys.ContainsKey(strGwpServiceUrl))
                    {
                        bResult = objSecureCommKeys.UrlToServerKeys[strGwpServiceUrl].ServerSupports;
                    }
                }
            }
            catch (Exception exp)
            {
                if (eventLogger != null)
                    eventLogger.fnLog("Exception in fnDoesServerSupportSecureCommunication: " + exp.Message, KSecure.KEventLogger.ERROR, false, exp);
            }
            return bResult;
        }

        /// <summary>
        /// Returns a boolean if the Client's URL is in the dictionary of server keys and if the server keys supports secure communication
        /// </summary>
        /// <param name="objCommunicationKeys"></param>
        /// <param name="strGWPWebServiceURL"></param>
        /// <param name="strError"></param>
        /// <returns></returns>
        internal bool fnShouldCommunicateSecurely(KCommunicationKeys objCommunicationKeys, String strGWPWebServiceURL, out string strError)
        {
            // bFetchKeys stays true unless the cache settles the answer, either through a
            // supporting entry that has a public key or through an entry marked unsupported.
            bool bShouldUse = false, bFetchKeys = true;

            strError = "";
            try
            {
                if (!String.IsNullOrEmpty(strGWPWebServiceURL) && objCommunicationKeys.UrlToServerKeys.ContainsKey(strGWPWebServiceURL))
                {
                    KServerKey objServerKeys = objCommunicationKeys.UrlToServerKeys[strGWPWebServiceURL];
                    //Check if the Server Keys supports Secure Communication
                    if (objServerKeys.ServerSupports)
                    {
                        // A supporting entry with no public key falls through to a fresh fetch.
                        if(!String.IsNullOrEmpty(objServerKeys.PublicKey))
                        {
                            bFetchKeys = false;
                            bShouldUse = true;
                        }
                    }
                    else
                    {
                        bFetchKeys = false;
                        bShouldUse = false;
                    }
                }

                if (bFetchKeys)
                {
                    if (eventLogger != null)
                        eventLogger.fnLog("Server public key not found in memory cache, fetching from net", KSecure.KEventLogger.INFORMATION);
                    // Reached only on a cache miss or an unusable entry. A successful load that
                    // files an unsupported entry still yields false.
                    if (fnLoadServerKeysFromNet(objCommunicationKeys, strGWPWebServiceURL, out strError))
                    {
                        if (objCommunicationKeys.UrlToServerKeys.ContainsKey(strGWPWebServiceURL))
                        {
                            if (objCommunicationKeys.UrlToServerKeys[strGWPWebServiceURL].ServerSupports)
                            {
                                bShouldUse = true;
                            }
                        }
                        else
                        {
                            strError = fnGetSecureCommunicationErrorXML();
                        }
                    }
                    else
                    {
                        // Wraps the loader's message, escaped, in gwp error XML so that callers
                        // can parse it like a server reply.
                        strError = fnGetSecureCommunicationErrorXML(strError);
                    }
                }
            }
            catch (Exception exp)
            {
                // Any exception, including a null objCommunicationKeys, becomes error XML, and the
                // method returns false.
                strError = fnGetSecureCommunicationErrorXML(exp.Message);
                if (eventLogger != null)
                    eventLogger.fnLog("Exception while loading server Public Key: " + exp.Message, KSecure.KEventLogger.ERROR);
            }
            
            return bShouldUse;
        }

        internal bool fnLoadServerKeysFromNet(KCommunicationKeys objCommunicationKeys, String strServerUrl, out string strError)
        {
            bool bResult = false;
            strError = "";

            try
            {
                // An empty URL returns false with no error text and caches nothing.
                if (!String.IsNullOrEmpty(strServerUrl))
                {
                    String strActionName ="", strCommand = "";
                    Boolean bToContinue = true;
                    KServerKey objServerKeys = new KServerKey();
                    //First get the appliance version if server URL is not KC Cloud URL
                    if (!strServerUrl.Trim().Equals(objCommunicationKeys.DefaultCloudURL, StringComparison.OrdinalIgnoreCase))
                    {
                        strActionName = "CLIENT";
                        strCommand = "GET_APPLIANCE_VERSION";
                        // This is a plain, unsecured call. Its result data is decrypted with
                        // IOSEXCHANGE to get the version text.
                        KCommEventArgs objVersionArgs = new KCommunicationsLayer()
                        {
                            GWPWebServiceURL = strServerUrl
                        }.fnExecuteCommand_Sync_GWP(strActionName, strCommand, "", false,0);
                        if (objVersionArgs.m_bResult)
                        {
                            String strAppVersion;
                            if (KSecure.SymmIOS.Decrypt(objVersionArgs.m_strResultData, KSecure.Constants.IOSEXCHANGE, out strAppVersion))
                            {
                                objServerKeys.ServerVersion = new Version(strAppVersion);
                                bToContinue = objServerKeys.ServerSupports;
                                bResult = true;
                            }
                            else
                            {
                                if (eventLogger != null)
                                    eventLogger.fnLog("Could not get appliance version for: " + strServerUrl, KSecure.KEventLogger.ERROR);
                                KSecure.KEventLogger.LogEventStatic("Could not get appliance version for: " + strServerUrl, KSecure.KEventLogger.ERROR);
                                bToContinue = bResult = false;
                                strError = "Could not get appliance version for: " + strServerUrl;
                            }
                        }
                        else
                        {
                            if (eventLogger != null)
                                eventLogger.fnLog("Could not get appliance version for: " + strServerUrl + ", error from server: " + objVersionArgs.m_strMessage, KSecure.KEventLogger.ERROR);
                            KSecure.KEventLogger.LogEventStatic("Could not get appliance version for: " + strServerUrl + ", error from server: " + objVersionArgs.m_strMessage, KSecure.KEventLogger.ERROR);
                            // A server that does not know the version command is treated as
                            // exactly the minimum version. That counts as supported, so the key
                            // request still runs.
                            if (objVersionArgs.m_strMessage.Equals("command not recognised.", StringComparison.OrdinalIgnoreCase))
                            {
                                objServerKeys.ServerVersion = KCommunicationKeys.MinimumVersionForSecurity;
                                bToContinue = objServerKeys.ServerSupports;
                                bResult = true;
                            }
                            else
                            {
                                bToContinue = bResult = false;
                                strError = objVersionArgs.m_strMessage;
                            }
                        }
                    }
                    // For the default cloud URL no version check runs, so bToContinue is still
                    // true here and the key request follows.
                    if (bToContinue)
                    {
                        // Only a usable public key, or a server that does not know the command,
                        // makes the keys worth keeping.
                        bResult = false;
                        strActionName = "CLIENT";
                        strCommand = "GET_SERVER_PUBLIC_KEY";
                        // A per-request key. The client public key and name are encrypted under a
                        // hash derived from it (see fnGetProcessedStringForCommunication), and the
                        // key itself travels Base64-encoded in the same parameters.
                        String strKey = KCommunicationUtility.fnRandomString(32, false);
                        String strEncryptedClientKey = fnGetProcessedStringForCommunication(objCommunicationKeys.ClientCommKeys.PublicKey, strKey);
                        String strEncryptedClientName = fnGetProcessedStringForCommunication(objCommunicationKeys.ClientCommKeys.ClientName, strKey);

                        String strParam = "<parameters><client_pk>" + strEncryptedClientKey + "</client_pk><client_name>" + strEncryptedClientName + @"</client_name><key>" + KCommunicationUtility.fnConvertToBase64ForUTF8(strKey) + @"</key></parameters>";

                        // The keys stay filed under the address the caller gave.
                        String strServiceUrl = strServerUrl;
                        // Example: "host/svc" is called as "host/svc/GWPService.asmx" but filed
                        // under "host/svc". A URL already ending in /gwpservice.asmx, in any case,
                        // is used unchanged.
                        if (!strServiceUrl.EndsWith("/gwpservice.asmx", StringComparison.OrdinalIgnoreCase))
                        {
                            strServiceUrl += "/GWPService.asmx";
                        }
                        KCommEventArgs objResult = new KCommunicationsLayer()
                        {
                            GWPWebServiceURL = strServiceUrl
                        }.fnExecuteCommand_Sync_GWP(strActionName, strCommand, strParam, false,0);

                        if (objResult.m_bResult)
                        {
                            XmlDocument xmlData = new XmlDocument();
                            // The result data is XML with the wrapped server key in /gwp/pk. A
                            // missing node leaves bResult false, so nothing is cached.
                            xmlData.LoadXml(objResult.m_strResultData);
                            XmlNode xnPublicKey = xmlData.SelectSingleNode(@"/gwp/pk");
                            if (xnPublicKey != null)
                            {
                                GALVOLIN.GALVOLINFile objGALVOLINFile = new GALVOLIN.GALVOLINFile();
                                objGALVOLINFile.InputData = Convert.FromBase64String(xnPublicKey.InnerText);
                                // The key is unwrapped with the client's name and decrypted
                                // private key; only a return of 0 is treated as success.
                                if (objGALVOLINFile.fnRestoreFromBuffer(objCommunicationKeys.ClientCommKeys.ClientName, objCommunicationKeys.ClientCommKeys.PrivateKey) == 0)
                                {
                                    // The output bytes pass through Base64 and
                                    // fnConvertFromBase64ForUTF8 to become text. The PublicKey
                                    // setter throws if that text is not valid RSA XML, and the
                                    // throw lands in the outer catch.
                                    objServerKeys.PublicKey = KCommunicationUtility.fnConvertFromBase64ForUTF8(Convert.ToBase64String(objGALVOLINFile.OutputData));
                                    bResult = true;
                                }
                            }
                        }
                        else if (objResult.m_strMessage.ToLower().Contains("command not recognised"))
                        {
                            // The entry is cached as unsupported so later checks skip the fetch.
                            objServerKeys.ServerSupports = false;
                            bResult = true;
                        }
                        else
                        {
                            strError = objResult.m_strMessage;
                        }
                    }
                    if (bResult)
                    {
                        // Removing, then adding, replaces any older entry for the same URL, so
                        // concurrent loaders leave the last finisher's keys in the dictionary.
                        lock (m_objLock)
                        {
                            if (objCommunicationKeys.UrlToServerKeys.ContainsKey(strServerUrl))
                            {
                                objCommunicationKeys.UrlToServerKeys.Remove(strServerUrl);
                            }
                            objCommunicationKeys.UrlToServerKeys.Add(strServerUrl, objServerKeys);
                        }
                    }
                }

            }
            catch (Exception exp)
            {
                KSecure.KEventLogger.LogEventStatic("Exception while loading server Public Key from Net for: " + strServerUrl + ", Exception: " + exp.Message, KSecure.KEventLogger.ERROR);
                if (eventLogger != null)
                    eventLogger.fnLog("Exception while loading server Public Key from Net: " + exp.Message, KSecure.KEventLogger.ERROR);
                // On an exception, bResult keeps its value from before the throw. Nothing is
                // cached unless the throw came after the dictionary update.
                strError = exp.Message;
            }
            return bResult;
        }

        internal string fnGetSecureParameters(KCommunicationKeys objCommunicationKeys, String strGWPWebServiceURL, String strXMLParameters, out String strError)
        {
            String strResult = "";
            strError = "";
            try
            {
                // The indexer throws KeyNotFoundException when no entry exists, which ends in the
                // catch. Keys must already be cached, for example by fnShouldCommunicateSecurely.
                String strServerPublicKey = objCommunicationKeys.UrlToServerKeys[strGWPWebServiceURL].PublicKey;

                XmlDocument xmlResult = new XmlDocument();
                XmlNode xnSGWP = xmlResult.CreateElement("sgwp");
                XmlNode xnSPARAMS = xmlResult.CreateElement("sparameters");

                // Assigning InnerXml parses the parameters, so malformed XML throws here and comes
                // back as error XML. The resulting document is sgwp containing sparameters,
                // client_pk and client_name.
                xnSPARAMS.InnerXml = strXMLParameters;
                XmlNode xnClientPK = xmlResult.CreateElement("client_pk");
                xnClientPK.InnerText = KCommunicationUtility.fnConvertToBase64ForUTF8(objCommunicationKeys.ClientCommKeys.PublicKey);
                XmlNode xnClientName = xmlResult.CreateElement("client_name");
                xnClientName.InnerText = objCommunicationKeys.ClientCommKeys.ClientName;
                xnSGWP.AppendChild(xnSPARAMS);
                xnSGWP.AppendChild(xnClientPK);
                xnSGWP.AppendChild(xnClientName);
                xmlResult.AppendChild(xnSGWP);

                GALVOLIN.GALVOLINFile objGALVOLINFile = new GALVOLIN.GALVOLINFile() 
                { 
                    ForCommunication = true, 
                    InputData = System.Text.Encoding.UTF8.GetBytes(xmlResult.OuterXml)
                };

                // The server's public key is the only recipient added, with the service URL
                // standing as its identity.
                GALVOLIN.GalaxkeyUser objUser = new GALVOLIN.GalaxkeyUser() 
                { 
                    AsymmKey = strServerPublicKey,  EmailId = strGWPWebServiceURL,   Owner = true
                };
                objGALVOLINFile.fnAddUser(objUser);
                
                GALVOLIN.SecuredDocument objSecureDocument = new GALVOLIN.SecuredDocument() 
                    { 
                        Name=KCommunicationConstants.SECURE_DOCUMENT_NAME,  
                        Type= GALVOLIN.GXKFILETYPE.GXKFILE_SPECIAL_COMMUNICATION
                    };
                objGALVOLINFile.fnAddDocument(objSecureDocument);
                // On success the output is Base64 inside an sgwp element. On failure strResult
                // stays empty and strError carries the error XML.
                if (objGALVOLINFile.fnSecureBuffer() == 0)
                {
                    strResult = "<sgwp>" + Convert.ToBase64String(objGALVOLINFile.OutputData) + "</sgwp>";
                    if (eventLogger != null)
                        eventLogger.fnLog("Sending secured params to: " + strGWPWebServiceURL, KSecure.KEventLogger.INFORMATION);
                }
                else
                {
                    strError = fnGetSecureCommunicationErrorXML(objGALVOLINFile.Error);
                    if (eventLogger != null)
                        eventLogger.fnLog("Unable to form secure parameters for communication: " + objGALVOLINFile.Error, KSecure.KEventLogger.ERROR);
                }
            }
            catch (Exception exp)
            {
                strError = fnGetSecureCommunicationErrorXML(exp.Message);
                if (eventLogger != null)
                    eventLogger.fnLog("Exception in fnGetSecureParameters: " + exp.Message, KSecure.KEventLogger.ERROR, false, exp);
            }

            return strResult;
        }


        internal String fnDecryptSecuredResponse(KCommunicationKeys objCommunicationKeys, String strSecuredResult)
        {
            String strResult;
            GALVOLIN.GALVOLINFile objGALVOLINFile = new GALVOLIN.GALVOLINFile();
            objGALVOLINFile.ForCommunication = true;
            try
            {
                XmlDocument xmlResult = new XmlDocument();
                xmlResult.LoadXml(strSecuredResult);
                // The path matches only an sgwp root element. Any other well-formed reply, such as
                // an ordinary gwp reply, is returned as is.
                XmlNode xnSGWP = xmlResult.SelectSingleNode("sgwp");
                if (xnSGWP != null)
                {
                    objGALVOLINFile.InputData = Convert.FromBase64String(xnSGWP.InnerText);
                    // The reply is opened with the client's name and decrypted private key; 0 is
                    // the only success code accepted.
                    if (objGALVOLINFile.fnRestoreFromBuffer(objCommunicationKeys.ClientCommKeys.ClientName, objCommunicationKeys.ClientCommKeys.PrivateKey) == 0)
                    {
                        strResult = Encoding.UTF8.GetString(objGALVOLINFile.OutputData);
                    }
                    else
                    {
                        if (eventLogger != null)
                            eventLogger.fnLog("Error during restoring secure response from server: " + objGALVOLINFile.Error, KSecure.KEventLogger.ERROR);
                        strResult = fnGetSecureCommunicationErrorXML(objGALVOLINFile.Error);
                    }
                }
                else
                {
                    if (String.IsNullOrEmpty(strSecuredResult))
                    {
                        if (eventLogger != null)
                            eventLogger.fnLog("Response node is null", KSecure.KEventLogger.ERROR);
                        strResult = fnGetSecureCommunicationErrorXML();
                    }
                    else
                    {
                        strResult = strSecuredResult;
                    }
                }
            }
            catch (Exception exp)
            {
                // This also covers text that is not XML and invalid Base64, so callers always get
                // a parseable gwp document on failure.
                strResult = fnGetSecureCommunicationErrorXML(exp.Message);
                if (eventLogger != null)
                    eventLogger.fnLog("Exception in fnDecryptSecuredResponse: " + exp.Message, KSecure.KEventLogger.ERROR, false, exp);
            }
            return strResult;
        }

        private String fnGetProcessedStringForCommunication(String strData, String strKey)
        {
            String strResult = "";
            try
            {
                // The encryption key is the SHA512 hash, through KSecure.SimpleHash, of the Base64
                // form of strKey. Any exception yields an empty string.
                String strBase64 = KCommunicationUtility.fnConvertToBase64ForUTF8(strKey);
                strBase64 = KSecure.SimpleHash.ComputeHash(strBase64, "SHA512", false);
                strResult = KSecure.SymmIOS.Encrypt(strData, strBase64);
            }
            catch (Exception)
            {
                
            }
            return  strResult;
        }

        /// <summary>
        /// Builds a failed gwp reply that the KCommEventArgs parsers read as result false. The
        /// message is XML-escaped; for example, "a&lt;b" becomes "a&amp;lt;b".
        /// </summary>
        private String fnGetSecureCommunicationErrorXML(String strError="")
        {
            String strResult = "";
            try
            {
                if (String.IsNullOrEmpty(strError))
                {
                    strResult = @"<gwp><result>false</result><message>" + KCommunicationConstants.UNABLE_TO_COMMUNICATE_SECURELY + @"</message><data></data></gwp>";
                }
                else
                {
                    strResult = @"<gwp><result>false</result><message>" + System.Security.SecurityElement.Escape(strError) + @"</message><data></data></gwp>";
                }
            }
            catch (Exception)
            {
            }
            return strResult;
        }
    }
}
