/*
 * Wraps one Dyno program for tests. It copies the program's build output, minus Logs, into a new
 * temp folder, and gives it a sibling services folder plus environment settings. It launches the
 * program through perl so SIGINT is at its default. Run waits for a one-shot command and returns
 * its output; Start keeps a long-running process and collects its output lines. Log readers open
 * files with shared access and return empty text when they are missing. Service looks the process
 * up through the pid file in ServicesDir. Dispose kills both processes and deletes the temp
 * folder, so each instance is meant for one test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Xunit;

namespace Dyno.Tests
{
    /// <summary>
    /// One of the four programs, started the way README starts it, from its own copy of the
    /// build folder (so its Logs are its own) with its own service-manager folder.
    /// </summary>
    sealed class DynoProgram : IDisposable
    {
        /// <summary>
        /// Found once per test run by walking up from the test's own folder to the one holding
        /// Dyno.sln; if none exists, GetDirectoryName eventually returns null and Path.Combine
        /// throws ArgumentNullException.
        /// </summary>
        public static readonly string Root = findRoot();

        public readonly string Name;
        public readonly string Folder;
        public readonly string ServicesDir;
        /// <summary>
        /// Copied into each process when it is launched, so a change affects only later launches.
        /// </summary>
        public readonly Dictionary<string, string> Environment = new Dictionary<string, string>();
        /// <summary>
        /// Set only by Start; Interrupt needs it, and Dispose skips it while it is null.
        /// </summary>
        public Process Running;
        /// <summary>
        /// Appended from the output event thread under a lock on itself, so readers should take the
        /// same lock.
        /// </summary>
        public readonly StringBuilder Output = new StringBuilder();

        [DllImport("libc", SetLastError = true)]
        private static extern int kill(int pid, int sig);

        public DynoProgram(string projectFolder, string name)
        {
            Name = name;
            // Each instance gets temp/dyno-tests/<guid>/, holding the program's folder and
            // "services" side by side, so Dispose can remove both by deleting the parent.
            string temp = Path.Combine(Path.GetTempPath(), "dyno-tests", Guid.NewGuid().ToString("N"));
            Folder = Path.Combine(temp, name);
            ServicesDir = Path.Combine(temp, "services");
            // Uses the same configuration as the test build itself, judged by "/Release/" in its
            // base path.
            string config = AppContext.BaseDirectory.Contains("/Release/") ? "Release" : "Debug";
            copyFolder(Path.Combine(Root, projectFolder, "bin", config, "net10.0"), Folder);
            Directory.CreateDirectory(ServicesDir);
            // A loopback broadcast address.
            Environment["DYNO_BROADCAST_ADDRESS"] = "127.255.255.255";
            Environment["SERVICES_DIR"] = ServicesDir;
        }

        /// <summary>Runs a command line to its end and returns what it printed.</summary>
        public string Run(params string[] args)
        {
            Process process = launch(args);
            // Reads stdout to the end before waiting, so the child never blocks on a full pipe;
            // ReadToEnd returns once the child closes its output, and then the 20-second exit
            // check applies.
            string output = process.StandardOutput.ReadToEnd();
            Assert.True(process.WaitForExit(20000), Name + " " + String.Join(" ", args) + " did not end");
            return output;
        }

        /// <summary>Starts the program in the console (no arguments: as a service).</summary>
        public Process Start(params string[] args)
        {
            Running = launch(args);
            // e.Data is null at end of stream, which adds one empty line.
            Running.OutputDataReceived += (sender, e) => { lock (Output) Output.Append(e.Data + "\n"); };
            Running.BeginOutputReadLine();
            return Running;
        }

        /// <summary>Ctrl+C.</summary>
        public void Interrupt()
        {
            // Signal 2 is SIGINT. It reaches the program itself because perl execs it, and exec
            // keeps the same pid.
            kill(Running.Id, 2);
        }

        public string Report()
        {
            // Empty when the report does not exist yet, because Read turns the missing file's
            // IOException into "".
            return Read(Path.Combine(Folder, "Logs", "ReportLog.txt"));
        }

        public string StatusLog()
        {
            string logs = Path.Combine(Folder, "Logs");
            string text = "";
            if (Directory.Exists(logs))
                foreach (string file in Directory.GetFiles(logs, "StatusLog-*.csv"))
                    text += Read(file);
            return text;
        }

        /// <summary>Files of that name anywhere under Logs (the data logs go in dated folders).</summary>
        public string[] LogFiles(string name)
        {
            // Throws DirectoryNotFoundException if the program has not created Logs yet.
            return Directory.GetFiles(Path.Combine(Folder, "Logs"), name, SearchOption.AllDirectories);
        }

        /// <summary>The process the service-manager stand-in started for this program, if it runs.</summary>
        public Process Service()
        {
            try
            {
                // Any failure here, whether a missing pid file, text that is not a number, or no
                // such process, gives null.
                Process process = Process.GetProcessById(int.Parse(File.ReadAllText(Path.Combine(ServicesDir, Name + ".pid"))));
                return process.HasExited ? null : process;
            }
            catch
            {
                return null;
            }
        }

        public static string Read(string file)
        {
            try
            {
                // Sharing ReadWrite and Delete lets the test read a log while the program still
                // has it open, or while it is being removed.
                using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (StreamReader reader = new StreamReader(stream))
                    return reader.ReadToEnd();
            }
            catch (IOException)
            {
                return "";
            }
        }

        public static bool WaitUntil(Func<bool> condition, int milliseconds = 15000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // Polls every 100 ms and returns true as soon as the condition holds; it returns false
            // only once more than the limit (15 s by default) has passed.
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > milliseconds)
                    return false;
                Thread.Sleep(100);
            }
            return true;
        }

        public void Dispose()
        {
            // Covers the console process and the service process, since either can be running;
            // Kill(true) ends the whole process tree.
            foreach (Process process in new[] { Running, Service() })
            {
                if (process != null && !process.HasExited)
                {
                    process.Kill(true);
                    process.WaitForExit(5000);
                }
            }
            // Deletes temp/dyno-tests/<guid>, ignoring failures such as files still in use.
            try { Directory.Delete(Path.GetDirectoryName(Folder), true); } catch { }
        }

        private Process launch(string[] args)
        {
            // As from a terminal: SIGINT at its default, whatever the test runner inherited.
            ProcessStartInfo start = new ProcessStartInfo("perl");
            start.ArgumentList.Add("-e");
            start.ArgumentList.Add("$SIG{INT} = 'DEFAULT'; exec @ARGV or die");
            start.ArgumentList.Add(Path.Combine(Folder, Name));
            foreach (string arg in args)
                start.ArgumentList.Add(arg);
            start.WorkingDirectory = Folder;
            start.RedirectStandardOutput = true;
            // Stdin is a pipe that the harness never writes to, so the program does not read the
            // test runner's terminal.
            start.RedirectStandardInput = true;
            foreach (KeyValuePair<string, string> setting in Environment)
                start.Environment[setting.Key] = setting.Value;
            return Process.Start(start);
        }

        private static void copyFolder(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from))
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (string folder in Directory.GetDirectories(from))
                if (Path.GetFileName(folder) != "Logs")
                    copyFolder(folder, Path.Combine(to, Path.GetFileName(folder)));
        }

        private static string findRoot()
        {
            string folder = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(folder, "Dyno.sln")))
                folder = Path.GetDirectoryName(folder);
            return folder;
        }
    }
}
