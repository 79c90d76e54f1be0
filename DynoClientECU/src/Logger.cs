namespace DynoClientECU
{
    using System;
    using System.IO;

    /// <summary>
    /// A class that logs messages to a file only when the file system and private verbose-type variables are set correctly
    /// </summary> 
    class Logger
    {
        //-------------------------------------------------------------------------
        // Constants and properties
        // 
        public const UInt32 VerboseModeStates_Off		    = 0x00001;
        /// <summary>
        /// Each mode is a separate bit and can be combined; All sets every bit from 0x2 to 0x8000
        /// but not DeleteLogOnStartUp or the data log bits.
        /// </summary>
        public const UInt32 VerboseModeStates_Error         = 0x00004;
        public const UInt32 VerboseModeStates_Status        = 0x00008;
        public const UInt32 VerboseModeStates_Thread        = 0x00010;
        public const UInt32 VerboseModeStates_Debug         = 0x00020;
        public const UInt32 VerboseModeStates_All		    = 0x0FFFE;

        /// <summary>
        /// Makes setLogDirectory delete the whole Logs folder, including earlier daily logs, when
        /// the logger is created.
        /// </summary>
        public const UInt32 VerboseModeStates_DeleteLogOnStartUp= 0x10000;

        public const UInt32 VerboseModeStates_LogData		= 0x20000;
        public const UInt32 VerboseModeStates_LogCanUsbData	= 0x40000;

        UInt32 verboseMode;

        // File IO
        string logFilePathAndName;          
        string reportFilePathAndName;       
        string dataLogFilePath;             
        string CANUsbLogFilePath;           
        string logsPath;                    

        public UInt32 VerboseMode
        {
            get { return verboseMode; }
            set { verboseMode = value; }
        }

        /// <summary>
        /// Each file has its own lock; lockHandle_DataLogTime protects lastDataLogTime, which both
        /// data log methods share.
        /// </summary>
        private Object lockHandle_Log;
        private Object lockHandle_Report;
        private Object lockHandle_DataLog;
        private Object lockHandle_DataLogTime;

        private TimeSpan lastDataLogTime = DateTime.Now.TimeOfDay;

        //-------------------------------------------------------------------------
        //  constructor
        //
        public Logger(UInt32 verboseMode)
        {
            VerboseMode = verboseMode;

            logsPath = Path.Combine(CommandLine.getInstallDirectory(), "Logs") + Path.DirectorySeparatorChar;

            // File and folder names use the date at creation time, so a long-running service keeps
            // writing to the first day's files.
            this.logFilePathAndName      = logsPath + "StatusLog-" + DateTime.Now.Year + DateTime.Now.Month.ToString().PadLeft(2, '0') + DateTime.Now.Day.ToString().PadLeft(2, '0') + ".csv";
            this.reportFilePathAndName   = logsPath + "ReportLog.txt";
            this.dataLogFilePath         = logsPath + "DataLog-" + DateTime.Now.Year + DateTime.Now.Month.ToString().PadLeft(2, '0') + DateTime.Now.Day.ToString().PadLeft(2, '0') + Path.DirectorySeparatorChar;
            this.CANUsbLogFilePath       = logsPath + "CanUsbLog-" + DateTime.Now.Year + DateTime.Now.Month.ToString().PadLeft(2, '0') + DateTime.Now.Day.ToString().PadLeft(2, '0') + Path.DirectorySeparatorChar;

            // Runs before the locks are created, so it must not log.
            this.setLogDirectory();

            this.lockHandle_Log         = new Object();
            this.lockHandle_Report      = new Object();
            this.lockHandle_DataLog     = new Object();
            this.lockHandle_DataLogTime = new Object();
        }

        //-------------------------------------------------------------------------
        //  Seteup the log directory, and if anything goes wrong let the catch block handle it
        //
        public void setLogDirectory()
        {
            try
            {
                if (!Directory.Exists(logsPath))
                    Directory.CreateDirectory(logsPath);
                else
                {
                    // Directory creation or deletion errors are swallowed, and any later writes
                    // that fail are dropped in their own catch blocks.
                    if (((verboseMode & VerboseModeStates_DeleteLogOnStartUp) == VerboseModeStates_DeleteLogOnStartUp) && Directory.Exists(logsPath))
                    {
                        Directory.Delete(logsPath, true);
                        Directory.CreateDirectory(logsPath);
                    }
                }
            }
            catch (Exception ex)
            {
                ex.ToString();
            }
        }

        //-------------------------------------------------------------------------
        //  Write a error message in the log file.
        //      Surround with try-catch so an uneccessary system failure doesn't occur
        //
        public void TYPE_Error(String Message)
        {
            try
            {
                if ((verboseMode & VerboseModeStates_Error) == VerboseModeStates_Error)
                    writeMessage("ERROR", Message);
            }
            catch
            { }
        }

        //-------------------------------------------------------------------------
        //  Write a status message in the log file.
        //      Surround with try-catch so an uneccessary system failure doesn't occur
        //
        public void TYPE_Status(String Message)
        {
            try
            {
                if ((verboseMode & VerboseModeStates_Status) == VerboseModeStates_Status)
                    writeMessage("STATUS", Message);
            }
            catch
            { }
        }

        //-------------------------------------------------------------------------
        //  Write a thread message in the log file.
        //      Surround with try-catch so an uneccessary system failure doesn't occur
        //
        public void TYPE_Thread(String Message)
        {
            try
            {
                if ((verboseMode & VerboseModeStates_Thread) == VerboseModeStates_Thread)
                    writeMessage("THREAD", Message);
            }
            catch
            { }
        }

        //-------------------------------------------------------------------------
        //  Write a debug message in the log file.
        //
        public void TYPE_Debug(String Message)
        {
            try
            {
                if ((verboseMode & VerboseModeStates_Debug) == VerboseModeStates_Debug)
                    writeMessage("DEBUG", Message);
            }
            catch
            { }
        }

        //-------------------------------------------------------------------------
        //  Write a report to the report file, replacing the previous one.
        //      Surround with try-catch so an uneccessary system failure doesn't occur
        //
        public void TYPE_Report(String Message)
        {
            try
            {
                lock (lockHandle_Report)
                {
                    // FileMode.Create truncates the file, so the report file only ever holds the
                    // latest report; the seek to the end has no effect.
                    FileStream fs = new FileStream(reportFilePathAndName, FileMode.Create, FileAccess.Write);
                    StreamWriter sw = new StreamWriter(fs);
                    sw.BaseStream.Seek(0, SeekOrigin.End);
                    sw.Write(Message);
                    sw.Flush();
                    fs.Close();
                }
            }
            catch
            { }
        }

        //--------------------------------------------------------------------------
        //  Write a message to the log file, including a time stamp, message type, and verbose string
        //      Surround the function with try-catch so an uneccessary system failure doesn't occur
        //
        private void writeMessage(String type, String message)
        {
            try
            {
                FileStream fs;
                StreamWriter sw;

                message = ">" + DateTime.Now.TimeOfDay.ToString() + "," + type + "," + message + "\n";

                // Multi-threaded logger could be a problem, make sure only one write can be done at a time
                lock (lockHandle_Log)
                {
                    // The file is opened and closed for every message, so another process can read
                    // it between writes.
                    fs = new FileStream(logFilePathAndName, FileMode.Append, FileAccess.Write);
                    sw = new StreamWriter(fs);
                    sw.BaseStream.Seek(0, SeekOrigin.End);
                    sw.Write(message);
                    sw.Flush();
                    fs.Close();
                }
            }
            catch
            { }
        }


        //-------------------------------------------------------------------------
        //  Debug function to log data
        //
        public void TYPE_DataLog(String filename, Byte[] dataStream, int bytesRxed)
        {
            try
            {
                // if writing the data log is not enabled, return
                if ((verboseMode & VerboseModeStates_LogData) != VerboseModeStates_LogData)
                    return;

                // if the datalog directory does not exist then create it 
                if (!Directory.Exists(dataLogFilePath))
                    Directory.CreateDirectory(dataLogFilePath);

                // begin the log string with a time stamp
                String tempMsg;
                
                lock (lockHandle_DataLogTime)
                {
                    TimeSpan nowTime = DateTime.Now.TimeOfDay;
                    TimeSpan timeDiff = nowTime - lastDataLogTime;

                    // Comparing the text "00:00:00" catches only a gap of exactly zero; a blank
                    // column is written in that case.
                    if (timeDiff.ToString() == "00:00:00")
                        tempMsg = (">" + nowTime.ToString() + ",>                ,>$");
                    else
                        tempMsg = (">" + nowTime.ToString() + ",>"+ timeDiff.ToString() + ",>$");

                    // Shared with the CAN USB log, so each gap is measured from the last entry of
                    // either log.
                    lastDataLogTime = nowTime;
                }
                // Convert the number of bytes recieved into ASCII
                for (int i = 0; i < bytesRxed; i++)
                {
                    // dataStream must hold at least bytesRxed bytes.
                    tempMsg = tempMsg + dataStream[i].ToString("X2") + ",>$";
                }

                // Add the 16 bit value of bytes 6 and 7 to the log
                tempMsg = tempMsg + "," + ((dataStream[7] << 8) + dataStream[6]) + "\n";

                // Make sure two threads dont write to a file simutaneously
                lock (lockHandle_DataLog)
                {
                    // Writes one CSV per file name inside the dated data log folder.
                    FileStream fs = new FileStream(dataLogFilePath + filename + ".csv", FileMode.Append, FileAccess.Write);
                    StreamWriter sw = new StreamWriter(fs);
                    sw.Write(tempMsg);
                    sw.Flush();
                    fs.Close();
                }
            }
            catch
            { }
        }


        //-------------------------------------------------------------------------
        //  Debug function to log data
        //
        public void TYPE_DataCanUsbLog(String filename, CANUSB_Packet pkt)
        {
            try
            {
                // if writing the data log is not enabled, return
                if ((verboseMode & VerboseModeStates_LogCanUsbData) != VerboseModeStates_LogCanUsbData)
                    return;

                // if the datalog directory does not exist then create it 
                if (!Directory.Exists(CANUsbLogFilePath))
                    Directory.CreateDirectory(CANUsbLogFilePath);

                // begin the log string with a time stamp
                String tempMsg;
                
                lock (lockHandle_DataLogTime)
                {
                    TimeSpan nowTime = DateTime.Now.TimeOfDay;
                    TimeSpan timeDiff = nowTime - lastDataLogTime;

                    if (timeDiff.ToString() == "00:00:00")
                        tempMsg = (">" + nowTime.ToString() + ",>                ,>$");
                    else
                        tempMsg = (">" + nowTime.ToString() + ",>" + timeDiff.ToString() + ",>$");

                    lastDataLogTime = nowTime;
                }

                // Each field is written in hex with ",>$" between fields, the same as the data log
                // layout.
                tempMsg = tempMsg + pkt.ID.ToString("X4") + ",>$";
                tempMsg = tempMsg + pkt.TimeStamp.ToString("X4") + ",>$";
                tempMsg = tempMsg + pkt.Flags.ToString("X2") + ",>$";
                tempMsg = tempMsg + pkt.Length.ToString("X2") + ",>$";
                tempMsg = tempMsg + pkt.Data.ToString("X16") + ",>$\n";

                // Make sure two threads dont write to a file simutaneously
                lock (lockHandle_DataLog)
                {
                    // Unlike the data log, no ".csv" is added, so the file name given is used as
                    // is.
                    FileStream fs = new FileStream(CANUsbLogFilePath + filename, FileMode.Append, FileAccess.Write);
                    StreamWriter sw = new StreamWriter(fs);
                    sw.Write(tempMsg);
                    sw.Flush();
                    fs.Close();
                }
            }
            catch
            { }
        }
    }
}
