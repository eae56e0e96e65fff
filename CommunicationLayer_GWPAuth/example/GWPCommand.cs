/*
 * Runs one command against a GWP service from the command line and reports the outcome through its
 * output and exit code. It checks the arguments, then sets up a log file in the temp folder and a
 * communications layer holding the URL, keys and logger. Next it makes one blocking call and
 * prints the reply's result, message and data.
 */
using System;
using System.IO;
using CommunicationLayer_GWPAuth;
using KSecure;

namespace GWPCommand
{
    /// <summary>
    /// Sends one command to a GWP service with the secure key exchange and prints the parsed reply.
    /// Usage: GWPCommand URL CLIENTNAME OBJECT COMMAND PARAMETERS
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            // With fewer than five arguments it exits with 2 before any logger or layer is built.
            // Any arguments after the fifth are ignored.
            if (args.Length < 5)
            {
                Console.Error.WriteLine("usage: GWPCommand URL CLIENTNAME OBJECT COMMAND PARAMETERS");
                return 2;
            }
            KEventLogger objLogger = new KEventLogger(Path.Combine(Path.GetTempPath(), "GWPCommand.log"));
            objLogger.FileSizeInKb = 2048;
            objLogger.NoOfBackups = 5;

            // The URL comes from the first argument. The keys pair the client name with a fixed
            // service address.
            KCommunicationsLayer objLayer = new KCommunicationsLayer()
            {
                GWPWebServiceURL = args[0],
                SecureCommunicationKeys = new KCommunicationKeys(args[1], "https://gwp.service.example/gwpservice.asmx"),
                EventLogger = objLogger
            };
            // The object, command and parameters are passed on unchanged. The call blocks until a
            // reply object comes back.
            KCommEventArgs objResult = objLayer.fnExecuteCommand_Sync_GWP(args[2], args[3], args[4]);

            Console.WriteLine("result: " + objResult.m_bResult);
            Console.WriteLine("message: " + objResult.m_strMessage);
            Console.WriteLine("data: " + objResult.m_strResultData);
            // A failed command exits with 1, which sets it apart from the usage error's 2.
            return objResult.m_bResult ? 0 : 1;
        }
    }
}
