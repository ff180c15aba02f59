/*
 * Answers a log-pull request by zipping the installation's logs folder into its tmp folder,
 * turning the archive into a hex string and publishing it to RabbitMQ with the requesting
 * element's object ID and product name. LogPullerModuleMain drives the work, and ZipPreparationDB
 * returns the archive bytes. On failure ZipPreparationDB logs the error and returns null, and then
 * nothing is published.
 */
using ERA.model;
using Newtonsoft.Json;
using System;
using System.IO;
using System.IO.Compression;

namespace ERA.Core
{
    class LogPuller
    {
        ConfigManager cm;
        RabbitManager rbMq;

        public LogPuller(ConfigManager cm, RabbitManager rbMq)
        {
            this.cm = cm;
            this.rbMq = rbMq;
        }

        //ELEMENT CONTENT MANAGEMENT
        public void LogPullerModuleMain(SyncParameters modelElement)
        {
            cm.logger.log("DEBUG", "Start LogPullerModuleMain");

            string moduleName = modelElement.ProductName;

            int objectId = modelElement.ObjectID;
            // The archive is named after the product, e.g. ProductName 'X' gives XLogs.zip under
            // INSTALLATION_PATH\tmp. Writing it outside the logs folder keeps the archive out of
            // its own contents.
            String fileName = moduleName + "Logs.zip";
            String sourcePath = cm.INSTALLATION_PATH + "\\logs";
            String destinationPath = cm.INSTALLATION_PATH + "\\tmp" + "\\" + fileName;

            var zippedBytes = ZipPreparationDB(sourcePath, destinationPath);
            if (zippedBytes == null) //the error is logged by ZipPreparationDB and nothing is sent
            {
                return;
            }
            // BitConverter gives hyphen-separated pairs, so removing the hyphens leaves two
            // uppercase hex digits per byte, e.g. bytes 0x0A, 0xFF become '0AFF'.
            var dataHex = BitConverter.ToString(zippedBytes).Replace("-", "");

            var logPullerModel = new LogPullerModel()
            {
                ElementObjID = objectId,
                ModuleName = moduleName,
                BinContent = dataHex,
            };

            String message = JsonConvert.SerializeObject(logPullerModel);
            rbMq.Publish(message, cm.MQ_LOGPULLER_ROUTING_KEY, rbMq.publishChannelLogPuller);

            cm.logger.log("INFO", "SendToRabbitSyncParameter - syncParameter with stereotype: " + modelElement.Stereotype + " was sent to Rabbit");
        }

        private byte[] ZipPreparationDB(string startPath, string zipPath)
        {
            cm.logger.log("DEBUG", "Start ZipPreparationDB");

            try
            {
                // ZipFile.CreateFromDirectory throws when the destination file exists, so an
                // archive left by an earlier request is deleted first.
                if (File.Exists(zipPath))
                {
                    File.Delete(zipPath);
                    cm.logger.log("INFO", " Delete zip file from tmp");
                }

                ZipFile.CreateFromDirectory(startPath, zipPath);
                cm.logger.log("INFO", " New Zip file created in tmp");

                return File.ReadAllBytes(zipPath);
            }
            catch (Exception e)
            {
                cm.logger.log("ERROR", "Exception-ZipPreparationDB: " + e.Message + " | " + e.StackTrace + " [ " + e.GetType().ToString() + "]");
                return null;
            }
        }
    }

}
