/*
 * Carries the outcome of a service call in three public fields, filled by one of four parsers that
 * each take the raw XML reply. Each parser first sets m_bResult to false, then reads result and
 * message from the root element (gwp, or gms in fnParseResultGMS). Any result text other than
 * "false" counts as success. The parsers differ in how they take the data payload: as raw inner
 * XML, as unwrapped CDATA text, as a response decrypted with SymmIOS, or through two decryptions
 * whose key comes from a token. A load or lookup failure ends in the catch, so fields not yet
 * assigned keep their earlier values.
 */
using System;
using System.Linq;
using System.Xml;

namespace CommunicationLayer_GWPAuth
{
    public class KCommEventArgs : EventArgs
    {

        /// <summary>
        /// parse results returned by service call.
        /// </summary>
        /// <param name="strResult"></param>
        public void fnParseResult(string strResult)
        {
            // The flag is reset first so that a reply that fails to load, or lacks a node, reports
            // failure. m_strMessage and m_strResultData then keep whatever they held before.
            m_bResult = false;
            try
            {
                XmlDocument xmlResult = new XmlDocument();
                xmlResult.LoadXml(strResult);

                string strResultFromServer = xmlResult.SelectSingleNode("/gwp/result").InnerText;
                string strMessageFromServer = xmlResult.SelectSingleNode("/gwp/message").InnerText;
                // InnerXml keeps child markup, so the payload can itself be an XML document.
                string strXMLData = xmlResult.SelectSingleNode("/gwp/data").InnerXml;
                // For a CDATA-wrapped payload, InnerXml would include the CDATA markers, so
                // InnerText is read instead to get the bare text.
                if(strXMLData.StartsWith( "<![CDATA[" ,StringComparison.OrdinalIgnoreCase))
                {
                    strXMLData = xmlResult.SelectSingleNode("/gwp/data").InnerText;
                }
                // The comparison ignores case. For example, "False" gives failure, while "0" or an
                // empty element gives success.
                if (strResultFromServer.ToLower() == "false")
                    m_bResult = false;
                else
                    m_bResult = true;
                m_strMessage = strMessageFromServer;
                m_strResultData = strXMLData;

            }
            catch
            {

            }
        }

        public void fnParseResultIOS(string strResult)
        {
            m_bResult = false;
            try
            {
                XmlDocument xmlResult = new XmlDocument();
                xmlResult.LoadXml(strResult);

                string strResultFromServer = xmlResult.SelectSingleNode("/gwp/result").InnerText;
                string strMessageFromServer = xmlResult.SelectSingleNode("/gwp/message").InnerText;
                string strXMLData = "";
                // The relative path is evaluated from the document node, so it matches the same
                // element as /gwp/data/gwp/response.
                if (xmlResult.SelectSingleNode("gwp/data/gwp/response") !=  null)
                {
                    strXMLData = xmlResult.SelectSingleNode("gwp/data/gwp/response").InnerXml;
                }
                if (strResultFromServer.ToLower() == "false")
                    m_bResult = false;
                else
                    m_bResult = true;
                m_strMessage = strMessageFromServer;
                string strResponse = "";
                if (!String.IsNullOrEmpty(strXMLData))
                {
                    // The payload is decrypted with the shared KSecure.Constants.IOSEXCHANGE key.
                    // A false return turns the result into failure even when the server reported
                    // true.
                    if (!KSecure.SymmIOS.Decrypt( strXMLData, KSecure.Constants.IOSEXCHANGE, out strResponse))
                    {
                        m_bResult = false;
                    }
                }
                
                // An empty payload leaves the result data empty and does not change m_bResult.
                m_strResultData = strResponse;

            }
            catch
            {
                m_bResult = false;
            }
        }

        /// <summary>
        /// Unlike the other parsers, this one returns its own outcome, and that outcome is stricter
        /// than the server's. It is true only when name, token and response are all present and
        /// both decryptions give non-empty text.
        /// </summary>
        public bool fnParseResultForClients(string strResult)
        {
            var bResult = false;
            m_bResult = false;
            try
            {
                XmlDocument xmlResult = new XmlDocument();
                xmlResult.LoadXml(strResult);

                string strResultFromServer = xmlResult.SelectSingleNode("/gwp/result").InnerText;
                string strMessageFromServer = xmlResult.SelectSingleNode("/gwp/message").InnerText;
                string strXMLData = xmlResult.SelectSingleNode("/gwp/data").InnerXml;
                if (strResultFromServer.ToLower() == "false")
                    m_bResult = false;
                else
                    m_bResult = true;
                m_strMessage = strMessageFromServer;

                // When the server reports failure, the payload is not examined, but m_strMessage
                // has already been set from the reply.
                if (m_bResult)
                {
                    XmlDocument xmlData = new XmlDocument();
                    xmlData.LoadXml(strXMLData);
                    XmlNode xmName = xmlData.SelectSingleNode("/gwp/name");
                    string strName  ="";
                    if(xmName != null)
                    {
                        strName = xmName.InnerText;
                    }

                    string strToken = "";
                    XmlNode xmlToken = xmlData.SelectSingleNode("/gwp/token");
                    if (xmlToken != null)
                    {
                        strToken = xmlToken.InnerText;
                    }

                    string strResponse = "";
                    XmlNode xmlResponse = xmlData.SelectSingleNode("/gwp/response");
                    if (xmlResponse != null)
                    {
                        strResponse = xmlResponse.InnerText;
                    }

                    string strDecryptKey = "";
                    if ((!string.IsNullOrEmpty(strName)) && (!string.IsNullOrEmpty(strResponse)) && (!string.IsNullOrEmpty(strToken)))
                    {
                        // The token is decrypted with the client name as key. Its plaintext then
                        // serves as the key for the response.
                        KSecure.SymmIOS.Decrypt(strToken, strName, out strDecryptKey);
                        if ((strDecryptKey != null) && (strDecryptKey.Length > 0))
                        {
                            string strDecryptedResponse = "";
                            KSecure.SymmIOS.Decrypt(strResponse, strDecryptKey, out strDecryptedResponse);
                            if((strDecryptedResponse != null) && (strDecryptedResponse.Length > 0))
                            {
                                // m_strResultData changes only on full success; otherwise it keeps
                                // its earlier value.
                                m_strResultData = strDecryptedResponse;
                                bResult = true;
                            }
                            else
                            {
                                bResult = false;   
                            }
                        }
                        else
                        {
                            bResult = false;
                        }
                    }
                    else
                    {
                        bResult = false;
                    }
                }
               

            }
            catch
            {
                bResult = false;
            }
            // This overwrites the server-derived flag, so a server "true" with unreadable data
            // still ends as false.
            m_bResult = bResult;
            return bResult;
        }

        /// <summary>
        /// Works like fnParseResult but under a gms root, and without the CDATA unwrap.
        /// </summary>
        public void fnParseResultGMS(string strResult)
        {
            m_bResult = false;
            try
            {
                XmlDocument xmlResult = new XmlDocument();
                xmlResult.LoadXml(strResult);

                string strResultFromServer = xmlResult.SelectSingleNode("/gms/result").InnerText;
                string strMessageFromServer = xmlResult.SelectSingleNode("/gms/message").InnerText;
                string strXMLData = xmlResult.SelectSingleNode("/gms/data").InnerXml;
                if (strResultFromServer.ToLower() == "false")
                    m_bResult = false;
                else
                    m_bResult = true;
                m_strMessage = strMessageFromServer;
                m_strResultData = strXMLData;

            }
            catch
            {

            }
        }

        /// <summary>
        /// Processing result received from service
        /// </summary>
        public string m_strResultData = "";

        /// <summary>
        /// Starts true, but every parser resets it to false before reading.
        /// </summary>
        public bool m_bResult = true;

        public string m_strMessage = "";
    }//class KCommEventArgs : EventArgs

}
