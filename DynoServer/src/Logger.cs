/*
 * Writes three kinds of log output under a Logs folder in the install directory: timestamped lines
 * appended to a daily status CSV, a report file that each call rewrites, and hex dumps of received
 * byte buffers appended to per-name CSVs in a daily data folder. The constructor fixes every path
 * from the date at construction, so a long-running instance keeps writing to the day it started.
 * It then prepares the folder through setLogDirectory. Most TYPE_ methods test a bit of
 * verboseMode before writing. Each file has its own lock object, and every exception is swallowed
 * so a logging failure never reaches the caller.
 */
using System;
using System.Threading;
using System.Net.Sockets;
using System.IO;
using System.ServiceProcess;

namespace DynoServer
{
    class Logger
    {
        public const uint VerboseModeStates_Off = 0x00000001;
        public const uint VerboseModeStates_Error = 0x00000004;
        public const uint VerboseModeStates_Status = 0x00000008;
        public const uint VerboseModeStates_Thread = 0x00000010;
        public const uint VerboseModeStates_Debug = 0x00000020;
        /// <summary>
        /// All sets every bit from 0x2 to 0x8000 but not Off (0x1), DeleteLogOnStartUp or LogData,
        /// so those two upper options must be OR'd in separately.
        /// </summary>
        public const uint VerboseModeStates_All = 0x0000FFFE;
        public const uint VerboseModeStates_DeleteLogOnStartUp = 0x00010000;
        public const uint VerboseModeStates_LogData = 0x00020000;

        private uint verboseMode;

        public uint VerboseMode
        {
            get { return verboseMode; }
            set { verboseMode = value; }
        }

        private string logFilePathAndName;
        private string reportFilePathAndName;
        private string dataLogFilePath;

        private object lockHandle_Log;
        private object lockHandle_Report;
        private object lockHandle_DataLog;
        private object lockHandle_DataLogTime;

        private string logsPath;

        /// <summary>
        /// Set when the object is created, so the first data line's time difference is measured
        /// from construction rather than from an earlier data line.
        /// </summary>
        private TimeSpan lastDataLogTime = DateTime.Now.TimeOfDay;

        public Logger(uint verboseMode)
        {
            this.VerboseMode = verboseMode;
            this.logsPath = Path.Combine(CommandLine.getInstallDirectory(), "Logs") + Path.DirectorySeparatorChar;
            // Month and day are zero-padded so the name is always StatusLog-YYYYMMDD.csv; for
            // example, month 3 becomes "03".
            this.logFilePathAndName = logsPath + "StatusLog-" + DateTime.Now.Year + "" + DateTime.Now.Month.ToString().PadLeft(2, '0') + "" + DateTime.Now.Day.ToString().PadLeft(2, '0') + ".csv";
            this.reportFilePathAndName = logsPath + "ReportLog.txt";
            this.dataLogFilePath = logsPath + "DataLog-" + DateTime.Now.Year + "" + DateTime.Now.Month.ToString().PadLeft(2, '0') + "" + DateTime.Now.Day.ToString().PadLeft(2, '0') + Path.DirectorySeparatorChar;

            this.setLogDirectory();

            this.lockHandle_Log = new Object();
            this.lockHandle_Report = new Object();
            this.lockHandle_DataLog = new Object();
            this.lockHandle_DataLogTime = new Object();

        }//Logger(uint verboseMode)

        public void setLogDirectory()
        {
            // If creating or deleting the folder fails, the error is ignored and later writes fail
            // silently inside their own catch blocks.
            try
            {
                if (!Directory.Exists(this.logsPath))
                {
                    Directory.CreateDirectory(this.logsPath);
                }
                else
                {
                    // With DeleteLogOnStartUp set, the whole Logs tree, including earlier days'
                    // status and data logs, is removed recursively and recreated empty.
                    if (((this.verboseMode & Logger.VerboseModeStates_DeleteLogOnStartUp) == Logger.VerboseModeStates_DeleteLogOnStartUp) && Directory.Exists(logsPath))
                    {
                        Directory.Delete(this.logsPath, true);
                        Directory.CreateDirectory(this.logsPath);
                    }
                }
            }
            catch
            { }
        }

        public void TYPE_Error(string Message)
        {
            try
            {
                // A message is written only when its bit is set in verboseMode, which can be
                // changed at any time through VerboseMode.
                if ((verboseMode & VerboseModeStates_Error) == VerboseModeStates_Error)
                {
                    writeMessage("ERROR", Message);
                }
            }
            catch
            { }
        }

        public void TYPE_Status(string Message)
        {
            try
            {
                if ((verboseMode & VerboseModeStates_Status) == VerboseModeStates_Status)
                {
                    writeMessage("STATUS", Message);
                }
            }
            catch
            { }
        }

        public void TYPE_Action(string Message)
        {
            try
            {
                // Action messages are written whatever verboseMode holds.
                writeMessage("ACTION", Message);
            }
            catch
            { }
        }

        public void TYPE_Thread(string Message)
        {
            try
            {
                if ((verboseMode & VerboseModeStates_Thread) == VerboseModeStates_Thread)
                {
                    writeMessage("THREAD", Message);
                }
            }
            catch
            { }
        }

        public void TYPE_Debug(string Message)
        {
            try
            {
                if ((verboseMode & VerboseModeStates_Debug) == VerboseModeStates_Debug)
                {
                    writeMessage("DEBUG", Message);
                }
            }
            catch
            { }
        }

        public void TYPE_Report(string Message)
        {
            try
            {
                lock (lockHandle_Report)
                {
                    // FileMode.Create truncates the file, so each report replaces the previous one
                    // and the seek to the end lands at position 0.
                    FileStream fs = new FileStream(reportFilePathAndName, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
                    StreamWriter sw = new StreamWriter(fs);

                    /* Set the file settings to write at the end as well as write the buffered data */
                    sw.BaseStream.Seek(0, SeekOrigin.End);
                    sw.Write(Message);
                    // The flush is needed because only the FileStream is closed afterwards;
                    // without it, text still buffered in the StreamWriter would be lost.
                    sw.Flush();

                    /* Close the file stream */
                    fs.Close();
                }//lock(lockHandle_Report)
            }//try
            catch
            { }
        }//public void TYPE_Report(string Message)

        private void writeMessage(string type, string message)
        {
            try
            {
                // Lines look like ">10:15:02.1234567,ERROR,text". Commas inside the message add
                // extra CSV columns.
                message = ">" + DateTime.Now.TimeOfDay.ToString() + "," + type + "," + message + "\n";

                lock (lockHandle_Log)
                {
                    // Append creates the daily file if it does not exist yet.
                    FileStream fs = new FileStream(this.logFilePathAndName, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                    StreamWriter sw = new StreamWriter(fs);

                    /* Set the file settings to write at the end as well as write the buffered data */
                    sw.BaseStream.Seek(0, SeekOrigin.End);
                    sw.Write(message);
                    sw.Flush();

                    /* Close the file stream */
                    fs.Close();
                }//lock(lockHandle_Log)
            }//try
            catch
            { }
        }//writeMessage(string type, string message)

        public void TYPE_DataLog(string filename, byte[] dataStream, int bytesRxed)
        {
            try
            {
                // Data logging is opt-in: it runs only when the LogData bit is set, which All does
                // not include.
                if (!((verboseMode & VerboseModeStates_LogData) == VerboseModeStates_LogData)) return;

                if (!Directory.Exists(dataLogFilePath))
                {
                    Directory.CreateDirectory(dataLogFilePath);
                }

                string message;

                TimeSpan presentTime;
                TimeSpan timeDifference;

                // The read and update of lastDataLogTime happen under one lock, so each caller's
                // difference is measured from the previous call.
                lock (lockHandle_DataLogTime)
                {
                    presentTime = DateTime.Now.TimeOfDay;
                    timeDifference = presentTime - lastDataLogTime;
                    // A zero gap leaves a blank padded column instead of 00:00:00. For example, a
                    // previous call at 10:00:00.5 and this one at 10:00:01.75 give
                    // 00:00:01.2500000. Across midnight, TimeOfDay wraps and the difference is
                    // negative.
                    if (timeDifference.ToString() == "00:00:00")
                    {
                        message = ">" + (presentTime).ToString() + ",>                ,>$";
                    }
                    else
                    {
                        message = ">" + presentTime.ToString() + ",>" + timeDifference.ToString() + ",>$";
                    }
                    lastDataLogTime = presentTime;

                }//lock (lockHandle_DataLogTime)

                // Each received byte becomes two hex digits followed by ",>$"; for example, 0x0A
                // becomes "0A,>$".
                for (int i = 0; i < bytesRxed; i++)
                {
                    message = message + dataStream[i].ToString("X2") + ",>$";
                }
                // Appends bytes 6 and 7 read as a little-endian 16-bit value. For example, byte 6
                // = 0x34 and byte 7 = 0x12 give 0x1234 = 4660. If the array has fewer than 8
                // bytes, or fewer than bytesRxed, an exception is caught and the line is dropped.
                message = message + "," + ((dataStream[7] << 8) + dataStream[6]) + "\n";

                lock (this.lockHandle_DataLog)
                {
                    // Each filename gets its own CSV inside the date-named data folder.
                    FileStream fs = new FileStream(dataLogFilePath + filename + ".csv", FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                    StreamWriter sw = new StreamWriter(fs);

                    /* Write the buffered data */
                    sw.Write(message);
                    sw.Flush();

                    /* Close the file stream */
                    fs.Close();
                }//lock(lockHandle_DataLog)
            }//try
            catch
            { }
        }//public void TYPE_DataLog(string filename, byte[] dataStream, int bytesRxed)

    }//class Logger
}//namespace DynoServer
