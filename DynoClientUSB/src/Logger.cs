/*
 * VerboseMode bits choose which message kinds reach disk. writeMessage gives status, error and
 * thread messages one shared line format, and TYPE_DataLog builds one line per received buffer.
 * The constructor fixes every path before setLogDirectory prepares the folder. Each file kind has
 * its own lock object, so lines from different threads do not interleave within a file.
 */
using System;
using System.IO;

namespace DynoClientUSB
{
    /// <summary>
    /// Writes a dated CSV status log, a single report file that each report overwrites, and
    /// optional per-day raw data logs. Every write swallows its errors so logging can never stop
    /// the relay.
    /// </summary>
    class Logger
    {
        /// <summary>
        /// Bit flags tested with AND.
        /// </summary>
        public const uint VerboseModeStates_Error = 0x0004;
        /// <summary>
        /// Error is 0x4, Status 0x8 and Thread 0x10. A mode of 0x0C writes errors and status lines
        /// but drops thread lines.
        /// </summary>
        public const uint VerboseModeStates_Status = 0x0008;
        public const uint VerboseModeStates_Thread = 0x0010;
        /// <summary>
        /// These two high bits are settings, not message kinds: the first is read only by
        /// setLogDirectory, and the second enables TYPE_DataLog.
        /// </summary>
        public const uint VerboseModeStates_DeleteLogOnStartUp = 0x10000;
        public const uint VerboseModeStates_LogData = 0x20000;

        /// <summary>
        /// Each TYPE_ method tests the bits as it runs, so a new value takes effect on the next
        /// call. The folder is not reprocessed unless setLogDirectory is called again.
        /// </summary>
        private uint verboseMode;
        public uint VerboseMode
        {
            get { return verboseMode; }
            set { verboseMode = value; }
        }
        private string logFilePathAndName;
        private string reportFilePathAndName;
        private string dataLogFilePath;
        private string logsPath;
         
        /// <summary>
        /// There is one lock per file kind, plus lockHandle_DataLogTime so that computing the delta
        /// and storing the new time happen as one step.
        /// </summary>
        private object lockHandle_Log;
        private object lockHandle_Report;
        private object lockHandle_DataLog;
        private object lockHandle_DataLogTime;
        /// <summary>
        /// Set when the object is built, so the first data line's delta is the time since
        /// construction.
        /// </summary>
        private TimeSpan lastDataLogTime = DateTime.Now.TimeOfDay;

         public Logger(uint verboseMode)
        {
            VerboseMode = verboseMode;
            // logsPath ends in a separator, so file names below are appended to it directly.
            logsPath = Path.Combine(CommandLine.getInstallDirectory(), "Logs") + Path.DirectorySeparatorChar;
            // File name uses the date at construction, so a long-running service keeps writing
            // into that first day's file.
            logFilePathAndName = logsPath + @"StatusLog-" + DateTime.Now.Year + DateTime.Now.Month.ToString().PadLeft(2, '0') + DateTime.Now.Day.ToString().PadLeft(2, '0') + ".csv";
            reportFilePathAndName = logsPath + @"ReportLog.txt";
            dataLogFilePath = logsPath + "DataLog-" + DateTime.Now.Year + DateTime.Now.Month.ToString().PadLeft(2, '0') + DateTime.Now.Day.ToString().PadLeft(2, '0') + Path.DirectorySeparatorChar;
            // setLogDirectory has no try block, so a failure to create or clear the folder
            // propagates out of the constructor.
            setLogDirectory();

            lockHandle_Log = new object();
            lockHandle_Report = new object();
            lockHandle_DataLog = new object();
            lockHandle_DataLogTime = new object();
        }

         /// <summary>
         /// Also called after a server verbose command. With DeleteLogOnStartUp set, the whole Logs
         /// folder is wiped every time this runs.
         /// </summary>
         public void setLogDirectory()
        {
            // A folder that did not exist is only created, so nothing is deleted on a first run
            // even with DeleteLogOnStartUp set.
            if (Directory.Exists(logsPath) == false)
                Directory.CreateDirectory(logsPath);
            else
            {
                if ((verboseMode & VerboseModeStates_DeleteLogOnStartUp) == VerboseModeStates_DeleteLogOnStartUp)
                    if (Directory.Exists(logsPath))
                    {
                        // Deletes every log under the folder, including files this process has
                        // already written.
                        Directory.Delete(logsPath, true);
                        Directory.CreateDirectory(logsPath);
                    }
            }
        }

        public void TYPE_Error(string Message)
        {
            try
            {
                if ((verboseMode & VerboseModeStates_Error) == VerboseModeStates_Error)
                    writeMessage("ERROR", Message);
            }
            catch { }
        }
        public void TYPE_Status(string Message)
        {
            try
            {
                if ((verboseMode & VerboseModeStates_Status) == VerboseModeStates_Status)
                    writeMessage("STATUS", Message);
            }
            catch { }
        }
        public void TYPE_Thread(string Message)
        {
            try
            {
                if ((verboseMode & VerboseModeStates_Thread) == VerboseModeStates_Thread)
                    writeMessage("THREAD", Message);
            }
            catch { }
        }
        /// <summary>
        /// No verbose bit is tested, so a report is written whatever VerboseMode holds.
        /// </summary>
        public void TYPE_Report(string Message)
        {
            try
            {
                lock (lockHandle_Report)
                {
                    // FileMode.Create truncates, so the file only ever holds the latest report and
                    // the seek to End has no effect.
                    FileStream stdDataLogFile = new FileStream(reportFilePathAndName, FileMode.Create, FileAccess.Write);
                    StreamWriter streamWriter = new StreamWriter(stdDataLogFile);
                    streamWriter.BaseStream.Seek(0, SeekOrigin.End);
                    streamWriter.Write(Message);
                    streamWriter.Flush();
                    stdDataLogFile.Close();
                }
            }
            catch { }
        }
        private void writeMessage(string type, string message)
        {
            try
            {
                // A status line looks like >13:45:02.1234567,STATUS,*** Service started ***. The
                // text is not escaped, so a comma inside the message adds a CSV column.
                message = ">" + DateTime.Now.TimeOfDay.ToString() + "," +
                    type + "," + message + "\n";
                lock (lockHandle_Log)
                {
                    // Append mode creates the file on first use, so the day's file appears with
                    // its first message.
                    FileStream stdDataLogFile = new FileStream(logFilePathAndName, FileMode.Append, FileAccess.Write);
                    StreamWriter streamWriter = new StreamWriter(stdDataLogFile);
                    streamWriter.BaseStream.Seek(0, SeekOrigin.End);
                    streamWriter.Write(message);
                    streamWriter.Flush();
                    stdDataLogFile.Close();
                }
            }
            catch { }
        }

        public void TYPE_DataLog(string filename, byte[] dataStream, int bytesRxed)
        {
            try
            {
                if ((verboseMode & VerboseModeStates_LogData) == VerboseModeStates_LogData)
                {
                    // The dated folder is made here on demand, because setLogDirectory only makes
                    // the Logs folder.
                    if (!Directory.Exists(dataLogFilePath))
                        Directory.CreateDirectory(dataLogFilePath);

                    string writeLine;
                    TimeSpan fileTimestamp, deltaLineTime;
                    lock(lockHandle_DataLogTime)
                    {
	                    // Time since the previous data line; a zero delta prints blanks in its
	                    // place.
	                    fileTimestamp = DateTime.Now.TimeOfDay;
	                    deltaLineTime = fileTimestamp - lastDataLogTime;
	                    if(deltaLineTime.ToString() == "00:00:00")
	                        writeLine = ">" + fileTimestamp.ToString() + ",>                ,>$";
	                    else
                            writeLine = ">" + fileTimestamp.ToString() + ",>" + deltaLineTime.ToString() + ",>$";
	
	                    lastDataLogTime = fileTimestamp;
                    }
                    // write out Raw Serial Data 
                    for (int i = 0; i < bytesRxed; i++)
                        writeLine += dataStream[i].ToString("X2") + ",>$";

                    // Reads bytes 6 and 7 whatever bytesRxed is; a shorter array throws, and the
                    // catch drops the line.
                    writeLine += "," + (((dataStream[7] << 8) + dataStream[6])) + "\n";
                    // The appended value is byte 7 shifted above byte 6 and printed in decimal, so
                    // 0x34 and 0x12 give 0x1234, which is 4660. The file write then takes its own
                    // lock, separate from the timing lock.
                    lock (lockHandle_DataLog)
                    {
                        // filename picks a file inside the dated folder, and callers passing the
                        // same name append to one file.
                        FileStream stdDataLogFile = new FileStream(dataLogFilePath + filename + ".csv", FileMode.Append, FileAccess.Write);
                        StreamWriter streamWriter = new StreamWriter(stdDataLogFile);
                        streamWriter.Write(writeLine);
                        streamWriter.Flush();
                        stdDataLogFile.Close();
                    }
                }
            }
            catch { }
        }
    }
}
