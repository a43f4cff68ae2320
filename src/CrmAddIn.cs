/*
 * Scheduled task add-in that moves data in both directions between Dynamicweb and a CRM web
 * service, driven by the parameter properties below. Run first optionally exports per-recipient
 * email marketing statistics as CRM activities. It creates new activities or updates open ones,
 * matched by a generated key. It then optionally fetches CRM contacts, turns them and their
 * account data into XML, and feeds that XML to an XML-to-user integration job. Both steps build
 * jobs from XML files in the integration jobs folder, log to timestamped files and raise a
 * job-finished notification, and Run merges their results into one mail.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Xml;
using System.Text;
using System.IO;
using System.Net;

using Dynamicweb.DataIntegration.Integration;
using Dynamicweb.DataIntegration.Providers.XmlProvider;
using Dynamicweb.DataIntegration.Providers.UserProvider;
using Dynamicweb.Core;
using Dynamicweb.Core.Helpers;
using Dynamicweb.DataIntegration.Providers.CRMProvider;
using Dynamicweb.DataProcessing;
using Dynamicweb.DataIntegration;
using Dynamicweb.Forms;

using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.WebServiceClient;
using System.ServiceModel.Description;
using CrmIntegration.Helpers;

using Dynamicweb.Extensibility.Editors;
using Dynamicweb.DataIntegration.ProviderHelpers;

namespace CrmIntegration
{
    /// <summary>
    /// Registered as an add-in under a fixed name. Through IDropDownOptions, the drop-down
    /// parameters get their choices from GetOptions, keyed by the parameter name string.
    /// </summary>
    [Dynamicweb.Extensibility.AddIns.AddInNameAttribute("Crm AddIn")]
    [Dynamicweb.Extensibility.AddIns.AddInLabelAttribute("Crm AddIn")]
    [Dynamicweb.Extensibility.AddIns.AddInDescriptionAttribute("Crm AddIn")]
    [Dynamicweb.Extensibility.AddIns.AddInIgnoreAttribute(false)]
    public class CrmAddIn : BatchIntegrationScheduledTaskAddin, IDropDownOptions
    {
        /// <summary>
        /// Each connector call parses this into a new Uri, so it has to be an absolute URI whenever
        /// either step runs.
        /// </summary>
        [Dynamicweb.Extensibility.AddIns.AddInParameter("Crm web service url")]
        [Dynamicweb.Extensibility.AddIns.AddInParameterEditor(typeof(TextParameterEditor), "inputClass=NewUIinput;")]
        public string WebServiceUrl { get; set; }

        [Dynamicweb.Extensibility.AddIns.AddInParameter("User name")]
        [Dynamicweb.Extensibility.AddIns.AddInParameterEditor(typeof(TextParameterEditor), "inputClass=NewUIinput;")]
        public string UserName { get; set; }

        /// <summary>
        /// Chooses the credential kind in ClientCredentials: empty means plain user name and
        /// password credentials, and any value means Windows credentials in that domain.
        /// </summary>
        [Dynamicweb.Extensibility.AddIns.AddInParameter("Domain")]
        [Dynamicweb.Extensibility.AddIns.AddInParameterEditor(typeof(TextParameterEditor), "inputClass=NewUIinput;")]
        public string Domain { get; set; }

        [Dynamicweb.Extensibility.AddIns.AddInParameter("Password")]
        [Dynamicweb.Extensibility.AddIns.AddInParameterEditor(typeof(TextParameterEditor), "inputClass=NewUIinput;password=true;")]
        public string Password { get; set; }

        /// <summary>
        /// Comma-separated CRM contact attribute names. They select which attributes GetContacts
        /// returns, and the same list goes to the XML formatter for the import.
        /// </summary>
        [Dynamicweb.Extensibility.AddIns.AddInParameter("Contact columns(comma separated)")]
        [Dynamicweb.Extensibility.AddIns.AddInParameterEditor(typeof(TextParameterEditor), "inputClass=NewUIinput;TextArea=True;style=height:120px;")]
        public string ContactsColumns { get; set; }

        /// <summary>
        /// Job file name without ".xml"; empty skips the import in Run. With ';' replaced by "--",
        /// it also starts the import log file name.
        /// </summary>
        [Dynamicweb.Extensibility.AddIns.AddInParameter("Users import activity")]
        [Dynamicweb.Extensibility.AddIns.AddInParameterEditor(typeof(DropDownParameterEditor), "NewGUI=true;")]
        public string UsersImportActivity { get; set; }

        /// <summary>
        /// ImportUsers strips the "GRP_" prefix before handing this to the XML formatter.
        /// </summary>
        [Dynamicweb.Extensibility.AddIns.AddInParameter("Destination group")]
        [Dynamicweb.Extensibility.AddIns.AddInParameterEditor(typeof(UserGroupParameterEditor), "")]
        public string DestinationFolder { get; set; }

        /// <summary>
        /// The export runs only when this flag is on and MarketingExportActivity names a job.
        /// </summary>
        [Dynamicweb.Extensibility.AddIns.AddInParameter("Export emails to CRM")]
        [Dynamicweb.Extensibility.AddIns.AddInParameterEditor(typeof(YesNoParameterEditor), "")]
        public bool ExportEmailsToCRM { get; set; }

        /// <summary>
        /// Job whose source must be a CRMProvider; that provider supplies the email statistics and
        /// records their export dates.
        /// </summary>
        [Dynamicweb.Extensibility.AddIns.AddInParameter("Export emails information activity")]
        [Dynamicweb.Extensibility.AddIns.AddInParameterEditor(typeof(DropDownParameterEditor), "NewGUI=true;")]
        public string MarketingExportActivity { get; set; }

        [Dynamicweb.Extensibility.AddIns.AddInParameter("Email Allowed Consent Activity")]
        [Dynamicweb.Extensibility.AddIns.AddInParameterEditor(typeof(DropDownParameterEditor), "NewGUI=true;")]
        public string EmailAllowedConsentActivity { get; set; }

        [Dynamicweb.Extensibility.AddIns.AddInParameter("Forms for editors: Subject download field id")]
        [Dynamicweb.Extensibility.AddIns.AddInParameterEditor(typeof(TextParameterEditor), "inputClass=NewUIinput;")]
        public string SubjectDownloadId { get; set; }

        [Dynamicweb.Extensibility.AddIns.AddInParameter("Forms for editors: Subject download timestamp")]
        [Dynamicweb.Extensibility.AddIns.AddInParameterEditor(typeof(TextParameterEditor), "inputClass=NewUIinput;")]
        public string DownloadTimestampId { get; set; }

        /// <summary>
        /// Drop-down filled with form IDs and names by GetOptions.
        /// </summary>
        [Dynamicweb.Extensibility.AddIns.AddInParameter("Forms for editors: Register new user for CRM")]
        [Dynamicweb.Extensibility.AddIns.AddInParameterEditor(typeof(DropDownParameterEditor), "inputClass=NewUIinput;")]
        public string RegisterNewUserForm { get; set; }

        /// <summary>
        /// A new credentials object is built on every read, so parameter changes take effect on the
        /// next connector call.
        /// </summary>
        internal ClientCredentials ClientCredentials
        {
            get
            {
                ClientCredentials credentials = new ClientCredentials();
                // No domain means the CRM is reached with user name and password credentials.
                if (string.IsNullOrEmpty(Domain))
                {
                    credentials.UserName.UserName = UserName;
                    credentials.UserName.Password = Password;
                }
                else
                {
                    // With a domain, the same user name and password become a Windows network
                    // credential.
                    credentials.Windows.ClientCredential = new NetworkCredential(UserName, Password, Domain);
                }
                return credentials;
            }
        }
        /// <summary>
        /// Splits on commas and trims each entry, e.g. "firstname, lastname ,emailaddress1" gives
        /// ["firstname", "lastname", "emailaddress1"].
        /// </summary>
        private List<string> ContactColumnsList => ContactsColumns.Split(',').Select(c => c.Trim()).ToList();

        /// <summary>
        /// Runs the export and then the import, each optional. res tracks overall success and
        /// errorMessage collects text. An exception thrown by either step lands in the catch, and
        /// the finally block then chooses the mail and the log file to attach.
        /// </summary>
        public override bool Run()
        {
            SetupLogging();
            bool res = true;

            // Path the finally block reads and attaches; it remains empty when neither step
            // assigns it.
            string logFileForMarketingExport = string.Empty;
            string errorMessage = string.Empty;
            try
            {
                // Export marketing info to CRM
                if (!string.IsNullOrEmpty(MarketingExportActivity) && ExportEmailsToCRM)
                {
                    // Name is the activity with ';' turned into "--", followed by a timestamp down
                    // to 100-nanosecond ticks (the F specifiers drop trailing zeros), so each run
                    // gets its own file.
                    logFileForMarketingExport = HttpContext.Current.Server.MapPath("/Files/System/Log/DataIntegration/" + MarketingExportActivity.Replace(";", "--") + DateTime.Now.ToString("yyyyMMdd-HHmmssFFFFFFF") + ".log");

                    // Since the activity is set here, false means the export caught an exception,
                    // whose message comes back in errorMessage.
                    res = ExportMarketingInfoToCRM(logFileForMarketingExport, out errorMessage);
                }
                 
                // Import users from CRM
                if (!string.IsNullOrEmpty(UsersImportActivity))
                {
                    Logger.Log("Start getting contacts from Crm");
                    // Contacts are fetched with only the configured columns.
                    var contacts = CrmConnector.GetContacts(new Uri(WebServiceUrl), ClientCredentials, ContactColumnsList);
                    Logger.Log("Finish getting contacts from Crm");
                    // A null or empty result skips the import; the task can still end with a
                    // success mail.
                    if (contacts != null && contacts.Entities != null && contacts.Entities.Count() > 0)
                    {
                        string errors = string.Empty;

                        // The finally block reads and attaches the import log in place of the
                        // export log only when the export has not failed.
                        var logFileForUsersImport = HttpContext.Current.Server.MapPath("/Files/System/Log/DataIntegration/" + UsersImportActivity.Replace(";", "--") + DateTime.Now.ToString("yyyyMMdd-HHmmssFFFFFFF") + ".log");
                        if (res) logFileForMarketingExport = logFileForUsersImport;
                        // A misconfigured job makes ImportUsers throw, which skips the lines below
                        // and goes to the catch.
                        var result = ImportUsers(contacts, logFileForUsersImport, out errors);
                        // Keeps an earlier export failure: only when the export succeeded does the
                        // import result decide res.
                        res = res ? result : res;

                        // Export and import error texts are joined by a newline, e.g. "E1" and
                        // "E2" give "E1", newline, "E2".
                        errorMessage = string.IsNullOrEmpty(errorMessage) ? errors : $"{errorMessage}{Environment.NewLine}{errors}";
                    }
                    else
                    {
                        Logger.Log("No Crm users to import");
                    }
                    contacts = null;
                }
            }
            catch (Exception e)
            {
                // Thrown configuration errors end here with res unchanged; the finally block then
                // turns the non-empty message into a failure.
                errorMessage = e.Message;
            }
            finally
            {
                // A step that reported failure itself has written its error to the log, so the
                // mail body is that log file's content.
                if (!res)
                {
                    string content = File.ReadAllText(logFileForMarketingExport, Encoding.UTF8);
                    SendMail(content, Dynamicweb.Content.Files.Information.MessageType.Error);
                }
                else if(errorMessage != "")
                {
                    // A collected message without a reported failure, such as a thrown provider
                    // mismatch, still marks the task as failed.
                    res = false;
                    SendMail(errorMessage, Dynamicweb.Content.Files.Information.MessageType.Error);
                }
                else
                {
                    // Sent only when no step failed and no message was collected.
                    SendMail(Dynamicweb.SystemTools.Translate.Translate("Scheduled task completed successfully", 0));
                }

                // The log is attached only if a job actually created it; an empty path fails
                // File.Exists.
                if (File.Exists(logFileForMarketingExport))
                {
                    AddFileContentToLog(new List<string> { logFileForMarketingExport });
                }
                if(!string.IsNullOrEmpty(errorMessage)) Logger.Log(errorMessage);
            }
            // Written after the finally block, so a failure forced by a collected error message is
            // included.
            WriteTaskResultToLog(res);
            return res;
        }

        /// <summary>
        /// Writes CRM contacts as XML into the source file of the selected job and runs it.
        /// Exceptions from the job run are caught and reported through the result and error.
        /// Configuration problems are thrown for Run to catch.
        /// </summary>
        private bool ImportUsers(EntityCollection users, string logFileFullPath, out string error)
        {
            Logger.Log("Start import users");
            bool res = true;
            error = string.Empty;
            if (!string.IsNullOrEmpty(this.UsersImportActivity)) // import users
            {
                // Path is the files folder's Integration/jobs directory plus the activity name
                // plus ".xml"; the job logs to the given file name.
                Job usersJob = new Job(HttpContext.Current.Server.MapPath("/Files/" + Dynamicweb.Content.Files.FilesAndFolders.GetFilesFolderName() + "/Integration/jobs/") + UsersImportActivity + ".xml", Path.GetFileName(logFileFullPath));
                if (usersJob.Source != null && usersJob.Destination != null)
                {
                    // Only an XML source feeding a user destination is supported, because the
                    // contacts are delivered by writing XML into the source file.
                    if (usersJob.Source is XmlProvider && usersJob.Destination is UserProvider)
                    {
                        // Accounts are fetched once per import and indexed so the formatter can
                        // attach account data to each contact.
                        var accounts = UserInfoHelper.GetAccountsHashTable(CrmConnector.GetAccounts(new Uri(WebServiceUrl), ClientCredentials));
                        // The group id loses its prefix, e.g. "GRP_12" becomes "12".
                        string xml = XmlFormatter.GetImportXml(users, DestinationFolder.Replace("GRP_", ""), ContactColumnsList, accounts).OuterXml;
                        if (!string.IsNullOrEmpty(xml))
                        {
                            ((XmlProvider)usersJob.Source).WriteToSourceFile(xml);

                            // Exceptions from the job run go to the log file and the error text
                            // instead of propagating, so the notification below still fires.
                            try
                            {
                                res = usersJob.Run();
                            }
                            catch (Exception ex)
                            {
                                res = false;
                                error = ex.Message;
                                TextFileHelper.WriteTextFile(string.Format("{0}: Error occured: {1}{2}", DateTime.Now.ToString(), ex.Message, Environment.NewLine), logFileFullPath, true);
                            }

                            // The notification is raised for both outcomes, carrying the result
                            // and the log path.
                            var msg = new Dynamicweb.DataIntegration.Integration.Notifications.Integration.JobFinishedIntegrationArgs(res, logFileFullPath, usersJob);

                            Dynamicweb.Extensibility.Notifications.NotificationManager.Notify("DWN_INTEGRATION_JOBFINISHED", msg);
                        }
                        else
                        {
                            // Thrown for Run to catch, so no job runs and no notification is sent.
                            throw new Exception("Xml returned from the Crm web service: is empty");
                        }
                    }
                    else
                    {
                        // Reports which provider is wrong, checking the source first.
                        if (!(usersJob.Source is XmlProvider))
                        {
                            throw new Exception(string.Format("Source Provider in the '{0}' activity is not XmlProvider", UsersImportActivity));
                        }
                        else if (!(usersJob.Destination is UserProvider))
                        {
                            throw new Exception(string.Format("Destination Provider in the '{0}' activity is not UserProvider", UsersImportActivity));
                        }
                    }
                }
                else
                {
                    throw new Exception("User job creation failed.");
                }
            }
            else
            {
                Logger.Log("No User Import activity selected. No users imported");
            }
            Logger.Log("Finish import users");
            return res;
        }

        /// <summary>
        /// Exports email statistics from the job's CRMProvider to the CRM and then marks those
        /// emails as exported. Runtime exceptions are logged and returned as false with a message.
        /// A wrong provider is thrown.
        /// </summary>
        private bool ExportMarketingInfoToCRM(string logFileFullPath, out string error)
        {
            Logger.Log("Start export marketing info to crm");
            bool res = true;
            error = string.Empty;
            if (!string.IsNullOrEmpty(this.MarketingExportActivity))  // export emails
            {
                Job marketingJob = new Job(HttpContext.Current.Server.MapPath("/Files/" + Dynamicweb.Content.Files.FilesAndFolders.GetFilesFolderName() + "/Integration/jobs/") + MarketingExportActivity + ".xml", Path.GetFileName(logFileFullPath));
                // Only jobs whose source is a CRMProvider are accepted; that provider object is
                // reused to read the email statistics.
                if (marketingJob != null && marketingJob.Source != null && marketingJob.Source is CRMProvider)
                {
                    try
                    {
                        var crmProvider = marketingJob.Source as CRMProvider;

                        Logger.Log("Start GetExistingActivities");
                        // Existing CRM activities are indexed by their generated key so
                        // ExportEmails can tell new emails from emails already exported.
                        var existingActivities = CrmConnector.GetExistingActivities(new Uri(WebServiceUrl), ClientCredentials);
                        Dictionary<string, Entity> existingActivitiesAsDictionary = EmailMarketingHelper.GetActivitiesInfo(existingActivities);
                        Logger.Log("Finish GetExistingActivities");

                        // Even with the flag off, the existing activities are still read and the
                        // notification is still sent.
                        if (ExportEmailsToCRM)
                        {
                            Logger.Log("Start GetEmailsInfo");
                            var emails = crmProvider.GetEmailsInfo();
                            Logger.Log("Start export email to crm");
                            this.ExportEmails(emails, existingActivitiesAsDictionary, new Uri(WebServiceUrl), ClientCredentials);
                            Logger.Log("Finish export email to crm");
                            // Export dates are updated only after ExportEmails returns without an
                            // exception. This covers every email in the list, including emails
                            // skipped for an invalid contact GUID.
                            crmProvider.UpdateEmailsLastExportDate(emails.Select(e => e.EmailID).ToList());
                            Logger.Log("Finish update exported emails in Dynamicweb");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure in the steps above is logged with a timestamp and leaves the
                        // export dates untouched.
                        res = false;
                        error = ex.Message;
                        TextFileHelper.WriteTextFile(string.Format("{0}: Error occured: {1}{2}", DateTime.Now.ToString(), ex.Message, Environment.NewLine), logFileFullPath, true);
                    }

                    var msg = new Dynamicweb.DataIntegration.Integration.Notifications.Integration.JobFinishedIntegrationArgs(res, logFileFullPath, marketingJob);

                    Dynamicweb.Extensibility.Notifications.NotificationManager.Notify("DWN_INTEGRATION_JOBFINISHED", msg);
                }
                else
                {
                    if (marketingJob != null && marketingJob.Source != null)
                    {
                        // Job and source exist, but the source has the wrong provider type.
                        throw new Exception(string.Format("Source Provider in the '{0}' activity is not CRMProvider", MarketingExportActivity));
                    }
                    else
                    {
                        throw new Exception("Marketing job creation failed.");
                    }
                }
            }
            else
            {
                Logger.Log("No Marketing Import activity selected. No leads or emails exported");
                // An unset activity counts as a failure here, unlike in ImportUsers.
                res = false;
            }
            Logger.Log("Finish export marketing info to crm");
            return res;
        }

        /// <summary>
        /// For each email with a valid contact GUID, either updates the matching open activity or
        /// creates a new one. New activities are linked to the contact and its owner when the
        /// contact is known. Does nothing for a null or empty list.
        /// </summary>
        private void ExportEmails(List<EmailInfo> emails, Dictionary<string, Entity> existingActivities, Uri uri, ClientCredentials credentials)
        {
            if (emails != null && emails.Count > 0)
            {
                Logger.Log("Start getting contacts from Crm");

                // Only ownerid is requested, because contacts are needed here just to give each
                // new activity its contact's owner.
                var usersCollection = CrmConnector.GetContacts(uri, credentials, new List<string> { "ownerid" });
                Dictionary<Guid, Guid?> emailsOwnerInfo = new Dictionary<Guid, Guid?>();

                foreach (var user in usersCollection.Entities)
                {
                    // Null entities are skipped, and for a repeated contact id the first entry
                    // wins.
                    if (user != null && !emailsOwnerInfo.ContainsKey(user.Id))
                    {
                        var value = EntityExtensions.GetAttributeValue(user, "ownerid");
                        Guid result = Guid.Empty;
                        // A missing or unparseable owner is stored as null rather than dropped, so
                        // the contact still counts as known.
                        emailsOwnerInfo.Add(user.Id, Guid.TryParse(value, out result) ? result : (Guid?)null);
                    }
                }

                Logger.Log("Finish getting contacts from Crm");

                foreach (EmailInfo email in emails)
                {
                    Guid contactGuid = Guid.Empty;
                    // A missing or non-GUID ExternalUserID leaves contactGuid empty, and the email
                    // is only logged.
                    if (!string.IsNullOrEmpty(email.ExternalUserID))
                    {
                        Guid.TryParse(email.ExternalUserID, out contactGuid);
                    }
                    if (contactGuid != Guid.Empty)
                    {
                        // Key example: email 5 for user "abc" gives "EmailID_5_User_abc", the same
                        // key used to index existing activities.
                        string emailDWKey = EmailMarketingHelper.GetEmailDWKey(email.EmailID.ToString(), email.ExternalUserID);
                        if (existingActivities.ContainsKey(emailDWKey))
                        {
                            Entity activity = existingActivities[emailDWKey];
                            var activityInfo = EmailMarketingHelper.GetActivityInfo(activity);
                            if (activityInfo != null)
                            {
                                // Completed and canceled activities are left alone; open ones and
                                // ones with unknown state (-1) may be updated.
                                if (activityInfo.Item2 != (int)Enums.CrmActivityState.Completed && activityInfo.Item2 != (int)Enums.CrmActivityState.Canceled)
                                {
                                    string activitySubject = EmailMarketingHelper.GetEmailActivitySubject(email.EmailSendCompleteDate);
                                    string activityBody = EmailMarketingHelper.GetEmailActivityBody(email);
                                    // The comparison ignores case, and an update is sent only when
                                    // the subject or body text differs, e.g. after new opens or
                                    // clicks.
                                    if (string.Compare(activitySubject, activityInfo.Item3, true) != 0 || string.Compare(activityBody, activityInfo.Item4, true) != 0)
                                    {
                                        CrmConnector.AddOrUpdateAttribute(activity, "subject", activitySubject);
                                        CrmConnector.AddOrUpdateAttribute(activity, "description", activityBody);
                                        CrmConnector.Update(activity, uri, credentials);
                                    }
                                }
                            }
                        }
                        else
                        {
                            Guid? userOwnerId;
                            // An email whose GUID is not among the fetched contacts still gets an
                            // activity, with no contact and no owner.
                            if (emailsOwnerInfo.TryGetValue(contactGuid, out userOwnerId))
                            {
                                CrmConnector.AddActivity(contactGuid, EmailMarketingHelper.GetEmailActivitySubject(email.EmailSendCompleteDate),
                                    EmailMarketingHelper.GetEmailActivityBody(email), emailDWKey, uri, credentials, userOwnerId);
                            }
                            else
                            {
                                CrmConnector.AddActivity(null, EmailMarketingHelper.GetEmailActivitySubject(email.EmailSendCompleteDate),
                                    EmailMarketingHelper.GetEmailActivityBody(email), emailDWKey, uri, credentials, null);
                            }
                        }
                    }
                    else
                    {
                        Logger.Log(string.Format("Email Subject='{0}' ID='{1}' has not valid contact GUID='{2}'.", email.EmailSubject, email.EmailID, email.ExternalUserID));
                    }
                }
            }
        }

        /// <summary>
        /// Case labels must equal the AddInParameter names; any other name returns an empty table.
        /// Hashtable.Add throws on a duplicate key.
        /// </summary>
        public Hashtable GetOptions(string dropdownName)
        {
            Hashtable options = new Hashtable();

            switch (dropdownName)
            {
                case "Users import activity":
                case "Export emails information activity":
                    // Both job drop-downs list the same integration activities, stored with the
                    // name as both key and text.
                    foreach (string activityName in BatchIntegrationScheduledTaskAddin.GetActivitiesList())
                    {
                        options.Add(activityName, activityName);
                    }
                    break;
                case "Email Allowed Consent Activity":
                    ActivityService activityService = new ActivityService();
                    foreach (Activity activity in activityService.GetActivities())
                    {
                        options.Add(activity.Id, activity.Name);
                    }
                    break;
                case "Forms for editors: Register new user for CRM":
                    foreach (Form form in Form.GetForms())
                    {
                        options.Add(form.ID, form.Name);
                    }
                    break;
            }

            return options;
        }
    }
}
