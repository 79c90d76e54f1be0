/*
 * Drives the server's command-line options and checks the console text, report, status log and
 * bound UDP ports each one leaves behind. Some runs keep the server in the foreground and stop it
 * with an interrupt. Others go through the service manager with install, start, end and remove,
 * each repeated to check the message for the state already reached. Enabled and UdpPortFree are
 * also used by the other test classes.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Dyno.Tests
{
    public class ServerCommandLineTests
    {
        /// <summary>
        /// The UDP ports the running server binds for discovery; ServerNetworkTests sends discovery
        /// to the same three.
        /// </summary>
        private static readonly int[] discoveryPorts = { 52123, 59748, 63123 };

        /// <summary>
        /// Polls the report until its mode line reads DynoServer_Enabled, and returns false if that
        /// never happens within WaitUntil's wait.
        /// </summary>
        internal static bool Enabled(DynoProgram server)
        {
            return DynoProgram.WaitUntil(() => server.Report().Contains("Server Mode is ......... = DynoServer_Enabled"));
        }

        /// <summary>
        /// Binding succeeds only when no other socket holds the port, so false means the server
        /// still has it; the test socket is closed again at once.
        /// </summary>
        internal static bool UdpPortFree(int port)
        {
            try
            {
                using (UdpClient client = new UdpClient(new IPEndPoint(IPAddress.Any, port)))
                    return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        [Fact]
        public void RunsAsTheEnabledServerAndStopsOnCtrlC()
        {
            using (DynoProgram server = new DynoProgram("DynoServer", "DynoServer"))
            {
                server.Start();
                Assert.True(Enabled(server), server.Report());
                Assert.All(discoveryPorts, port => Assert.False(UdpPortFree(port)));

                // After Ctrl+C the server must exit within 15 s, log its stop, report shut-down
                // and release all three ports.
                server.Interrupt();
                Assert.True(server.Running.WaitForExit(15000));
                Assert.Contains("*** Service stopped ***", server.StatusLog());
                Assert.Contains("DynoServer_ShutDown", server.Report());
                Assert.All(discoveryPorts, port => Assert.True(UdpPortFree(port)));
            }
        }

        [Fact]
        public void HelpAndUnknownOptionsPrintTheUsageOnly()
        {
            using (DynoProgram server = new DynoProgram("DynoServer", "DynoServer"))
            {
                foreach (string option in new[] { "h", "?", "help" })
                {
                    // Each help option prints only the usage, with no complaint about the
                    // parameter.
                    string help = server.Run(option);
                    Assert.Contains("Usage: DynoServer [option]", help);
                    Assert.DoesNotContain("Unreconised", help);
                }

                string unknown = server.Run("x");
                Assert.Contains("Usage: DynoServer [option]", unknown);
                Assert.Contains("Unreconised parameter found.", unknown);

                // "t" with no address prints the usage together with the missing-address message.
                string torpedo = server.Run("t");
                Assert.Contains("Usage: DynoServer [option]", torpedo);
                Assert.Contains("No torpedo address found.", torpedo);
                // None of these options ran the service, so the report is empty.
                Assert.Equal("", server.Report());
            }
        }

        [Fact]
        public void InstallStartEndRemoveThroughTheServiceManager()
        {
            using (DynoProgram server = new DynoProgram("DynoServer", "DynoServer"))
            {
                Assert.Contains("installed", server.Run("i", server.Folder));
                // Every step is repeated, or tried after being undone, to get the message for that
                // state; texts are matched exactly as printed, spelling included.
                Assert.Contains("FAILED TO INSTALL.\nDynoServer is already installed.", server.Run("i", server.Folder));

                server.Run("s");
                Assert.True(Enabled(server), server.Report());
                Assert.Contains("DynoServer is already running.", server.Run("s"));

                server.Run("e");
                // The service may still be up when "e" returns, so the test waits for Service() to
                // become null.
                Assert.True(DynoProgram.WaitUntil(() => server.Service() == null));
                Assert.Contains("*** Service stopped ***", server.StatusLog());
                Assert.Contains("DynoServer has already ended.", server.Run("e"));

                Assert.Contains("removed", server.Run("r"));
                Assert.Contains("DynoServer is not installed.", server.Run("s"));
                Assert.Contains("DynoServer is not remove.", server.Run("r"));
            }
        }

        [Fact]
        public void ForceInstallCopiesToTheDefaultFolderAndForceRemoveDeletesIt()
        {
            using (DynoProgram server = new DynoProgram("DynoServer", "DynoServer"))
            {
                string installed = Path.Combine(server.Folder, @"\Program Files\Dyno\DynoServer");
                // "fi" takes no folder and must copy DynoServer.dll into the default install
                // folder.
                server.Run("fi");
                Assert.True(File.Exists(Path.Combine(installed, "DynoServer.dll")));

                server.Run("s");
                // Once started from there, the service writes its report under that folder's Logs.
                Assert.True(DynoProgram.WaitUntil(() => DynoProgram.Read(Path.Combine(installed, "Logs", "ReportLog.txt")).Contains("DynoServer_Enabled")));

                // "fr" deletes the folder and stops the service, so a later start finds nothing
                // installed.
                server.Run("fr");
                Assert.False(Directory.Exists(installed));
                Assert.True(DynoProgram.WaitUntil(() => server.Service() == null));
                Assert.Contains("DynoServer is not installed.", server.Run("s"));
            }
        }

        [Fact]
        public void NetstatListsTheAdaptersAndTheLocalAddress()
        {
            using (DynoProgram server = new DynoProgram("DynoServer", "DynoServer"))
            {
                string netstat = server.Run("n");
                Assert.Contains("lo\nOperational? True", netstat);
                Assert.Contains("Local IP Address = 127.0.0.1", netstat);
            }
        }
    }
}
