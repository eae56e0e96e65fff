/*
 * Front end for calling three SOAP services (secure, GWP and GMS), each of which exposes one
 * fnExecuteCommand(object, command, XML parameters) operation. Every call follows the same steps.
 * It builds a client for the configured URL, chooses a proxy, optionally forces TLS 1.2/1.3
 * process-wide, applies the timeout, invokes the service and parses the reply string into a
 * KCommEventArgs. The caller then reads that object's result flag, message and data. The
 * asynchronous variants store their arguments in fields, run the call on a BackgroundWorker and
 * hand one shared KCommEventArgs to the registered callback. The synchronous GWP path also sets up
 * encrypted exchanges through KCommunicationMethods and retries after a key refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Net;
using System.Web.Services;
using CommunicationLayer_GWPAuth.GWPSecureService;
using CommunicationLayer_GWPAuth.GWPService;
using CommunicationLayer_GWPAuth.GMSService;
using KSecure;

namespace CommunicationLayer_GWPAuth
{
    public class KCommunicationsLayer
    {
        #region Private variables
        /// <summary>
        /// Invoked when each asynchronous call completes. It must be set before one starts, because
        /// the completion handler calls it without a null check.
        /// </summary>
        private System.EventHandler m_CallbackFunction;
        private string m_strProxyBypassList;
        private string m_strLogPath;
        private KEventLogger eventLogger;
        private CertData errorCert;
        private List<CertData> lstAllowedCertificates;
        /// <summary>
        /// Reset at the start of each fnExecuteCommand_Sync_GWP call. It is set there when an
        /// exception message mentions SSL/TLS and wraps an inner exception.
        /// </summary>
        private bool m_bCertificateError;
        /// <summary>
        /// Reset at the start of each fnExecuteCommand_Sync_GWP call and set there when proxy setup
        /// fails or the call throws. The other call methods do not touch it.
        /// </summary>
        private bool bCommunicationError;
        /// <summary>
        /// Key material passed to every KCommunicationMethods call on the synchronous GWP path. It
        /// can only be assigned, through SecureCommunicationKeys.
        /// </summary>
        private KCommunicationKeys m_objCommunicationKeys;
        private KCommunicationMethods m_CommMethods;

        /// <summary>
        /// One worker serves both asynchronous methods, so only one asynchronous command can be in
        /// flight at a time.
        /// </summary>
        private BackgroundWorker m_objBackgroundWorker = new BackgroundWorker();
        /// <summary>
        /// This field and the next two carry the arguments of the pending asynchronous call from
        /// the public method to DoWork.
        /// </summary>
        private string m_strObjectName = "";
        private string m_strCommand = "";
        private string m_strXMLParameters = "";
        private string m_strSecureWebServiceURL = "https://secure.service.example/GWPSecureService.asmx";
        private string m_strGWPWebServiceURL = "https://gwp.service.example/GWPService.asmx";
        private string m_strGMSWebServiceURL = "https://gms.service.example/GMService.asmx";
        /// <summary>
        /// The endpoint chosen by the last asynchronous call, read by DoWork when it runs.
        /// </summary>
        private string m_strServiceURL = "";
        /// <summary>
        /// Client timeout in milliseconds, applied to every call; 30000 is 30 seconds.
        /// </summary>
        private int m_nTimeOut = 30000;
        /// <summary>
        /// Shared result object for asynchronous calls. DoWork resets and fills it, and the same
        /// instance goes to the callback each time. A caller that keeps it must copy the values
        /// before starting another call.
        /// </summary>
        private KCommEventArgs m_objEventArgs = new KCommEventArgs();
        /// <summary>
        /// When this is empty, the synchronous GWP call uses the system proxy. Otherwise this
        /// address is used through GALVOLINProxy, together with the proxy user name, password and
        /// bypass list.
        /// </summary>
        private string m_strProxyUrl = "";
        private string m_strProxyUsername = "";
        private string m_strProxyPassword = "";
        private string m_strProxyDomain = "";
        /// <summary>
        /// When true, each call sets ServicePointManager.SecurityProtocol to TLS 1.2 plus 1.3. That
        /// setting is process-wide and stays in force for all later connections, including after
        /// this flag is turned off.
        /// </summary>
        private bool m_bUseTLS12 = true;
        #endregion

        #region Public properties

        /// <summary>
        /// Each call copies this into a newly built client, so a change affects only later calls.
        /// </summary>
        public string GWPWebServiceURL
        {//getter and setter of Web Service URL
            get { return m_strGWPWebServiceURL; }
            set { m_strGWPWebServiceURL = value; }
        }

        public string GWPSecureWebServiceURL
        {//getter and setter of Web Service URL
            get { return m_strSecureWebServiceURL; }
            set { m_strSecureWebServiceURL = value; }
        }

        /// <summary>
        /// Raised after each asynchronous command that was not cancelled. The sender is this layer
        /// and the event args are a KCommEventArgs.
        /// </summary>
        public System.EventHandler CommunicationCompletionCallbackFunctionName
        {
            //Event Handler fn for calling asynchronous commands
            get { return m_CallbackFunction; }
            set { m_CallbackFunction = value; }
        }

        public int NTimeOut
        {//getter and setter web service timeout
            get { return m_nTimeOut; }
            set { m_nTimeOut = value; }
        }

        public string ProxyUrl
        {
            get { return m_strProxyUrl; }
            set { m_strProxyUrl = value; }
        }

        /// <summary>
        /// Used only together with ProxyPassword; both must be non-empty for explicit proxy
        /// credentials to be sent.
        /// </summary>
        public string ProxyUsername
        {
            get { return m_strProxyUsername; }
            set { m_strProxyUsername = value; }
        }

        public string ProxyPassword
        {
            get { return m_strProxyPassword; }
            set { m_strProxyPassword = value; }
        }

        public string ProxyDomain
        {
            get { return m_strProxyDomain; }
            set { m_strProxyDomain = value; }
        }

        /// <summary>
        /// Accepts commas, semicolons, spaces or pipes as separators. It is used only when ProxyUrl
        /// is set.
        /// </summary>
        public string ProxyBypassList
        {
            get { return m_strProxyBypassList; }
            set { m_strProxyBypassList = value; }
        }

        public bool UseTLS12
        {
            get { return m_bUseTLS12; }
            set { m_bUseTLS12 = value; }
        }

        public string LogPath
        {
            get { return m_strLogPath; }
            set { m_strLogPath = value; }
        }

        public KEventLogger EventLogger
        {
            get { return eventLogger; }
            set 
            { 
                eventLogger = value;
                // Forwarding keeps KCommunicationMethods logging to the same logger as this layer.
                if (m_CommMethods != null)
                {
                    m_CommMethods.EventLogger = value;
                }
            }
        }

        public CertData ErrorCertificate
        {
            get { return errorCert; }
            set { errorCert = value; }
        }

        public List<CertData> AllowedCertificates
        {
            get { return lstAllowedCertificates; }
            set { lstAllowedCertificates = value; }
        }

        public bool CertificateError
        {
            get { return m_bCertificateError; }
            set { m_bCertificateError = value; }
        }

        public bool CommunicationError
        {
            get { return bCommunicationError; }
            set { bCommunicationError = value; }
        }

        /// <summary>
        /// Write-only; the keys are consulted by the secure-communication steps of
        /// fnExecuteCommand_Sync_GWP.
        /// </summary>
        public KCommunicationKeys SecureCommunicationKeys
        {
            set { m_objCommunicationKeys = value; }
        }
        #endregion

        #region Constructor
        public KCommunicationsLayer()
        {
            //Add the required event handlers to the background worker for calling the web service
            m_objBackgroundWorker.WorkerReportsProgress = true;
            // Cancellation support must be on, or the CancelAsync call in fnCancelCurrentCommand
            // would throw InvalidOperationException.
            m_objBackgroundWorker.WorkerSupportsCancellation = true;
            m_objBackgroundWorker.DoWork += new DoWorkEventHandler(m_objBackgroundWorker_DoWork);
            m_objBackgroundWorker.ProgressChanged += new ProgressChangedEventHandler(m_objBackgroundWorker_ProgressChanged);
            m_objBackgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(m_objBackgroundWorker_RunWorkerCompleted);

            //Initialize the communication methods
            m_CommMethods = new KCommunicationMethods();
        }

        #endregion

        #region Background worker events

        /// <summary>
        /// Runs on a thread-pool thread. It always uses the GWPSecureService client type, whichever
        /// asynchronous method started it, and only m_strServiceURL picks the endpoint.
        /// </summary>
        void m_objBackgroundWorker_DoWork(object sender, DoWorkEventArgs e){
            
            //Execute the Web Service Call
            GWPSecureService.GWPSecureService objService = new GWPSecureService.GWPSecureService();
            objService.Url = m_strServiceURL;

            // Applies the system proxy settings. The status code is not checked, so the call goes
            // ahead either way.
            fnSetCredentialsAndProxy(objService);

            // The shared result is reset before the call, so no value from the previous command
            // survives.
            m_objEventArgs.m_bResult = true;
            m_objEventArgs.m_strMessage = "";
            m_objEventArgs.m_strResultData = "";

            try
            {
                if (m_bUseTLS12)
                {
                    //Enable TLS 
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 |
                               SecurityProtocolType.Tls13;
                }

                //Now set the timeout
                objService.Timeout = m_nTimeOut;

                string strResult = objService.fnExecuteCommand(m_strObjectName, m_strCommand, m_strXMLParameters);

                // The reply string is handed to fnParseResult, which fills the shared result
                // object.
                m_objEventArgs.fnParseResult(strResult);
            }
            catch (Exception ex)
            {
                // Failures, including timeouts and transport errors, are reported through the
                // result object rather than thrown, so the completion callback still runs.
                m_objEventArgs.m_strMessage = ex.Message;
                m_objEventArgs.m_strResultData = "";
                m_objEventArgs.m_bResult = false;
            }

            // The worker clears CancellationPending before RunWorkerCompleted runs, so a
            // cancellation is handed on as e.Cancelled.
            e.Cancel = m_objBackgroundWorker.CancellationPending;
        }

        void m_objBackgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
        }

        /// <summary>
        /// Cancellation suppresses the callback only. DoWork reads CancellationPending only after
        /// the call, so the request still runs to completion.
        /// </summary>
        void m_objBackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {   
            //Call the user function
            if (!e.Cancelled)
            {
                // BackgroundWorker runs this on the thread that started it when that thread has a
                // synchronization context, such as a UI thread.
                m_CallbackFunction(this, m_objEventArgs);
            }
        }

        #endregion

        #region Public methods
        /// <summary>
        /// Stores the arguments, targets the secure service URL and returns at once; the outcome
        /// arrives through the callback. RunWorkerAsync throws InvalidOperationException if an
        /// earlier command is still running, and the catch passes that exception on unchanged.
        /// </summary>
        public void fnExecuteCommand_Async_Secure(string strObjectName, string strCommand, string strXMLParameters)
        {
            try
            {
                //Set the web service URL first
                m_strObjectName = strObjectName;
                m_strCommand = strCommand;
                m_strXMLParameters = strXMLParameters;
                m_strServiceURL = m_strSecureWebServiceURL;

                //Start the background worker
                m_objBackgroundWorker.RunWorkerAsync();
            }
            catch
            { 
                throw;
            }
        }

        public void fnExecuteCommand_Async_GWP(string strObjectName, string strCommand, string strXMLParameters)
        {
            try
            {
                // Here TLS is configured on the caller's thread, and DoWork configures it again on
                // the worker thread.
                if (m_bUseTLS12)
                {
                    //Enable TLS 
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 |
                               SecurityProtocolType.Tls13;
                }

                //Set the web service URL first
                m_strObjectName = strObjectName;
                m_strCommand = strCommand;
                m_strXMLParameters = strXMLParameters;
                m_strServiceURL = m_strGWPWebServiceURL;

                //Start the background worker
                m_objBackgroundWorker.RunWorkerAsync();
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Synchronous call to the secure service through the system proxy. Errors from the call
        /// itself are returned in the result rather than thrown. Each call returns a new
        /// KCommEventArgs, unlike the shared instance used by the asynchronous path.
        /// </summary>
        public KCommEventArgs fnExecuteCommand_Sync_Secure(string strObjectName, string strCommand, string strXMLParameters)
        {
            KCommEventArgs objEventArgs = new KCommEventArgs();
            //Execute the Web Service Call
            GWPSecureService.GWPSecureService objService = new GWPSecureService.GWPSecureService();
            objService.Url = m_strSecureWebServiceURL;

            fnSetCredentialsAndProxy(objService);

            objEventArgs.m_bResult = true;
            objEventArgs.m_strMessage = "";
            objEventArgs.m_strResultData = "";

            try
            {
                if (m_bUseTLS12)
                {
                    //Enable TLS 
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 |
                               SecurityProtocolType.Tls13;
                }

                //Now set the timeout
                objService.Timeout = m_nTimeOut;

                string strResult = objService.fnExecuteCommand(strObjectName, strCommand, strXMLParameters);

                objEventArgs.fnParseResult(strResult);
            }
            catch (Exception ex)
            {
                objEventArgs.m_strMessage = ex.Message;
                objEventArgs.m_strResultData = "";
                objEventArgs.m_bResult = false;
            }

            return objEventArgs;
        }

        /// <summary>
        /// Synchronous GWP call with a choice of proxy, optional encryption and key-refresh
        /// retries. When parseSecured is true the reply goes to fnParseResultForClients. Otherwise
        /// nParseType 1 selects fnParseResultIOS and any other value selects fnParseResult. The
        /// method also sets the CommunicationError and CertificateError flags, and on SSL/TLS
        /// failures it sets ErrorCertificate.
        /// </summary>
        public KCommEventArgs fnExecuteCommand_Sync_GWP(string strObjectName, string strCommand, string strXMLParameters, bool parseSecured = false, int nParseType = 0)
        {
            bCommunicationError = false;
            KCommEventArgs objEventArgs = new KCommEventArgs();
            MyPolicy objPolicy = new MyPolicy();

            if (eventLogger != null)
            {
                eventLogger.fnLog("**** start of communication ***** , object : " + strObjectName + " command: " + strCommand, KEventLogger.INFORMATION, false, null);
            }

            //Execute the Web Service Call
            GWPService.GWPService objService = new GWPService.GWPService();
            // A fresh client is built on every call, so URL, proxy and timeout changes take effect
            // on the next call.
            objService.Url = m_strGWPWebServiceURL; //URL of the Web Service

            string strProxySettingsError = "";

            // An empty ProxyUrl means the system proxy configuration. A configured address is
            // applied through GALVOLINProxy.
            if (string.IsNullOrEmpty(m_strProxyUrl))
            {
                if (eventLogger != null)
                {
                    eventLogger.fnLog("Setting default proxy for the web call.", KEventLogger.INFORMATION, false, null);
                }

                if (fnSetCredentialsAndProxyGWP(objService) != 0)
                {
                    // A setup failure is only recorded at this point. Further down, the service
                    // call is skipped and this text becomes the result message.
                    strProxySettingsError = "Failed to set credentials and proxy for web service client";
                    if (eventLogger != null)
                    {
                        eventLogger.fnLog("Failed to set credentials and proxy for web service client.", KEventLogger.ERROR, false, null);
                    }
                }
            }
            else
            {
                if (eventLogger != null)
                {
                    eventLogger.fnLog("Setting proxy for the web call, proxy url : " + m_strProxyUrl, KEventLogger.INFORMATION, false, null);
                }
                
                if (fnSetGivenProxy(objService, eventLogger) != 0)
                {
                    strProxySettingsError = "Failed to set given proxy and credentials for web service client";
                    if (eventLogger != null)
                    {
                        eventLogger.fnLog("Failed to set credentials and proxy for web service client.", KEventLogger.ERROR, false, null);
                    }
                }
            }



            objEventArgs.m_bResult = true;
            objEventArgs.m_strMessage = "";
            objEventArgs.m_strResultData = "";

            // Reset on every call, so a certificate error from an earlier call is not reported
            // again.
            m_bCertificateError = false;

            try
            {
                //Now set the timeout
                objService.Timeout = m_nTimeOut;

                if (string.IsNullOrEmpty(strProxySettingsError))
                {

                    if (m_bUseTLS12)
                    {
                        //Enable TLS 
                        if (eventLogger != null)
                        {
                            eventLogger.fnLog("TLS 1.2 ability enabled.", KEventLogger.INFORMATION, false, null);
                        }

                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 |
                                   SecurityProtocolType.Tls13;
                    }
                    else
                    {
                        if (eventLogger != null)
                        {
                            eventLogger.fnLog("TLS 1.2 ability NOT enabled", KEventLogger.INFORMATION, false, null);
                        }
                    }

                    if (eventLogger != null)
                    {
                        eventLogger.fnLog("Calling web service with URL : " + objService.Url, KEventLogger.INFORMATION, false, null);
                    }

                    // Normally runs once. It repeats only when a secured request is answered with
                    // REFRESH_KEYS and the keys then reload successfully. For example, if the
                    // first secured reply is REFRESH_KEYS, the keys are fetched again and the next
                    // pass resends the command with freshly secured parameters. If every pass gets
                    // REFRESH_KEYS, the last parsed failure is returned.
                    for (int nCommRetry = 0; nCommRetry < KCommunicationKeys.SecureCommunicationMaximumRetries; nCommRetry++)
                    {
                        //Call the server the appropriate method

                        string strResult = "";
                        bool bSecureRequest = false;

                        // These two commands always go out unencrypted, whatever the key state,
                        // and the comparison ignores case. A null strCommand throws here and is
                        // reported by the catch below.
                        if (strCommand.ToLower() == "get_server_public_key" || strCommand.ToLower() == "get_appliance_version")
                        {
                            //Try without encryption
                            strResult = objService.fnExecuteCommand(strObjectName, strCommand, strXMLParameters);
                        }
                        else
                        {
                            //Check whether required to communicate securely
                            string strError = "";
                            // Asks KCommunicationMethods whether this endpoint needs encryption. A
                            // non-empty error takes the place of the server reply and is parsed
                            // like one.
                            bSecureRequest = m_CommMethods.fnShouldCommunicateSecurely(m_objCommunicationKeys, m_strGWPWebServiceURL, out strError);

                            if (!string.IsNullOrEmpty(strError))
                            {
                                //No need to handle the REFRESH_KEYS
                                strResult = strError;
                            }
                            else
                            {
                                if (!bSecureRequest)
                                {//Normal Communication
                                    strResult = objService.fnExecuteCommand(strObjectName, strCommand, strXMLParameters);
                                }
                                else
                                {
                                    //Ok, so this has to be secured, Now Attempt to communicate securely with the Server
                                    string strSecureParams = m_CommMethods.fnGetSecureParameters(m_objCommunicationKeys, m_strGWPWebServiceURL, strXMLParameters, out strError);
                                    // The secured exchange goes ahead only when securing the
                                    // parameters reported no error and produced non-empty text;
                                    // otherwise the error string becomes the result.
                                    if (string.IsNullOrEmpty(strError) && !string.IsNullOrEmpty(strSecureParams))
                                    {
                                        // The object name and command are sent unchanged, and only
                                        // the parameter XML is replaced by its secured form. The
                                        // reply is decrypted before parsing.
                                        strResult = objService.fnExecuteCommand(strObjectName, strCommand, strSecureParams);

                                        //Decrypt the data
                                        strResult = m_CommMethods.fnDecryptSecuredResponse(m_objCommunicationKeys, strResult);
                                    }
                                    else
                                    { //Error occured during the handshake process
                                        strResult = strError;
                                    }                                
                                }
                            }
                        }
                        

                        if (parseSecured)
                        {
                            if (eventLogger != null)
                            {
                                eventLogger.fnLog("Got result from server,parsing for clients.", KEventLogger.INFORMATION, false, null);
                            }

                            objEventArgs.fnParseResultForClients(strResult);
                        }
                        else
                        {
                            if (nParseType == 1)
                            {
                                if (eventLogger != null)
                                {
                                    eventLogger.fnLog("Got result from server,parsing Parse type 1.", KEventLogger.INFORMATION, false, null);
                                }
                                objEventArgs.fnParseResultIOS(strResult);
                            }
                            else
                            {
                                if (eventLogger != null)
                                {
                                    eventLogger.fnLog("Got result from server,parsing Parse type " + nParseType.ToString(), KEventLogger.INFORMATION, false, null);
                                }
                                objEventArgs.fnParseResult(strResult);
                            }
                        }

                        //If the constants for key refresh exists, try to refresh the keys from the server
                        if (bSecureRequest && !objEventArgs.m_bResult && objEventArgs.m_strMessage.Equals(KCommunicationConstants.REFRESH_KEYS, StringComparison.OrdinalIgnoreCase))
                        {
                            strProxySettingsError = "";
                            string strError = "";
                            // A failed reload ends the loop with the reload error as the message.
                            // A successful reload lets the loop resend the command.
                            if (!m_CommMethods.fnLoadServerKeysFromNet(m_objCommunicationKeys, m_strGWPWebServiceURL, out strError))
                            {
                                objEventArgs.m_bResult = false;
                                objEventArgs.m_strMessage = strError;
                                break;
                            }
                        }
                        else
                        {
                            // Any other outcome, success or failure, is final.
                            break;
                        }
                    }
                }
                else
                {
                    // Proxy setup failed, so no request is sent and the setup error is returned as
                    // the message.
                    bCommunicationError = true;
                    objEventArgs.m_strMessage = strProxySettingsError;
                    objEventArgs.m_strResultData = "";
                    objEventArgs.m_bResult = false;
                    if (eventLogger != null)
                    {
                        eventLogger.fnLog("Failed to start communication, error : " + strProxySettingsError, KEventLogger.ERROR, false, null);
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception type is put before the message, separated by a line break, so a
                // caller can tell, for example, a WebException from a SoapException.
                objEventArgs.m_strMessage = ex.GetType().ToString() + "\r\n" + ex.Message;
                objEventArgs.m_strResultData = "";
                objEventArgs.m_bResult = false;

                // A message containing SSL/TLS that also has an inner exception is treated as a
                // certificate failure. CertificateError is raised and ErrorCertificate is taken
                // from the policy object.
                if (ex.Message.Contains("SSL/TLS") && ex.InnerException != null)
                {
                    ErrorCertificate = objPolicy.errCert;
                    m_bCertificateError = true;
                }
                if (eventLogger != null)
                {
                    eventLogger.fnLog("Exception in Web call, exception :" + ex.Message, KEventLogger.ERROR, false, null);
                }
                bCommunicationError = true;
            }
            finally
            {
                // The closing log entry is written whether the call succeeded, failed or threw.
                if (eventLogger != null)
                {
                    eventLogger.fnLog("---------Done with web call---------, Object :" + strObjectName + ", command: " + strCommand, KEventLogger.INFORMATION, false, null);
                }
            }
            
            return objEventArgs;
        }

        /// <summary>
        /// Has no effect when no asynchronous command is running.
        /// </summary>
        public void fnCancelCurrentCommand()
        {
            if (m_objBackgroundWorker.IsBusy)
            {
                m_objBackgroundWorker.CancelAsync();
            }
        }

        #endregion

        /// <summary>
        /// Routes the client through the system proxy settings. GetSystemWebProxy returns the
        /// destination itself when no proxy applies, so equal URIs mean a direct connection and the
        /// client's proxy is cleared. Otherwise that proxy is used with the current user's default
        /// network credentials. Returns 0, or -1 when anything throws, such as an empty or invalid
        /// client URL.
        /// </summary>
        public int fnSetCredentialsAndProxy(GWPSecureService.GWPSecureService objService)
        {
            int nRetVal = 0;

            try
            {
                IWebProxy proxy = WebRequest.GetSystemWebProxy();
                Uri uriService = new Uri(objService.Url);
                Uri uriProxy = proxy.GetProxy(uriService);

                if (uriService != uriProxy)
                {
                    proxy.Credentials = CredentialCache.DefaultNetworkCredentials;

                    objService.Proxy = proxy;

                    ServicePointManager.Expect100Continue = false;
                }
                else
                {
                    objService.Proxy = null;
                }

                // Expect100Continue is a process-wide setting. Turning it off makes POST requests
                // send their body without first waiting for a 100-Continue reply.
                ServicePointManager.Expect100Continue = false;
            }
            catch
            {
                nRetVal = -1;
            }

            return nRetVal;
        }

        /// <summary>
        /// Same logic as fnSetCredentialsAndProxy, for the GWP client type.
        /// fnExecuteCommand_Sync_GWP checks its return code and skips the call on -1.
        /// </summary>
        public int fnSetCredentialsAndProxyGWP(GWPService.GWPService objService)
        {
            int nRetVal = 0;

            try
            {
                IWebProxy proxy = WebRequest.GetSystemWebProxy();
                Uri uriService = new Uri(objService.Url);
                Uri uriProxy = proxy.GetProxy(uriService);

                if (uriService != uriProxy)
                {
                    proxy.Credentials = CredentialCache.DefaultNetworkCredentials;

                    objService.Proxy = proxy;

                    ServicePointManager.Expect100Continue = false;
                }
                else
                {
                    objService.Proxy = null;
                }

                ServicePointManager.Expect100Continue = false;
            }
            catch (Exception)
            {
                nRetVal = -1;
            }

            return nRetVal;
        }

        /// <summary>
        /// Installs a GALVOLINProxy built from the configured proxy address, credentials and bypass
        /// list. Building a Uri first validates the address, so an empty or malformed ProxyUrl
        /// throws and the method returns -1 before the client's proxy is changed.
        /// </summary>
        private int fnSetGivenProxy(GWPService.GWPService objService, KEventLogger eventLogger)
        {
            int nRetVal = 0;

            try
            {
                Uri uri = new Uri(m_strProxyUrl);
                GALVOLINProxy objProxy = new GALVOLINProxy();

                objProxy.m_strProxyURI = m_strProxyUrl;
                objProxy.m_objEventLogger = eventLogger;
                
                // Explicit credentials are used only when both user name and password are
                // non-empty. If either is missing, the proxy falls back to default credentials.
                if (!string.IsNullOrEmpty(m_strProxyUsername) && !string.IsNullOrEmpty(m_strProxyPassword))
                {
                    objProxy.m_strUsername = m_strProxyUsername;
                    objProxy.m_strPassword = m_strProxyPassword;
                }
                else
                {
                    // GALVOLINProxy discards assigned credentials. With an empty user name it
                    // returns the default network credentials itself.
                    objProxy.Credentials = CredentialCache.DefaultNetworkCredentials;
                }

                // Hosts in this list are reached directly instead of through the proxy; a null or
                // empty list bypasses none.
                objProxy.m_strBypasslist = m_strProxyBypassList;
                
                objService.Proxy = objProxy;

                ServicePointManager.Expect100Continue = false;
            }
            catch (Exception)
            {
                nRetVal = -1;
            }

            return nRetVal;
        }

        #region Public methods
        /// <summary>
        /// Synchronous GMS call through the system proxy. When parseSecured is true the reply goes
        /// to fnParseResultForClients; otherwise fnParseResultGMS parses it. Errors from the call
        /// are returned in the result rather than thrown.
        /// </summary>
        public KCommEventArgs fnExecuteCommand_Sync_GMS(string strObjectName, string strCommand, string strXMLParameters, bool parseSecured = false)
        {
            KCommEventArgs objEventArgs = new KCommEventArgs();

            //Execute the Web Service Call
            GMSService.GMService objService = new GMSService.GMService();
            objService.Url = m_strGMSWebServiceURL; //URL of the Web Service

            // The return code is not checked, so the call goes ahead even if proxy setup threw.
            fnSetCredentialsAndProxyGMS(objService);

            objEventArgs.m_bResult = true;
            objEventArgs.m_strMessage = "";
            objEventArgs.m_strResultData = "";

            try
            {
                if (m_bUseTLS12)
                {
                    //Enable TLS 
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 |
                               SecurityProtocolType.Tls13;
                }

                //Now set the timeout
                objService.Timeout = m_nTimeOut;

                string strResult = objService.fnExecuteCommand(strObjectName, strCommand, strXMLParameters);

                if (parseSecured)
                {
                    objEventArgs.fnParseResultForClients(strResult);
                }
                else
                {
                    objEventArgs.fnParseResultGMS(strResult);
                }
            }
            catch (Exception ex)
            {
                objEventArgs.m_strMessage = ex.Message;
                objEventArgs.m_strResultData = "";
                objEventArgs.m_bResult = false;
            }

            return objEventArgs;
        }

        /// <summary>
        /// Same logic as fnSetCredentialsAndProxy, for the GMS client type.
        /// </summary>
        private int fnSetCredentialsAndProxyGMS(GMSService.GMService objService)
        {
            int nRetVal = 0;

            try
            {
                IWebProxy proxy = WebRequest.GetSystemWebProxy();
                Uri uriService = new Uri(objService.Url);
                Uri uriProxy = proxy.GetProxy(uriService);

                if (uriService != uriProxy)
                {
                    proxy.Credentials = CredentialCache.DefaultNetworkCredentials;

                    objService.Proxy = proxy;

                    ServicePointManager.Expect100Continue = false;
                }
                else
                {
                    objService.Proxy = null;
                }

                ServicePointManager.Expect100Continue = false;
            }
            catch (Exception)
            {
                nRetVal = -1;
            }

            return nRetVal;
        }
        #endregion
    }
}
