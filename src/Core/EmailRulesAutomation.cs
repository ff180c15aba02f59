/*
 * Turns 'Email Rule' class elements stored in the t_object and t_objectproperties tables into
 * email messages published to RabbitMQ, and separately answers log-pull requests arriving on a
 * RabbitMQ queue. MainEmailRulesAutomation checks the license flag and opens a connection for
 * ProcessMailerElements. That method reads every active rule with its last-execution timestamp and
 * frequency, and passes the rules that are due to ProcessSingleMailer. ProcessSingleMailer loads
 * the rule's properties and runs the rule's SQL query. For each result row it fills #Column#
 * placeholders in the subject, body and optional update statement, publishes one message and runs
 * the update, and then UpdateMailerNextExecution stamps the rule's last execution time.
 * ReaderSyncConfiguration wires a consumer whose type-2 messages are handed to LogPuller.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Text;
using ERA.model;
using Newtonsoft.Json;
using RabbitMQ.Client;

namespace ERA.Core
{
    /// <summary>
    /// Holds only the injected configuration, RabbitMQ manager and LogPuller. The database manager
    /// is passed in per call, and each rule opens its own connections through it.
    /// </summary>
    internal class EmailRulesAutomation
    {
        ConfigManager cm;
        RabbitManager rbMQ;
        LogPuller lp;

        public EmailRulesAutomation(ConfigManager cm, RabbitManager rbMQ, LogPuller lp)
        {
            this.cm = cm;
            this.rbMQ = rbMQ;
            this.lp = lp;
        }

        /// <summary>
        /// Entry point for one pass over all rules. When cm.LICENSED is false nothing is read and
        /// only an error line is logged. The connection opened here is used only to list the rules,
        /// and the finally block closes it even if listing throws.
        /// </summary>
        public void MainEmailRulesAutomation(DatabaseManager dbm)
        {
            if (cm.LICENSED)
            {
                IDbConnection connection = dbm.GetDatabaseConnection(cm.DB_CONNECTION_STRING);
                cm.logger.log("DEBUG", "Database EA configured");

                try
                {
                    ProcessMailerElements(connection, dbm);
                }
                finally
                {
                    dbm.CloseConnection(connection);
                }
            }
            else
            {
                cm.logger.log("ERROR", "This computer is not licensed Please get a valid license at https://licencias.melrevan.com");
            }
        }

        /// <summary>
        /// The handler is attached before BasicConsume starts delivery, so no message arrives
        /// without it. With autoAck true the broker treats each message as acknowledged on
        /// delivery, so a message whose handling fails is logged and not delivered again.
        /// </summary>
        public void ReaderSyncConfiguration()
        {
            rbMQ.consumerLogPullerMessaging.Received += (model, msj) =>
            {
                cm.logger.log("INFO", "ReaderSyncConfiguration - Rabbit Received");
                byte[] body = msj.Body.ToArray();
                string message = Encoding.UTF8.GetString(body);
                try
                {
                    // The type is chosen by a plain substring test on the raw JSON, which must
                    // contain "MessageType":1 or "MessageType":2 with no space after the colon.
                    // Any other message is ignored without a log line. Type 1 is only deserialized
                    // and logged, while type 2 starts a log upload through LogPuller.
                    if (message.Contains("\"MessageType\":1"))
                    {
                        SyncConfiguration syncMessage = JsonConvert.DeserializeObject<SyncConfiguration>(message);
                        cm.logger.log("INFO", "ReaderSyncConfiguration - Stereotype: " + syncMessage.Stereotype + " and guid: " + syncMessage.Guid);
                    }
                    else if (message.Contains("\"MessageType\":2"))
                    {
                        SyncParameters syncParams = JsonConvert.DeserializeObject<SyncParameters>(message);
                        lp.LogPullerModuleMain(syncParams);
                    }
                }
                catch (JsonSerializationException e)
                {
                    cm.logger.log("ERROR", "ReaderSyncConfiguration: Incorrect Object Type: " + e);
                }
                catch (Exception e)
                {
                    // Catching every exception here keeps errors from the deserializer or from
                    // LogPuller inside the handler, so they end up only in the log.
                    cm.logger.log("ERROR", "ReaderSyncConfiguration-Exception: " + e);
                }
            };

            rbMQ.readChannelLogPullerMessaging.BasicConsume(queue: cm.MQ_LOGPULLER_MESSAGING_QUEUE_NAME, autoAck: true, consumer: rbMQ.consumerLogPullerMessaging);
        }

        /// <summary>
        /// The query joins the three property rows as inner joins. An element is listed only when
        /// 'Is active' equals 'True' and it also has both a 'Last execution at' and a 'Frequency
        /// check in minutes' property row. A NULL value in those rows is kept, but a missing row
        /// drops the element. Any exception in this method, including one raised while processing a
        /// single rule, is logged once and ends the pass for the rules not yet handled.
        /// </summary>
        public void ProcessMailerElements(IDbConnection connection, DatabaseManager dbm)
        {
            // get all email elements : 

            string queryEmailElements = "SELECT e.ea_guid,e.Object_ID,e.Name, tv2.Value lastExec , tv3.Value freqInMinutes FROM t_object e,t_objectproperties tv1, t_objectproperties tv2, t_objectproperties tv3 WHERE e.Stereotype = 'Email Rule' AND e.Object_Type = 'Class' AND tv1.Object_ID = e.Object_ID AND tv1.Property = 'Is active' AND tv1.Value = 'True' AND tv2.Object_ID = e.Object_ID AND tv2.Property = 'Last execution at' AND tv3.Object_ID = e.Object_ID AND tv3.Property = 'Frequency check in minutes'";

            try
            {
                IDataReader r = dbm.ExecuteQuery(connection, queryEmailElements);

                // Five parallel lists hold one entry per result row, and the same index refers to
                // the same rule in all of them. NULL last-execution or frequency values are stored
                // as empty strings.
                List<String> EmailMessageElementsGuid = new List<String>();
                List<Int32> EmailMessageElementsObjectId = new List<Int32>();
                List<String> EmailMessageElementsNames = new List<String>();
                List<String> EmailMessageElementsLastExec = new List<String>();
                List<String> EmailMessageElementsFreqMin = new List<String>();

                if (r != null)
                {
                    while (r.Read())
                    {
                        EmailMessageElementsGuid.Add(r.GetString(0));
                        EmailMessageElementsObjectId.Add(r.GetInt32(1));
                        EmailMessageElementsNames.Add(r.GetString(2));
                        if (!r.IsDBNull(3))
                        {
                            EmailMessageElementsLastExec.Add(r.GetString(3));
                        }
                        else
                        {
                            EmailMessageElementsLastExec.Add("");
                        }
                        if (!r.IsDBNull(4))
                        {
                            EmailMessageElementsFreqMin.Add(r.GetString(4));
                        }
                        else
                        {
                            EmailMessageElementsFreqMin.Add("");
                        }
                    }
                }
                // All rows are copied into the lists and the reader is closed before any rule is
                // processed, so the listing connection carries no open reader during processing.
                r.Close();
                cm.logger.log("INFO", "There are: " + EmailMessageElementsGuid.Count + " active Email Rules elements ");
                // Due check per rule. An empty last execution sets lastExec to now, and
                // currentDate is read afterwards, so lastExec <= currentDate holds and the rule
                // runs at once. Otherwise the frequency is added, e.g. last execution 10:00 plus
                // '30' gives 10:30, which runs at 10:45 but reaches the else branch at 10:15.
                for (int i = 0; i < EmailMessageElementsGuid.Count; i++)
                {
                    DateTime lastExec;
                    if (EmailMessageElementsLastExec[i] == "")
                    {
                        lastExec = DateTime.Now; //init with today's date for default
                    }
                    else
                    {
                        // Parsed with the same DEFAULT_TIMESTAMP_FORMAT that
                        // UpdateMailerNextExecution writes with. A value in another format throws
                        // FormatException, which the outer catch logs, ending the pass.
                        lastExec = DateTime.ParseExact(EmailMessageElementsLastExec[i], cm.DEFAULT_TIMESTAMP_FORMAT, CultureInfo.InvariantCulture);
                    }
                    DateTime currentDate = DateTime.Now;
                    //comparison to add last execution + frequency and checking it's lower than now
                    if (EmailMessageElementsLastExec[i] != null && EmailMessageElementsLastExec[i] != "")
                    {
                        // With an empty frequency nothing is added, so a rule whose last execution
                        // is already past is processed on every pass while the error is logged.
                        if (EmailMessageElementsFreqMin[i] != "")
                        {
                            lastExec = lastExec.AddMinutes(Convert.ToDouble(EmailMessageElementsFreqMin[i]));
                        }
                        else
                        {
                            cm.logger.log("ERROR", "Please fill 'Frequency check in minutes' for email rules element: " + EmailMessageElementsNames[i]);
                        }
                    }

                    // The else branch is reached whenever last execution plus frequency is still
                    // later than now. The rule is then skipped for this pass and checked again on
                    // the next one.
                    if (lastExec <= currentDate) //there are some elements that's time to check
                    {
                        ProcessSingleMailer(EmailMessageElementsGuid[i], EmailMessageElementsNames[i], EmailMessageElementsObjectId[i], dbm);
                    }
                    else
                    {
                        cm.logger.log("ERROR", "'Last execution' in element:" + EmailMessageElementsNames[i] + " is greater than the current date please correct the value to sync element");
                    }
                }
            }
            catch (Exception e)
            {
                cm.logger.log("ERROR", "ProcessMailerElements: " + e.ToString());
            }
        }

        /// <summary>
        /// Handles one due rule on its own connection, which the finally block closes. The rule's
        /// settings come from its t_objectproperties rows, read by property name, and the rest of
        /// the work depends on which of them are present.
        /// </summary>
        private void ProcessSingleMailer(String guid, String mailerName, Int32 objectId, DatabaseManager dbm)
        {
            cm.logger.log("INFO", String.Format("Processing mailer: {0} - guid: {1} - objectId{2}", mailerName, guid, objectId));
            IDbConnection connection = dbm.GetDatabaseConnection(cm.DB_CONNECTION_STRING);
            try
            {

                // definitions
                string customBCCColumnName = null;
                string customCCColumnName = null;
                string customTOColumnName = null;
                string diagramsToAttachColumn = null;
                string customFromEmail = null;
                string customFromName = null;
                string defaultBCC = null;
                string defaultCC = null;
                string defaultTO = null;
                string subject = null;
                string body = null;
                string sqlQuery = null;
                string sqlUpdate = null;
                string[] attachDiagrams = null;

                //get all elements
                string queryEmailDetails = "SELECT Property,Value,Notes FROM t_objectproperties WHERE Object_ID = " + objectId.ToString();

                // One message object is reused for every row. Its fields are overwritten each time
                // and it is serialized at once in SendEmailToRabbit, so earlier messages are not
                // affected.
                EmailMessage emailMessage = new EmailMessage();

                cm.logger.log("DEBUG", "query: '" + queryEmailDetails + "'");
                // Short settings are read from the Value column and the long texts (HTML body, SQL
                // query, SQL update) from Notes. NULLs become empty strings, and empty entries
                // leave the setting null. Unknown names are ignored, and a repeated name keeps the
                // last row's text.
                IDataReader r = dbm.ExecuteQuery(connection, queryEmailDetails);

                if (r != null)
                {
                    while (r.Read())
                    {

                        string name = (r.IsDBNull(0)) ? "" : r.GetString(0);
                        string value = (r.IsDBNull(1)) ? "" : r.GetString(1);
                        string notes = (r.IsDBNull(2)) ? "" : r.GetString(2);

                        cm.logger.log("DEBUG", "name: " + name + " - value: " + value + " - notes: " + notes);
                        if (!value.Equals("") && name != null)
                        {
                            switch (name)
                            {
                                case "Column containing BCC":
                                    customBCCColumnName = value;
                                    break;
                                case "Column containing CC":
                                    customCCColumnName = value;
                                    break;
                                case "Column containing TO":
                                    customTOColumnName = value;
                                    break;
                                case "Columns containing diagrams to attach":
                                    diagramsToAttachColumn = value;
                                    break;
                                case "Custom from email":
                                    customFromEmail = value;
                                    break;
                                case "Custom from name":
                                    customFromName = value;
                                    break;
                                case "Default BCC":
                                    defaultBCC = value;
                                    break;
                                case "Default CC":
                                    defaultCC = value;
                                    break;
                                case "Default TO":
                                    defaultTO = value;
                                    break;
                                case "Email subject":
                                    subject = value;
                                    break;
                            }
                        }
                        if (!notes.Equals(""))
                        {
                            switch (name)
                            {
                                case "Email HTML body":
                                    body = notes;
                                    break;
                                case "SQL query":
                                    sqlQuery = notes;
                                    break;
                                case "SQL update":
                                    sqlUpdate = notes;
                                    break;
                            }
                        }
                    }
                    // The attach setting is a comma list of column names, e.g. 'DiagA, DiagB'
                    // becomes DiagA and DiagB after trimming. These names are matched later
                    // against the result columns.
                    if (diagramsToAttachColumn != null)
                    {
                        attachDiagrams = diagramsToAttachColumn.Split(',');
                        for (int i = 0; i < attachDiagrams.Length; i++)
                        {
                            attachDiagrams[i] = attachDiagrams[i].Trim();
                        }
                    }
                }
                r.Close();

                // An email is built only when the SQL query, HTML body, subject and at least one
                // of Default TO or Column containing TO are set. Otherwise an error is logged,
                // nothing is sent and 'Last execution at' is not updated, so the rule stays due on
                // the next pass.
                if (sqlQuery != null)
                {
                    cm.logger.log("DEBUG", "sqlQuery: '" + sqlQuery + "'");
                    if (body != null && subject != null)
                    {
                        if (defaultTO != null || customTOColumnName != null)
                        {
                            // The properties reader was closed above, so the same connection can
                            // run the rule's query. This reader stays open across the row loop and
                            // is closed only after the stamp.
                            r = dbm.ExecuteQuery(connection, sqlQuery);

                            if (r != null)
                            {
                                // Column names are taken once from the schema in ordinal order, so
                                // schemaNames[i] names the column read with index i below.
                                DataTable schema = r.GetSchemaTable();
                                //List of column names
                                List<String> schemaNames = new List<String>();
                                foreach (DataRow column in schema.Rows)
                                {
                                    schemaNames.Add((String)column["ColumnName"]);
                                }

                                while (r.Read())
                                {
                                    //replace parameters, loop the columns, and replace in every cell
                                    string currentSchemaName;
                                    String tmpValue;

                                    string tmpSendTo = null;
                                    string tmpSendCc = null;
                                    string tmpSendBcc = null;

                                    // Each row starts from the unreplaced templates, so values
                                    // from one row never carry into the next.
                                    String tmpSubject = subject;
                                    String tmpBody = body;
                                    String tmpSQLUpdate = sqlUpdate;
                                    Dictionary<string, object> updateParameters = new Dictionary<string, object>();
                                    List<string> diagramsToAttach = new List<string>();

                                    List<string> toList = new List<string>();
                                    List<string> ccList = new List<string>();
                                    List<string> bccList = new List<string>();

                                    //add default to list, cc and bcc if applicable
                                    if (defaultTO != null) { toList.Add(defaultTO); }
                                    // Default recipients go first, and the row's own TO, CC and
                                    // BCC values are appended after the column loop, giving at
                                    // most two entries per list.
                                    if (defaultCC != null) { ccList.Add(defaultCC); }
                                    if (defaultBCC != null) { bccList.Add(defaultBCC); }

                                    for (int i = 0; i < schemaNames.Count; i++)
                                    {
                                        currentSchemaName = schemaNames[i];

                                        // Each cell becomes text for the placeholders. NULL dates,
                                        // strings and other types become an empty string, and NULL
                                        // Int32 and Int64 become '0'. Non-null dates are formatted
                                        // by DateTime.ToString with the current culture.
                                        Type fieldDataType = r.GetFieldType(i);

                                        switch (Type.GetTypeCode(fieldDataType))
                                        {
                                            case TypeCode.DateTime: //DATE
                                                tmpValue = (r.IsDBNull(i)) ? "" : r.GetDateTime(i).ToString(); //guardar vacio si es null
                                                break;
                                            case TypeCode.String: //VARCHAR, TEXT
                                                tmpValue = (r.IsDBNull(i)) ? "" : r.GetString(i);//guardar vacio si es null
                                                break;
                                            case TypeCode.Int64: //BIGINT
                                                tmpValue = (r.IsDBNull(i)) ? "0" : r.GetInt64(i).ToString(); //guardar 0 si es null
                                                break;
                                            case TypeCode.Int32: //NUMBER
                                                tmpValue = (r.IsDBNull(i)) ? "0" : r.GetInt32(i).ToString(); //guardar 0 si es null
                                                break;
                                            default: tmpValue = (r.IsDBNull(i)) ? "" : r.GetValue(i).ToString(); break; //DECIMAL, DOUBLE, BOOLEAN...; guardar vacio si es null
                                        }

                                        // Every '#Column#' in the subject and body is replaced,
                                        // case-sensitively, e.g. 'Order #Id# ready' with Id 42
                                        // becomes 'Order 42 ready'. A template that does not name
                                        // the column is left unchanged.
                                        tmpSubject = ReplaceParameter(tmpSubject, currentSchemaName, tmpValue);
                                        tmpBody = ReplaceParameter(tmpBody, currentSchemaName, tmpValue);

                                        //the row's value reaches the update as a parameter, '#Column#' as well as #Column#
                                        if (sqlUpdate != null && tmpSQLUpdate.Contains("#" + currentSchemaName + "#"))
                                        {
                                            // For a column named in the update, the quoted form
                                            // '#Col#' is replaced first and then the bare form,
                                            // both by a parameter named from the column index. For
                                            // example, WHERE id = '#Id#' with Id at index 0
                                            // becomes WHERE id = @p0, or :p0 for ORACLE. The raw
                                            // cell value is passed rather than its text form, and
                                            // index-based names keep the dictionary keys unique.
                                            string updateParameterName = (cm.DB_SQL_ENGINE == "ORACLE" ? ":p" : "@p") + i;
                                            tmpSQLUpdate = ReplaceParameter(tmpSQLUpdate.Replace("'#" + currentSchemaName + "#'", updateParameterName), currentSchemaName, updateParameterName);
                                            updateParameters.Add(updateParameterName, r.GetValue(i));
                                        }

                                        //get to, cc and bcc
                                        if (currentSchemaName.Equals(customTOColumnName))
                                        {
                                            // The else-if chain lets a column fill only one of TO,
                                            // CC and BCC, checked in that order. A null column
                                            // setting never matches.
                                            tmpSendTo = tmpValue;
                                        }
                                        else if (currentSchemaName.Equals(customCCColumnName))
                                        {
                                            tmpSendCc = tmpValue;
                                        }
                                        else if (currentSchemaName.Equals(customBCCColumnName))
                                        {
                                            tmpSendBcc = tmpValue;
                                        }
                                        //diagrams to attach
                                        if (diagramsToAttachColumn != null)
                                        {
                                            // The text value of every column listed in the attach
                                            // setting is added, including an empty string when the
                                            // cell is NULL.
                                            for (int j = 0; j < attachDiagrams.Length; j++)
                                            {
                                                if (currentSchemaName.Equals(attachDiagrams[j]))
                                                {
                                                    diagramsToAttach.Add(tmpValue);
                                                }
                                            }
                                        }
                                    }

                                    //add custom to list, cc and bcc if applicable
                                    if (tmpSendTo != null) { toList.Add(tmpSendTo); }
                                    if (tmpSendCc != null) { ccList.Add(tmpSendCc); }
                                    if (tmpSendBcc != null) { bccList.Add(tmpSendBcc); }
                                    //send email RABBIT

                                    //Create message object
                                    try
                                    {
                                        emailMessage.FromEmail = customFromEmail;
                                        emailMessage.FromName = customFromName;
                                        emailMessage.ToList = toList;
                                        emailMessage.CcList = ccList;
                                        emailMessage.BccList = bccList;
                                        emailMessage.Subject = tmpSubject;
                                        emailMessage.HtmlMsg = tmpBody;
                                        emailMessage.GuidDiagrams = diagramsToAttach;

                                        // A FormatException here only skips this row's email and
                                        // is logged with the sender and recipient fields; the
                                        // update below still runs. Other exceptions leave this
                                        // method and end the pass in ProcessMailerElements.
                                        SendEmailToRabbit(emailMessage);
                                    }
                                    catch (FormatException e)
                                    {
                                        cm.logger.log("ERROR", "Format exception: customFromEmail=" + customFromEmail + "; customFromName=" + customFromName + "; toList=" + String.Join(",", toList) + "; ccList=" + String.Join(",", ccList) + "; bccList=" + String.Join(",", bccList));
                                        cm.logger.log("ERROR", e.Message);
                                    }

                                    //Execute SQL Update Query                            
                                    if (sqlUpdate != null)
                                    {
                                        try
                                        {
                                            // The update runs on a fresh connection that is
                                            // disposed after each row, because the main connection
                                            // still has the query reader open. A failed update is
                                            // logged and the next row continues.
                                            using (IDbConnection updateConnection = dbm.GetDatabaseConnection(cm.DB_CONNECTION_STRING))
                                            {
                                                dbm.ExecuteNonQueryWithParams(updateConnection, tmpSQLUpdate, updateParameters); //we don't want to worry update result
                                            }
                                        }
                                        catch (Exception e)
                                        {
                                            cm.logger.log("ERROR", "Executing SQL Update. Ignored and continued: " + tmpSQLUpdate + ": " + e.Message);
                                        }
                                    }


                                }
                            }
                            //update Last execution for CHECKED elements
                            UpdateMailerNextExecution(objectId, dbm);
                            // UpdateMailerNextExecution uses its own connection, so the stamp is
                            // written while this reader is still open, and also when the query
                            // returned no rows.
                            r.Close();
                        }
                        else
                        {
                            //Default TO and Column containing TO are empty for Message -> different error 
                            cm.logger.log("ERROR", "ProcessMailerElements: Please fill 'Default TO' or 'Column containing TO' attributes in Message module to send the email for:'" + mailerName + "' Email Rule object");

                        }
                    }
                    else
                    {
                        // Reached when the HTML body or the subject is missing.
                        cm.logger.log("ERROR", "ProcessMailerElements: Please fill all attributes in Message module to send the email for:'" + mailerName + "' Email Rule object");
                    }
                }
                else
                {
                    //Parameter SQL query can not be empty for Module EmailSending
                    cm.logger.log("ERROR", "Parameter 'SQL query' can not be empty for EmailConfig element: " + mailerName);
                }
            }
            finally
            {
                dbm.CloseConnection(connection);
            }
        }
        /// <summary>
        /// Stamps 'Last execution at' with the current time in DEFAULT_TIMESTAMP_FORMAT, so the
        /// next due time counts from when processing ended. For example, a 30-minute rule finished
        /// at 10:47 is next due at 11:17. Errors are logged and not rethrown.
        /// </summary>
        private void UpdateMailerNextExecution(Int32 elementObjectId, DatabaseManager dbm)
        {
            try
            {
                IDbConnection connection = dbm.GetDatabaseConnection(cm.DB_CONNECTION_STRING);

                string today = DateTime.Now.ToString(cm.DEFAULT_TIMESTAMP_FORMAT);
                
                string queryUpdateNextExecution = "UPDATE t_objectproperties SET Value = '" + today + "' WHERE Object_ID = " + elementObjectId.ToString() + " AND Property = 'Last execution at'";

                cm.logger.log("INFO", "Updating next execution to: " + today);
                dbm.ExecuteNonQuery(connection, queryUpdateNextExecution);

                dbm.CloseConnection(connection);
            }
            catch (Exception e)
            {
                cm.logger.log("ERROR", e.ToString());
            }

        }
        /// <summary>
        /// Serializes the message to JSON and publishes it on the messaging channel with the
        /// configured routing key. The whole JSON text is also logged at INFO.
        /// </summary>
        private void SendEmailToRabbit(EmailMessage emailMessage)
        {
            string message = JsonConvert.SerializeObject(emailMessage);
            rbMQ.Publish(message, cm.MQ_MESSAGING_ROUTING_KEY, rbMQ.publishChannelMessaging);
            cm.logger.log("INFO", "SendGuidToSync: send to RabbitMQ: " + message);
        }

        /// <summary>
        /// Replaces every '#name#' in original with the value. If any argument is null it logs an
        /// error and returns null, so a null template stays null for the remaining columns.
        /// </summary>
        private string ReplaceParameter(string original, string parameterName, string parameterValue)
        {
            if (original != null && parameterName != null && parameterValue != null)
            {
                return original.Replace("#" + parameterName + "#", parameterValue);
            }
            else
            {
                cm.logger.log("ERROR", "ReplaceParameter: thera are null values, parameter cannot be replaced");
                return null;
            }
        }

    }
}
