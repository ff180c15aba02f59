/*
 * Appends level-filtered, version-tagged, timestamped lines to one log file per day in logFolder,
 * and can delete old files there. The constructor stores the settings and writes a warning line
 * when LOGGER_LEVEL is not one of ERROR, INFO, DEBUG or OFF.
 */
using System;
using System.IO;

namespace ERA.Core
{
    public class Logger
    {
        string logFolder;
        string DELETE_OLDER_THAN_DAYS;
        string VERSION;
        string LOGGER_LEVEL;
        //Logger initializer

        public Logger(string logFolder, string DELETE_OLDER_THAN_DAYS, string VERSION, string LOGGER_LEVEL)
        {
            this.logFolder = logFolder;
            this.DELETE_OLDER_THAN_DAYS = DELETE_OLDER_THAN_DAYS;
            this.VERSION = VERSION;
            this.LOGGER_LEVEL = LOGGER_LEVEL;

            MessageLoggerlevel();
        }

        //Create or write logs
        public void log(string logType, string textToLog, int counter = 0)
        {
            try
            {
                // logFolder is concatenated without a separator, so it must end with one for the
                // file to land inside it. The file name follows the pattern log-yyyy-MM-dd.log.
                string fileNameLog = logFolder + @"log-" + DateTime.Now.ToString("yyyy-MM-dd") + ".log";

                // ERROR writes only ERROR lines, INFO writes ERROR and INFO lines, and DEBUG
                // writes every type. OFF or an unknown level writes nothing.
                if (LOGGER_LEVEL == "ERROR" && logType == "ERROR" ||
                    LOGGER_LEVEL == "INFO" && (logType == "ERROR" || logType == "INFO") ||
                    LOGGER_LEVEL == "DEBUG")

                {
                    using (StreamWriter fileWriter = new StreamWriter(fileNameLog, true))
                    {
                        fileWriter.WriteLine("V." + VERSION + " " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + "[" + logType + "]: " + textToLog);
                        fileWriter.Close();
                    }
                }

            }
            catch (IOException)
            {
                // An IOException, such as the file being held by another writer, retries with
                // counter + 1 up to counter 10. That allows at most 11 attempts, after which the
                // line is dropped. Other exceptions reach the caller.
                if (counter < 10)//It is something absolutely erratic. If it fails more than 10 times in a row, data is lost.
                {
                    log(logType, textToLog, counter + 1);
                }
            }

        }

        //Delete logs
        public void deleteOlder()
        {
            string[] files = Directory.GetFiles(logFolder);
            foreach (string file in files)
            {
                FileInfo fi = new FileInfo(file);
                // Every file in the folder counts, whatever its name, e.g. a setting of '7'
                // deletes files created more than seven days before now. A non-integer setting
                // makes int.Parse throw.
                if (fi.CreationTime < DateTime.Now.AddDays(-int.Parse(DELETE_OLDER_THAN_DAYS)))//Remove the extra days
                    fi.Delete();
            }
        }

        //Write and define warning level
        void MessageLoggerlevel()
        {
            string fileNameLog = logFolder + @"log-" + DateTime.Now.ToString("yyyy-MM-dd") + ".log";
            // This warning line is written regardless of the level filter.
            if (LOGGER_LEVEL != "ERROR" && LOGGER_LEVEL != "INFO" && LOGGER_LEVEL != "DEBUG" && LOGGER_LEVEL != "OFF")
            {
                using (StreamWriter fileWriter = new StreamWriter(fileNameLog, true))
                {
                    fileWriter.WriteLine("V." + VERSION + " " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + " [ERROR]: The attribute \"LOGGER_LEVEL\" in the .config is not valid");
                    fileWriter.Close();
                }
            }
        }


    }
}
