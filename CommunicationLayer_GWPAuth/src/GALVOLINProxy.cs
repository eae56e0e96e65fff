/*
 * Supplies a fixed, explicitly configured proxy to a web service client through IWebProxy. The
 * caller fills the public fields (proxy address, optional user name and password, bypass list and
 * logger) and assigns the object as the client's Proxy. The framework then asks IsBypassed for
 * each host, GetProxy for the route and Credentials for authentication. All three read the fields
 * at the time of the call, and each logs its decision when a logger is set.
 */
using System;
using System.Collections.Generic;
using System.Net;
using KSecure;

namespace CommunicationLayer_GWPAuth
{
    public class GALVOLINProxy : IWebProxy
    {
        #region Public Credentials
        public ICredentials Credentials
        {
            // Credentials are built fresh on every read. A non-empty user name gives a
            // NetworkCredential with the stored password; otherwise the current user's default
            // network credentials are returned.
            get
            {
                if (!string.IsNullOrEmpty(m_strUsername))
                {
                    if (m_objEventLogger != null)
                    {
                        m_objEventLogger.fnLog("In get method for Credentials, Setting credentials provided by user.", KEventLogger.INFORMATION, false, null);
                    }

                    return new NetworkCredential(m_strUsername, m_strPassword);
                }

                if (m_objEventLogger != null)
                {
                    m_objEventLogger.fnLog("In get method for Credentials, Setting default network credentials.", KEventLogger.INFORMATION, false, null);
                }


                return CredentialCache.DefaultNetworkCredentials;
            }
            // Assignments are discarded, so credentials can only be changed through the user name
            // and password fields.
            set
            {
            }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// The destination is ignored, so every request that is not bypassed uses the same proxy.
        /// An empty or malformed address makes the Uri constructor throw.
        /// </summary>
        public Uri GetProxy(Uri destination)
        {
            if (m_objEventLogger != null)
            {
                m_objEventLogger.fnLog("In get method for Proxy, Returning ." + m_strProxyURI, KEventLogger.INFORMATION, false, null);
            }

            return new Uri(m_strProxyURI);
        }

        public bool IsBypassed(Uri host)
        {

            try
            {
                string strlist = m_strBypasslist;
                if (!string.IsNullOrEmpty(strlist))
                {
                    // Entries may be separated by commas, semicolons, spaces or pipes. Empty
                    // entries produced by repeated separators are dropped.
                    char[] splitter = new char[] { ',', ';', ' ', '|' };

                    string[] strArray = strlist.Split(splitter,StringSplitOptions.RemoveEmptyEntries);

                    string strHost = host.Host;

                    if (m_objEventLogger != null)
                    {
                        m_objEventLogger.fnLog("Checking in bypasslist for proxy, List: " + strlist + ", host: " + strHost, KEventLogger.INFORMATION, false, null);
                    }

                    foreach (string str in strArray)
                    {
                        if (str.Equals(strHost, StringComparison.InvariantCultureIgnoreCase))
                        {
                            if (m_objEventLogger != null)
                            {
                                m_objEventLogger.fnLog("REturning true to bypass proxy for this host, host: " + strHost, KEventLogger.INFORMATION, false, null);
                            }
                            return true;
                        }
                    }
                }
            }
            catch
            {
            }

            if (m_objEventLogger != null)
            {
                m_objEventLogger.fnLog("Returning false to bypass proxy for this host, host: " + host.Host, KEventLogger.INFORMATION, false, null);
            }

            // An empty list, no match, or an exception while checking all end here and send the
            // request through the proxy.
            return false;
        }

        #endregion

        #region Public Data
        public string m_strUsername = "";
        public string m_strPassword = "";
        public string m_strProxyURI = "";
        public string m_strBypasslist = "";
        public KEventLogger m_objEventLogger = null;
        #endregion
    }
}
