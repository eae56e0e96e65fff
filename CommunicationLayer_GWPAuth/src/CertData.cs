/*
 * Holds four text fields that describe a server certificate (serial number, issuer, name and date)
 * and converts them to and from a small XML fragment. GetXML writes a cert element with sn,
 * issuer, cn and dt children. setXML reads those same element names back, so the output of one can
 * be fed to the other to copy the values.
 */
using System.Xml;
using System.Security;
using System.Security.Cryptography.X509Certificates;

namespace CommunicationLayer_GWPAuth
{
    public class CertData
    {
        #region Private variables
        private X509Certificate cert;
        public string strSerialNumberString;
        public string strIssuedBy;
        public string strName;
        public string strDateTime;
        #endregion

        #region Public functions

        public string GetXML()
        {
            string strXML = "<cert>";
            try
            {
                // Each value is wrapped in CDATA, so characters such as < or & pass through
                // without escaping. A null field is written as an empty section.
                strXML += "<sn><![CDATA[" + strSerialNumberString + "]]></sn>";
                strXML += "<issuer><![CDATA[" + strIssuedBy + "]]></issuer>";
                strXML += "<cn><![CDATA[" + strName + "]]></cn>";
                strXML += "<dt><![CDATA[" + strDateTime + "]]></dt>";
                strXML += "</cert>";
            }
            catch
            {
            } 

            return strXML;
        }

        public bool setXML(string strXML)
        {
            bool bRet = true;

            try
            {
                XmlDocument xmldoc = new XmlDocument();
                // A null resolver stops the parser from fetching any external DTD or entity that
                // the input refers to.
                xmldoc.XmlResolver = null;
                xmldoc.LoadXml(strXML);

                if (xmldoc.DocumentElement.ChildNodes != null)
                {
                    for (int i = 0; i < xmldoc.DocumentElement.ChildNodes.Count; i++)
                    {
                        XmlNode node = xmldoc.DocumentElement.ChildNodes[i];

                        // Empty or missing children are skipped and other element names are
                        // ignored, so those fields keep their previous values. The root element's
                        // name is not checked. A parse error is swallowed and the method still
                        // returns true.
                        if (!string.IsNullOrEmpty(node.InnerText))
                        {
                            switch (node.Name)
                            {
                                case "sn":
                                    strSerialNumberString = node.InnerText;
                                    break;
                                case "issuer":
                                    strIssuedBy = node.InnerText;
                                    break;
                                case "cn":
                                    strName = node.InnerText;
                                    break;
                                case "dt":
                                    strDateTime = node.InnerText;
                                    break;
                            }
                        }
                    }
                }
            }
            catch
            {
                
            }

            return bRet;
        }
        #endregion

    }
}
