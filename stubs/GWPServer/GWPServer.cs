// Stand-in for the GWP, secure and GMS SOAP servers, which cannot be had here. It listens on
// 127.0.0.1 only and answers the SOAP 1.1 fnExecuteCommand call of all three clients: the secure
// key exchange (GET_APPLIANCE_VERSION, GET_SERVER_PUBLIC_KEY, parameters in <sgwp>) for real, and
// any other command as an echo service that returns the parameters it received as its data.
// Usage: mono GWPServer.exe PORT [VERSION]
using System;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;
using GALVOLIN;
using KSecure;

namespace GWPServer
{
    public class GWPStandInServer
    {
        private const string SOAP_NAMESPACE = "http://schemas.xmlsoap.org/soap/envelope/";
        private readonly HttpListener m_objListener = new HttpListener();
        private readonly string m_strVersion;
        private string m_strPublicKey;
        private string m_strPrivateKey;

        /// <summary>
        /// strVersion is the appliance version it reports; 5.6.17.0 or higher asks for the secure
        /// exchange.
        /// </summary>
        public GWPStandInServer(int nPort, string strVersion = "5.6.17.0")
        {
            m_strVersion = strVersion;
            Url = "http://127.0.0.1:" + nPort + "/";
            m_objListener.Prefixes.Add(Url);
            fnRenewKeys();
        }

        public string Url { get; private set; }

        /// <summary>
        /// A new RSA key pair: requests secured for the old public key then get REFRESH_KEYS.
        /// </summary>
        public void fnRenewKeys()
        {
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048))
            {
                m_strPublicKey = rsa.ToXmlString(false);
                m_strPrivateKey = rsa.ToXmlString(true);
            }
        }

        public void fnStart()
        {
            m_objListener.Start();
            new Thread(() =>
            {
                while (m_objListener.IsListening)
                {
                    try
                    {
                        HttpListenerContext objContext = m_objListener.GetContext();
                        ThreadPool.QueueUserWorkItem(o => fnHandle(objContext));
                    }
                    catch (Exception)
                    {
                    }
                }
            }) { IsBackground = true }.Start();
        }

        public void fnStop()
        {
            m_objListener.Close();
        }

        private void fnHandle(HttpListenerContext objContext)
        {
            try
            {
                XmlDocument xmlRequest = new XmlDocument();
                xmlRequest.Load(objContext.Request.InputStream);
                XmlNode xnCall = xmlRequest.GetElementsByTagName("Body", SOAP_NAMESPACE)[0].FirstChild;
                string strNamespace = xnCall.NamespaceURI;
                Func<string, string> fnField = strName => xnCall[strName, strNamespace] == null ? "" : xnCall[strName, strNamespace].InnerText;
                string strRoot = new Uri(strNamespace).Host.StartsWith("gms") ? "gms" : "gwp";
                string strReply = fnExecute(strRoot, fnField("strObjectName"), fnField("strCommand"), fnField("strXMLParameters"), objContext.Request.Url.ToString());

                XmlDocument xmlResponse = new XmlDocument();
                xmlResponse.LoadXml("<soap:Envelope xmlns:soap=\"" + SOAP_NAMESPACE + "\"><soap:Body/></soap:Envelope>");
                XmlNode xnResponse = xmlResponse.DocumentElement.FirstChild.AppendChild(xmlResponse.CreateElement("fnExecuteCommandResponse", strNamespace));
                xnResponse.AppendChild(xmlResponse.CreateElement("fnExecuteCommandResult", strNamespace)).InnerText = strReply;
                byte[] abyResponse = Encoding.UTF8.GetBytes(xmlResponse.OuterXml);
                objContext.Response.ContentType = "text/xml; charset=utf-8";
                objContext.Response.ContentLength64 = abyResponse.Length;
                objContext.Response.OutputStream.Write(abyResponse, 0, abyResponse.Length);
            }
            catch (Exception exp)
            {
                Console.Error.WriteLine("Bad request: " + exp.Message);
                objContext.Response.StatusCode = 500;
            }
            objContext.Response.Close();
        }

        protected virtual string fnExecute(string strRoot, string strObjectName, string strCommand, string strXMLParameters, string strOwnUrl)
        {
            if (strObjectName == "CLIENT" && strCommand == "GET_APPLIANCE_VERSION")
            {
                return fnReply(strRoot, true, "", SymmIOS.Encrypt(m_strVersion, Constants.IOSEXCHANGE));
            }
            if (strObjectName == "CLIENT" && strCommand == "GET_SERVER_PUBLIC_KEY")
            {
                XmlDocument xmlParameters = new XmlDocument();
                xmlParameters.LoadXml(strXMLParameters);
                string strKey = SimpleHash.ComputeHash(xmlParameters.SelectSingleNode("/parameters/key").InnerText, "SHA512", false);
                string strClientKey, strClientName;
                if (!SymmIOS.Decrypt(xmlParameters.SelectSingleNode("/parameters/client_pk").InnerText, strKey, out strClientKey)
                    || !SymmIOS.Decrypt(xmlParameters.SelectSingleNode("/parameters/client_name").InnerText, strKey, out strClientName))
                {
                    return fnReply(strRoot, false, "Unable to read the client key", "");
                }
                return fnReply(strRoot, true, "", "<gwp><pk>" + fnSecure(m_strPublicKey, strClientName, strClientKey) + "</pk></gwp>");
            }
            if (strXMLParameters.StartsWith("<sgwp>"))
            {
                XmlDocument xmlSecured = new XmlDocument();
                xmlSecured.LoadXml(strXMLParameters);
                GALVOLINFile objFile = new GALVOLINFile() { ForCommunication = true, InputData = Convert.FromBase64String(xmlSecured.DocumentElement.InnerText) };
                if (objFile.fnRestoreFromBuffer(strOwnUrl, m_strPrivateKey) != 0)
                {
                    return fnReply(strRoot, false, "REFRESH_KEYS", "");
                }
                XmlDocument xmlInner = new XmlDocument();
                xmlInner.LoadXml(Encoding.UTF8.GetString(objFile.OutputData));
                string strReply = fnExecute(strRoot, strObjectName, strCommand, xmlInner.SelectSingleNode("/sgwp/sparameters").InnerXml, strOwnUrl);
                string strClientKey = Encoding.UTF8.GetString(Convert.FromBase64String(xmlInner.SelectSingleNode("/sgwp/client_pk").InnerText));
                return "<sgwp>" + fnSecure(strReply, xmlInner.SelectSingleNode("/sgwp/client_name").InnerText, strClientKey) + "</sgwp>";
            }
            return fnReply(strRoot, true, "", strXMLParameters);
        }

        /// <summary>
        /// strData as a GALVOLIN file for one user, in Base64.
        /// </summary>
        private static string fnSecure(string strData, string strUser, string strUserKey)
        {
            GALVOLINFile objFile = new GALVOLINFile() { ForCommunication = true, InputData = Encoding.UTF8.GetBytes(strData) };
            objFile.fnAddUser(new GalaxkeyUser() { AsymmKey = strUserKey, EmailId = strUser, Owner = true });
            objFile.fnAddDocument(new SecuredDocument() { Name = "SecuredParams", Type = GXKFILETYPE.GXKFILE_SPECIAL_COMMUNICATION });
            if (objFile.fnSecureBuffer() != 0)
            {
                throw new InvalidOperationException(objFile.Error);
            }
            return Convert.ToBase64String(objFile.OutputData);
        }

        /// <summary>
        /// &lt;root&gt;&lt;result/&gt;&lt;message/&gt;&lt;data/&gt;&lt;/root&gt;; data that is
        /// not XML goes in as text.
        /// </summary>
        private static string fnReply(string strRoot, bool bResult, string strMessage, string strData)
        {
            XmlDocument xmlReply = new XmlDocument();
            XmlNode xnRoot = xmlReply.AppendChild(xmlReply.CreateElement(strRoot));
            xnRoot.AppendChild(xmlReply.CreateElement("result")).InnerText = bResult ? "true" : "false";
            xnRoot.AppendChild(xmlReply.CreateElement("message")).InnerText = strMessage;
            XmlNode xnData = xnRoot.AppendChild(xmlReply.CreateElement("data"));
            try
            {
                xnData.InnerXml = strData;
            }
            catch (XmlException)
            {
                xnData.InnerText = strData;
            }
            return xmlReply.OuterXml;
        }

        public static void Main(string[] args)
        {
            GWPStandInServer objServer = new GWPStandInServer(int.Parse(args[0]), args.Length > 1 ? args[1] : "5.6.17.0");
            objServer.fnStart();
            Console.WriteLine("GWP stand-in server listening on " + objServer.Url);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
