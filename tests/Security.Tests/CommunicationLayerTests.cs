using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using CommunicationLayer_GWPAuth;
using GWPServer;
using KSecure;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The library's commands, through KCommunicationsLayer as a caller uses it, against the GWP
    /// stand-in server on a free loopback port.
    /// </summary>
    public class CommunicationLayerTests : IClassFixture<CommunicationLayerTests.ServerFixture>
    {
        /// <summary>
        /// One server for the class: making its RSA key pair takes seconds under Mono.
        /// </summary>
        public class ServerFixture : IDisposable
        {
            /// <summary>
            /// A field initializer, so the 2048-bit key pair is made when xUnit builds the fixture,
            /// before the first test of the class runs.
            /// </summary>
            public readonly GWPStandInServer m_objServer = new GWPStandInServer(Loopback.FreePort());

            public ServerFixture()
            {
                // HttpListener.Start binds the port before this returns, so tests can call the
                // server at once; requests are then taken on a background thread.
                m_objServer.fnStart();
            }

            public void Dispose()
            {
                // Closing the listener ends the accept loop; xUnit calls this after the last test
                // of the class.
                m_objServer.fnStop();
            }
        }

        private readonly GWPStandInServer m_objServer;

        public CommunicationLayerTests(ServerFixture objFixture)
        {
            // xUnit passes the same fixture to every test instance of this class.
            m_objServer = objFixture.m_objServer;
        }

        private string GWPUrl
        {
            // Keys are filed under this whole string, path included, as the asserts on
            // UrlToServerKeys show.
            get { return m_objServer.Url + "GWPService.asmx"; }
        }

        private static KCommunicationKeys NewKeys()
        {
            // A new key set per test, so keys cached by one test are not seen by another.
            return new KCommunicationKeys("client@security.tests", "https://gwp.service.example/gwpservice.asmx");
        }

        /// <summary>
        /// A server that tells its version but refuses to hand out its public key.
        /// </summary>
        private class KeylessServer : GWPStandInServer
        {
            public KeylessServer(int nPort) : base(nPort)
            {
            }

            protected override string fnExecute(string strRoot, string strObjectName, string strCommand, string strXMLParameters, string strOwnUrl)
            {
                if (strCommand == "GET_SERVER_PUBLIC_KEY")
                {
                    // A ready-made failed gwp reply; its message text is what the test expects
                    // back in m_strMessage.
                    return "<gwp><result>false</result><message>no key here</message><data/></gwp>";
                }
                return base.fnExecute(strRoot, strObjectName, strCommand, strXMLParameters, strOwnUrl);
            }
        }

        [Fact]
        public void SecureExchange_LoadsServerKeyAndReturnsDecryptedReply()
        {
            KCommunicationKeys objKeys = NewKeys();
            KCommunicationsLayer objLayer = new KCommunicationsLayer() { GWPWebServiceURL = GWPUrl, SecureCommunicationKeys = objKeys };

            KCommEventArgs objResult = objLayer.fnExecuteCommand_Sync_GWP("USER", "ECHO", "<parameters><name>a &amp; b</name></parameters>");

            Assert.True(objResult.m_bResult, objResult.m_strMessage);
            Assert.Equal("<parameters><name>a &amp; b</name></parameters>", objResult.m_strResultData);
            // Filled in by the call above, under the exact URL string.
            KServerKey objServerKey = objKeys.UrlToServerKeys[GWPUrl];
            Assert.Equal(new Version("5.6.17.0"), objServerKey.ServerVersion);
            Assert.True(objServerKey.ServerSupports);
            Assert.Contains("<Modulus>", objServerKey.PublicKey);

            // An address without the service path: the keys are filed under it as given.
            string strBareUrl = m_objServer.Url + "gwp";
            objLayer.GWPWebServiceURL = strBareUrl;
            objResult = objLayer.fnExecuteCommand_Sync_GWP("USER", "ECHO", "<p>bare</p>");
            Assert.True(objResult.m_bResult, objResult.m_strMessage);
            Assert.Equal("<p>bare</p>", objResult.m_strResultData);
            Assert.True(objKeys.UrlToServerKeys[strBareUrl].ServerSupports);

            // A server whose key cannot be had: its refusal is the result and no keys are kept.
            KeylessServer objKeyless = new KeylessServer(Loopback.FreePort());
            objKeyless.fnStart();
            try
            {
                objLayer.GWPWebServiceURL = objKeyless.Url + "GWPService.asmx";
                objResult = objLayer.fnExecuteCommand_Sync_GWP("USER", "ECHO", "<p/>");
                Assert.False(objResult.m_bResult);
                Assert.Equal("no key here", objResult.m_strMessage);
                // Unlike the older server in OlderServer_IsAnsweredInPlain, which keeps an entry,
                // a refused key leaves none.
                Assert.False(objKeys.UrlToServerKeys.ContainsKey(objLayer.GWPWebServiceURL));
            }
            finally
            {
                // In finally so the extra listener is closed even when an assert throws.
                objKeyless.fnStop();
            }
        }

        [Fact]
        public void RefreshKeys_ReplyReloadsServerKeyAndRetries()
        {
            KCommunicationKeys objKeys = NewKeys();
            KCommunicationsLayer objLayer = new KCommunicationsLayer() { GWPWebServiceURL = GWPUrl, SecureCommunicationKeys = objKeys };
            Assert.True(objLayer.fnExecuteCommand_Sync_GWP("USER", "ECHO", "<p>1</p>").m_bResult);
            // The key cached by the first call, kept to compare after the renewal.
            string strOldKey = objKeys.UrlToServerKeys[GWPUrl].PublicKey;

            // The shared server now holds a new pair, so the next request, still sealed for the
            // old public key, cannot be opened by fnRestoreFromBuffer and is answered
            // REFRESH_KEYS. The layer should then fetch the new key and send again.
            m_objServer.fnRenewKeys();
            KCommEventArgs objResult = objLayer.fnExecuteCommand_Sync_GWP("USER", "ECHO", "<p>2</p>");

            Assert.True(objResult.m_bResult, objResult.m_strMessage);
            Assert.Equal("<p>2</p>", objResult.m_strResultData);
            // The cached key must have been replaced, not just worked around.
            Assert.NotEqual(strOldKey, objKeys.UrlToServerKeys[GWPUrl].PublicKey);
        }

        [Fact]
        public void OlderServer_IsAnsweredInPlain()
        {
            GWPStandInServer objOldServer = new GWPStandInServer(Loopback.FreePort(), "5.6.0.0");
            objOldServer.fnStart();
            try
            {
                string strOldUrl = objOldServer.Url + "GWPService.asmx";
                KCommunicationKeys objKeys = NewKeys();
                KCommunicationsLayer objLayer = new KCommunicationsLayer() { GWPWebServiceURL = strOldUrl, SecureCommunicationKeys = objKeys };

                KCommEventArgs objResult = objLayer.fnExecuteCommand_Sync_GWP("USER", "ECHO", "<p>plain</p>");

                Assert.True(objResult.m_bResult, objResult.m_strMessage);
                Assert.Equal("<p>plain</p>", objResult.m_strResultData);
                // An entry is still kept for the older server, marked as not supporting secure
                // calls and with no public key.
                Assert.False(objKeys.UrlToServerKeys[strOldUrl].ServerSupports);
                Assert.Null(objKeys.UrlToServerKeys[strOldUrl].PublicKey);

                string strError;
                KCommunicationMethods objMethods = new KCommunicationMethods();
                // A fresh key set for each check, comparing the older server with the shared one
                // at 5.6.17.0.
                Assert.False(objMethods.fnDoesServerSupportSecureCommunication(NewKeys(), strOldUrl, out strError));
                Assert.True(objMethods.fnDoesServerSupportSecureCommunication(NewKeys(), GWPUrl, out strError));
            }
            finally
            {
                objOldServer.fnStop();
            }
        }

        [Fact]
        public void ReplyFormats_ParseTypeOneAndParseSecured()
        {
            KCommunicationsLayer objLayer = new KCommunicationsLayer() { GWPWebServiceURL = GWPUrl, SecureCommunicationKeys = NewKeys() };

            // The echo returns this text as data; with the trailing 1 the layer should decrypt the
            // response element with the IOSEXCHANGE key.
            string strTypeOne = "<gwp><response>" + SymmIOS.Encrypt("type one reply", Constants.IOSEXCHANGE) + "</response></gwp>";
            Assert.Equal("type one reply", objLayer.fnExecuteCommand_Sync_GWP("USER", "ECHO", strTypeOne, false, 1).m_strResultData);
            // A payload that does not decrypt makes the result a failure.
            string strWrongKey = "<gwp><response>" + SymmIOS.Encrypt("type one reply", "another key") + "</response></gwp>";
            Assert.False(objLayer.fnExecuteCommand_Sync_GWP("USER", "ECHO", strWrongKey, false, 1).m_bResult);

            // The token is the session key encrypted with the name text. Here the token decrypts
            // with "app" to "session key", which then decrypts the response to "client reply". The
            // true argument selects this form.
            string strSecured = "<gwp><name>app</name><token>" + SymmIOS.Encrypt("session key", "app") + "</token><response>"
                + SymmIOS.Encrypt("client reply", "session key") + "</response></gwp>";
            Assert.Equal("client reply", objLayer.fnExecuteCommand_Sync_GWP("USER", "ECHO", strSecured, true).m_strResultData);

            // A token made for another name yields no data and a failed result.
            KCommEventArgs objArgs = new KCommEventArgs();
            // The same form wrapped as the server sends it, inside the data element of a gwp
            // reply.
            Assert.False(objArgs.fnParseResultForClients("<gwp><result>true</result><message/><data><gwp><name>app</name><token>"
                + SymmIOS.Encrypt("session key", "other") + "</token><response>x</response></gwp></data></gwp>"));
            Assert.Equal("", objArgs.m_strResultData);
            Assert.False(objArgs.m_bResult);

            // The default parser: result text in any case, CDATA data taken as text.
            objArgs.fnParseResult("<gwp><result>FALSE</result><message>m</message><data><![CDATA[<x/>]]></data></gwp>");
            Assert.False(objArgs.m_bResult);
            Assert.Equal("<x/>", objArgs.m_strResultData);
        }

        [Fact]
        public void AsyncGwp_CallsBack_AndCancelSuppressesTheCallback()
        {
            KCommEventArgs objReply = null;
            ManualResetEventSlim objDone = new ManualResetEventSlim();
            KCommunicationsLayer objLayer = new KCommunicationsLayer() { GWPWebServiceURL = GWPUrl };
            // The callback may run on another thread; the event tells the test when objReply is
            // set, with a 20-second bound.
            objLayer.CommunicationCompletionCallbackFunctionName = (s, e) => { objReply = (KCommEventArgs)e; objDone.Set(); };
            objLayer.fnExecuteCommand_Async_GWP("USER", "ECHO", "<p>async</p>");
            Assert.True(objDone.Wait(20000));
            Assert.True(objReply.m_bResult, objReply.m_strMessage);
            Assert.Equal("<p>async</p>", objReply.m_strResultData);

            // A server that never answers: the timed-out call calls back with a failure, unless
            // it was cancelled.
            TcpListener objSilent = new TcpListener(IPAddress.Loopback, 0);
            // Port 0 lets the system pick a free port, read back from LocalEndpoint. Connections
            // are accepted but never answered, so the call ends only by NTimeOut.
            objSilent.Start();
            try
            {
                int nCalls = 0;
                objDone.Reset();
                objLayer = new KCommunicationsLayer()
                {
                    GWPWebServiceURL = "http://127.0.0.1:" + ((IPEndPoint)objSilent.LocalEndpoint).Port + "/GWPService.asmx",
                    NTimeOut = 1000,
                    CommunicationCompletionCallbackFunctionName = (s, e) => { objReply = (KCommEventArgs)e; Interlocked.Increment(ref nCalls); objDone.Set(); }
                };
                // Times the first call up to its failure callback, to size the wait for the
                // cancelled one.
                Stopwatch objWatch = Stopwatch.StartNew();
                objLayer.fnExecuteCommand_Async_GWP("USER", "ECHO", "<p/>");
                Assert.True(objDone.Wait(20000));
                Assert.False(objReply.m_bResult);

                objLayer.fnExecuteCommand_Async_GWP("USER", "ECHO", "<p/>");
                objLayer.fnCancelCurrentCommand();
                // Twice the time since the first call started, plus a second, so the cancelled
                // call has had time to time out too; a count of 1 means its callback was held
                // back.
                Thread.Sleep(2 * (int)objWatch.ElapsedMilliseconds + 1000);
                Assert.Equal(1, nCalls);
            }
            finally
            {
                objSilent.Stop();
            }
        }

        [Fact]
        public void SecureService_SyncAndAsync()
        {
            KCommunicationsLayer objLayer = new KCommunicationsLayer() { GWPSecureWebServiceURL = m_objServer.Url + "GWPSecureService.asmx" };

            KCommEventArgs objResult = objLayer.fnExecuteCommand_Sync_Secure("USER", "ECHO", "<p>sync</p>");
            Assert.True(objResult.m_bResult, objResult.m_strMessage);
            Assert.Equal("<p>sync</p>", objResult.m_strResultData);

            ManualResetEventSlim objDone = new ManualResetEventSlim();
            objLayer.CommunicationCompletionCallbackFunctionName = (s, e) => { objResult = (KCommEventArgs)e; objDone.Set(); };
            objLayer.fnExecuteCommand_Async_Secure("USER", "ECHO", "<p>async</p>");
            Assert.True(objDone.Wait(20000));
            Assert.Equal("<p>async</p>", objResult.m_strResultData);
        }

        [Fact]
        public void Gms_UnreachableServiceFails_AndGmsRepliesParse()
        {
            KCommEventArgs objResult = new KCommunicationsLayer().fnExecuteCommand_Sync_GMS("USER", "ECHO", "<p/>");
            Assert.False(objResult.m_bResult);
            Assert.NotEqual("", objResult.m_strMessage);

            objResult.fnParseResultGMS("<gms><result>true</result><message>ok</message><data><a>1</a></data></gms>");
            Assert.True(objResult.m_bResult);
            Assert.Equal("ok", objResult.m_strMessage);
            Assert.Equal("<a>1</a>", objResult.m_strResultData);
            // The GMS parser should refuse a reply whose root is gwp, even with result true.
            objResult.fnParseResultGMS("<gwp><result>true</result><message/><data/></gwp>");
            Assert.False(objResult.m_bResult);
        }

        [Fact]
        public void GivenProxy_CarriesTheCall_UnlessBypassedOrMalformed()
        {
            // The server is reachable only through the proxy, which is the stand-in itself.
            KCommunicationsLayer objLayer = new KCommunicationsLayer()
            {
                GWPWebServiceURL = "http://127.0.0.1:" + Loopback.FreePort() + "/GWPService.asmx",
                ProxyUrl = m_objServer.Url,
                ProxyUsername = "proxy user",
                ProxyPassword = "proxy password"
            };
            KCommEventArgs objResult = objLayer.fnExecuteCommand_Sync_GWP("CLIENT", "GET_APPLIANCE_VERSION", "");
            string strVersion;
            Assert.True(objResult.m_bResult, objResult.m_strMessage);
            Assert.True(SymmIOS.Decrypt(objResult.m_strResultData, Constants.IOSEXCHANGE, out strVersion));
            Assert.Equal("5.6.17.0", strVersion);
            Assert.False(objLayer.CommunicationError);

            objLayer.ProxyBypassList = "gwp.service.example; 127.0.0.1";
            objResult = objLayer.fnExecuteCommand_Sync_GWP("CLIENT", "GET_APPLIANCE_VERSION", "");
            Assert.False(objResult.m_bResult);
            Assert.Contains("WebException", objResult.m_strMessage);
            Assert.True(objLayer.CommunicationError);

            // Not a usable proxy address, so the layer should fail before calling and report it
            // with this fixed message.
            objLayer.ProxyUrl = "no proxy here";
            objResult = objLayer.fnExecuteCommand_Sync_GWP("CLIENT", "GET_APPLIANCE_VERSION", "");
            Assert.False(objResult.m_bResult);
            Assert.Equal("Failed to set given proxy and credentials for web service client", objResult.m_strMessage);
            Assert.True(objLayer.CommunicationError);
        }
    }
}
