/*
 * Finds a free loopback TCP port by binding port 0 and reading the one chosen, and the repository
 * root; the assembly attribute runs tests serially, since other tests here change static settings
 * and environment variables.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    internal static class Loopback
    {
        public static int FreePort()
        {
            TcpListener objListener = new TcpListener(IPAddress.Loopback, 0);
            objListener.Start();
            int nPort = ((IPEndPoint)objListener.LocalEndpoint).Port;
            // The listener is stopped before returning, so the port is free but not reserved for
            // the caller.
            objListener.Stop();
            return nPort;
        }

        /// <summary>
        /// The checkout's root: the folder above the test assembly that holds Security.sln.
        /// </summary>
        public static string RepositoryRoot()
        {
            DirectoryInfo objDir = new DirectoryInfo(Path.GetDirectoryName(typeof(Loopback).Assembly.Location));
            while (!File.Exists(Path.Combine(objDir.FullName, "Security.sln")))
            {
                objDir = objDir.Parent;
            }
            return objDir.FullName;
        }
    }
}
