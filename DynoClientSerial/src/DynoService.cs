/*
 * Holds the entry point and the service shell: arguments go first to CommandLine.Process, and a
 * true result ends the program; otherwise RunService hosts the service, whose Start and Stop hooks
 * start and stop the relay thread in DynoClientSerial. After a remove command given with a path,
 * Main also deletes the helper DLL from that path.
 */
using System;
using System.IO;

namespace DynoClientSerial
{
    public class DynoService : DynoServiceProcess.ServiceBase
    {
        public static void Main(string[] args)
        {
            if (args.Length > 0)
            {
                // A true result means the arguments were handled and the service is not run.
                if (CommandLine.Process(args))
                {
                    return;
                }
            }
            DynoServiceProcess.ServiceBase.RunService(args, CommandLine.getInstallDirectory(), typeof(DynoService));
            // After a remove, retries for 10 seconds until the helper DLL is gone, since it may
            // still be locked, then reports it left.
            if (args.Length == 2 && (args[0] == "r" || args[0] == "remove"))
            {
                string path = args[1];
                DateTime giveUp = DateTime.Now.AddSeconds(10);
                // The loop ends when the file is gone, whether this call deleted it or it was
                // already removed.
                while (File.Exists(path + "\\DynoServiceProcess.dll"))
                {
                    try
                    {
                        File.Delete(path + "\\DynoServiceProcess.dll");
                    }
                    catch
                    {
                        // Gives up only after a failed delete past the 10-second deadline; with
                        // 100 ms between tries that allows about a hundred attempts.
                        if (DateTime.Now > giveUp)
                        {
                            Console.Write("\nFAILED TO REMOVE " + path + "\\DynoServiceProcess.dll.\n");
                            break;
                        }
                        System.Threading.Thread.Sleep(100);
                    }
                }
            }
        }

        #region IService Members

        protected override bool Initialize(string[] Arguments)
        {
            // Accepts any arguments.
            return true;
        }

        #endregion

        #region IService Members

        protected override void Start()
        {
            DynoClientSerial.logger.TYPE_Status("*** Service started ***");
            DynoClientSerial.start();
        }

        #endregion

        #region IService Members

        protected override void Stop()
        {
            // Returns once the stop is requested, not when the relay thread has ended.
            DynoClientSerial.stop();
            DynoClientSerial.logger.TYPE_Status("*** Service stopped ***");
        }

        #endregion
    }
}
