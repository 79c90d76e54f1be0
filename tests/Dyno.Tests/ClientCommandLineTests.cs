/*
 * Drives each client program's service command line through the same script: help, an unknown
 * option, install, start, end, remove, and a start that fails. ServiceCommandsWork owns the
 * DynoProgram it is given and disposes it, which kills any process left running and deletes the
 * copied folder. Each step depends on the state the step before it left behind. The ECU client
 * first gets an empty file named by PCAN_USB_DEVICE, which it needs before it can run.
 */
using System.IO;
using Xunit;

namespace Dyno.Tests
{
    public class ClientCommandLineTests
    {
        /// <summary>h, an unknown option, i, s, e and r against the service-manager stand-in.</summary>
        internal static void ServiceCommandsWork(DynoProgram client)
        {
            string name = client.Name;
            // Dispose runs even when an assertion fails, so a started service never outlives the
            // test.
            using (client)
            {
                Assert.Contains("Usage: " + name + " [option]", client.Run("h"));
                string unknown = client.Run("x");
                Assert.Contains("Usage: " + name + " [option]", unknown);
                Assert.Contains("Unreconised parameter found.", unknown);

                Assert.Contains("installed", client.Run("i", client.Folder));
                // The second install must find the first one, so the order of these steps matters.
                Assert.Contains(name + " is already installed.", client.Run("i", client.Folder));
                client.Run("s");
                // Starting returns before the service is up, so the test polls for the pid file's
                // process rather than checking once.
                Assert.True(DynoProgram.WaitUntil(() => client.Service() != null));
                Assert.Contains(name + " is already running.", client.Run("s"));
                client.Run("e");
                // Polls until the pid file's process has gone or can no longer be found.
                Assert.True(DynoProgram.WaitUntil(() => client.Service() == null));
                Assert.Contains(name + " has already ended.", client.Run("e"));
                Assert.Contains("removed", client.Run("r"));
                Assert.Contains(name + " is not installed.", client.Run("s"));

                // A service whose program is not in its folder fails to start, and says so.
                client.Run("i", Path.Combine(client.Folder, "missing"));
                string failed = client.Run("s");
                Assert.Contains("FAILED TO START.", failed);
                Assert.DoesNotContain("not installed", failed);
            }
        }

        [Fact]
        public void SerialClientServiceCommands()
        {
            ServiceCommandsWork(new DynoProgram("DynoClientSerial", "DynoClientSerial"));
        }

        [Fact]
        public void UsbClientServiceCommands()
        {
            ServiceCommandsWork(new DynoProgram("DynoClientUSB", "DynoClientUSB"));
        }

        [Fact]
        public void EcuClientServiceCommands()
        {
            DynoProgram client = new DynoProgram("DynoClientECU", "DynoClientECU");
            // Set before any launch, because launch copies Environment into each process it
            // starts.
            client.Environment["PCAN_USB_DEVICE"] = Path.Combine(client.Folder, "bus");
            File.WriteAllText(client.Environment["PCAN_USB_DEVICE"], "");
            ServiceCommandsWork(client);
        }
    }
}
