/*
 * Certificate acceptance rules for server connections, in two forms. One is CheckValidationResult
 * for the ICertificatePolicy interface; the other is ValidateServerCertificate, whose parameters
 * match a RemoteCertificateValidationCallback. Both accept a certificate only when no validation
 * problem is reported.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Security;
using System.Security;
using System.Security.Cryptography.X509Certificates;

namespace CommunicationLayer_GWPAuth
{
    public class MyPolicy : ICertificatePolicy
    {
        #region Private Variables
        private List<CertData> lstAllowedCerts;
        #endregion

        #region Public Variables
        public CertData errCert;
        #endregion

        #region Public properties
        public List<CertData> AllowedCerts
        {
            get { return lstAllowedCerts; }
            set { lstAllowedCerts = value; }
        }
        #endregion

        #region Constructors
        public MyPolicy()
        {

        }
        #endregion

        #region ICertificatePolicy Members
        /// <summary>
        /// Any SslPolicyErrors value other than None rejects the certificate, whether the name does
        /// not match, the chain fails or no certificate was sent.
        /// </summary>
        public bool ValidateServerCertificate(object sender,X509Certificate certificate, X509Chain chain,SslPolicyErrors sslPolicyErrors)
        {
            bool bAllow = true;
            try
            {
                //Check only for the validity of the Certificate
                if (sslPolicyErrors != SslPolicyErrors.None)
                {
                    bAllow = false;
                }
            }
            catch
            {                
            }

            return bAllow;
        }
        #endregion

        #region ICertificatePolicy Members


        public bool CheckValidationResult(ServicePoint srvPoint, X509Certificate certificate, WebRequest request, int certificateProblem)
        {
            // A certificateProblem of zero means the framework found no problem, so only then is
            // the certificate accepted.
            return certificateProblem == 0;
        }

        #endregion


    }
}
