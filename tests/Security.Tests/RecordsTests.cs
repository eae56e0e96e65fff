/*
 * Exercises the record and utility types directly, with no network: string and XML round trips of
 * server keys and certificate data, the Base64 and random-letter helpers, the certificate policy's
 * accept and reject decisions, and size-based log rotation. Each test builds its own objects, and
 * only the logger test touches disk, in a fresh temp folder that it deletes at the end.
 */
using System;
using System.IO;
using System.Net.Security;
using System.Security.Cryptography;
using CommunicationLayer_GWPAuth;
using KSecure;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// Key and certificate records, the utility functions and the logger that the calls rest on.
    /// </summary>
    public class RecordsTests
    {
        [Fact]
        public void ServerKey_StringRoundTripAndVersionRule()
        {
            string strPublicKey;
            // A 1024-bit key pair is made only to get a valid public-key XML string, since
            // ToXmlString(false) leaves out the private parameters.
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(1024))
            {
                strPublicKey = rsa.ToXmlString(false);
            }
            KServerKey objKey = new KServerKey() { PublicKey = strPublicKey, ServerVersion = new Version("5.6.17.0") };

            KServerKey objCopy = new KServerKey();
            Assert.True(objCopy.fnSetString(objKey.fnGetString()));
            Assert.Equal(strPublicKey, objCopy.PublicKey);
            Assert.Equal(new Version("5.6.17.0"), objCopy.ServerVersion);
            Assert.True(objCopy.ServerSupports);

            objCopy.ServerVersion = new Version("5.6.16.99");
            Assert.False(objCopy.ServerSupports);
            // fnSetString reports bad input by returning false, while assigning text that is not a
            // key to PublicKey throws FormatException.
            Assert.False(new KServerKey().fnSetString("<NoServerKey/>"));
            Assert.Throws<FormatException>(() => new KServerKey().PublicKey = "not a key");
        }

        [Fact]
        public void CertData_XmlRoundTripKeepsEarlierValuesForEmptyChildren()
        {
            CertData objCert = new CertData() { strSerialNumberString = "01AB", strIssuedBy = "CN=Issuer <Test> & Co", strName = "host", strDateTime = "14/12/2026" };
            CertData objCopy = new CertData();
            Assert.True(objCopy.setXML(objCert.GetXML()));
            // Serialising the copy again must give identical XML, so the issuer's '<', '>' and '&'
            // survive escaping and unescaping.
            Assert.Equal(objCert.GetXML(), objCopy.GetXML());

            // An empty sn element leaves the earlier serial number in place, while a non-empty cn
            // replaces the name.
            Assert.True(objCopy.setXML("<cert><sn></sn><cn>other</cn></cert>"));
            Assert.Equal("01AB", objCopy.strSerialNumberString);
            Assert.Equal("other", objCopy.strName);
            // Input that is not XML still returns true, so the return value does not report a
            // parse failure.
            Assert.True(objCopy.setXML("not xml"));
        }

        [Fact]
        public void CommunicationUtility_Base64AndRandomLetters()
        {
            // Non-ASCII letters and XML-special characters survive the UTF-8 Base64 round trip.
            Assert.Equal("grüße <&>", KCommunicationUtility.fnConvertFromBase64ForUTF8(KCommunicationUtility.fnConvertToBase64ForUTF8("grüße <&>")));
            // Invalid Base64 and null input both come back as an empty string rather than an
            // exception.
            Assert.Equal("", KCommunicationUtility.fnConvertFromBase64ForUTF8("not base64!"));
            Assert.Equal("", KCommunicationUtility.fnConvertToBase64ForUTF8(null));

            string strRandom = KCommunicationUtility.fnRandomString(64, false);
            Assert.Equal(64, strRandom.Length);
            // Only the ten capitals A, C, F, H, K, N, P, S, U and X may appear, and passing true
            // switches to the same ten in lower case.
            Assert.All(strRandom, ch => Assert.Contains(ch, "ACFHKNPSUX"));
            Assert.Equal(strRandom.Length, KCommunicationUtility.fnRandomString(64, true).Length);
            Assert.All(KCommunicationUtility.fnRandomString(64, true), ch => Assert.Contains(ch, "acfhknpsux"));
            Assert.Equal("", KCommunicationUtility.fnRandomString(0, false));
        }

        [Fact]
        public void Policy_RejectsAnyReportedProblem()
        {
            MyPolicy objPolicy = new MyPolicy();
            // Status 0 is accepted and the nonzero code is rejected; the null arguments show that
            // these calls do not need the request or certificate.
            Assert.True(objPolicy.CheckValidationResult(null, null, null, 0));
            Assert.False(objPolicy.CheckValidationResult(null, null, null, -2146762495));
            Assert.True(objPolicy.ValidateServerCertificate(null, null, null, SslPolicyErrors.None));
            // SslPolicyErrors.None passes, while a name mismatch on its own fails.
            Assert.False(objPolicy.ValidateServerCertificate(null, null, null, SslPolicyErrors.RemoteCertificateNameMismatch));
        }

        [Fact]
        public void EventLogger_RotatesIntoNumberedBackups()
        {
            string strDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(strDir);
            string strLog = Path.Combine(strDir, "test.log");
            // A 1 KB limit with two backups means each 1100-character message fills the file
            // beyond its limit, so each later call rotates.
            KEventLogger objLogger = new KEventLogger(strLog) { FileSizeInKb = 1, NoOfBackups = 2 };
            string strLong = new string('x', 1100);

            objLogger.fnLog("first " + strLong, KEventLogger.INFORMATION);
            objLogger.fnLog("second " + strLong, KEventLogger.INFORMATION);
            objLogger.fnLog("third " + strLong, KEventLogger.WARNING);
            objLogger.fnLog("fourth", KEventLogger.ERROR);

            // After four calls Backup1 holds the second message and Backup2 the third, and with
            // only two slots no Backup3 is created.
            Assert.Contains("second", File.ReadAllText(strLog + "Backup1.txt"));
            // Log lines carry the level word and two spaces before the message.
            Assert.Contains("Warning  third", File.ReadAllText(strLog + "Backup2.txt"));
            Assert.False(File.Exists(strLog + "Backup3.txt"));
            Assert.Contains("Error  fourth", File.ReadAllText(strLog));
            Directory.Delete(strDir, true);
        }
    }
}
