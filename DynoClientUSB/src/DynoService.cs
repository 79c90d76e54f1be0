/*
 * Runs this program as a service, or handles a command given on its command line. Main hands any
 * arguments to CommandLine.Process and returns at once when it reports them handled; otherwise
 * RunService hosts the class until it ends. The Start and Stop overrides wrap DynoClientUSB.start
 * and stop with status log lines. After RunService returns for a two-argument remove command, Main
 * deletes DynoServiceProcess.dll itself.
 */
using System;
using System.ServiceProcess;

namespace DynoClientUSB
{
    public class DynoService : DynoServiceProcess.ServiceBase
    {
        public static void Main(string[] args)
        {
            if (args.Length > 0)
            {
                // A true result means the arguments were fully handled, so RunService is never
                // reached.
                if(CommandLine.Process(args))
                    return;
            }

            DynoServiceProcess.ServiceBase.RunService(args, CommandLine.getInstallDirectory(), typeof(DynoService));

            /**********************************************
             * If uninstalling, we are still using the
             * DynoServiceProcess.dll, therefore we cannot
             * remove it from the removal process, it must
             * be done after the fact.
             **********************************************/
            if (args.Length == 2)
            {
                if (args[0] == "r" || args[0] == "remove")
                {
                    string iDir = args[1];
                    // A library that stays locked is retried for 10 seconds, then reported left.
                    DateTime giveUp = DateTime.Now.AddSeconds(10);
                    // Each failed delete waits 100 ms, so about 100 attempts fit in the ten-second
                    // window.
                    while (System.IO.File.Exists(iDir + "\\DynoServiceProcess.dll") == true)
                    {
                        try
                        {
                            System.IO.File.Delete(iDir + "\\DynoServiceProcess.dll");
                        }
                        catch (Exception)
                        {
                            // The time is checked only after a failure, so a delete that keeps
                            // throwing ends the loop through this break.
                            if (DateTime.Now > giveUp)
                            {
                                Console.Write("\nFAILED TO REMOVE " + iDir + "\\DynoServiceProcess.dll.\n");
                                break;
                            }
                            System.Threading.Thread.Sleep(100);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// No argument is inspected here, and the result is always true.
        /// </summary>
        protected override Boolean Initialize(String[] Arguments)
        {
            return true;
        }

        protected override void Start()
        {
            DynoClientUSB.logger.TYPE_Status("*** Service started ***");
            DynoClientUSB.start();
        }

        protected override void Stop()
        {
            // The client is stopped before the stop is logged, so the log line marks its end.
            DynoClientUSB.stop();
            DynoClientUSB.logger.TYPE_Status("*** Service stopped ***");
        }
    }
}
