// Stand-in for the host CMS (its data integration types): the batch task base, integration jobs
// read from /Files/Files/Integration/jobs/<name>.xml, and the providers the add-in's jobs use.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Dynamicweb.Content.Files.Information;
using Dynamicweb.Core;
using Dynamicweb.DataIntegration.Integration;
using Dynamicweb.DataIntegration.ProviderHelpers;
using Dynamicweb.Extensibility.AddIns;
using Dynamicweb.Extensibility.Notifications;
using Dynamicweb.Logging;
using Dynamicweb.Security.UserManagement;

namespace Dynamicweb.DataIntegration.Integration
{
    /// <summary>
    /// A scheduled task that runs integration jobs. Its log, and the mails it sends, go to
    /// /Files/System/Log/DataIntegration/&lt;task type&gt;.log.
    /// </summary>
    public abstract class BatchIntegrationScheduledTaskAddin : ConfigurableAddIn
    {
        internal const string LogFolder = "/Files/System/Log/DataIntegration/";

        public Logger Logger { get; private set; }

        public abstract bool Run();

        public static List<string> GetActivitiesList()
        {
            string folder = Site.MapPath("/Files/Files/Integration/jobs/");
            return Directory.Exists(folder) ? Directory.GetFiles(folder, "*.xml").Select(Path.GetFileNameWithoutExtension).OrderBy(n => n).ToList() : new List<string>();
        }

        public void SetupLogging()
        {
            Logger = new Logger(Site.MapPath(LogFolder + GetType().Name + ".log"));
            Core.Helpers.TextFileHelper.WriteTextFile(string.Empty, Logger.File, false);
        }

        public void SendMail(string message) => SendMail(message, MessageType.Information);

        /// <summary>
        /// Only writes the message into the task's log; the CMS's own integration task sends it as
        /// an e-mail.
        /// </summary>
        public void SendMail(string message, MessageType messageType) => Logger.Log($"Mail ({messageType}): {message}");

        public void AddFileContentToLog(List<string> files)
        {
            foreach (string file in files)
            {
                Logger.Log("Content of " + Path.GetFileName(file) + ":" + System.Environment.NewLine + File.ReadAllText(file));
            }
        }

        public void WriteTaskResultToLog(bool result) => Logger.Log("Task result: " + (result ? "succeeded" : "failed"));
    }

    /// <summary>
    /// An integration job: &lt;job&gt;&lt;source type file/&gt;&lt;destination type key/&gt;&lt;map source
    /// destination/&gt;...&lt;/job&gt;. A missing file or unknown provider leaves Source or Destination null.
    /// </summary>
    public class Job
    {
        private readonly XElement definition;
        private readonly string logFileName;

        public Job(string jobFile, string logFileName)
        {
            this.logFileName = logFileName;
            if (File.Exists(jobFile))
            {
                definition = XElement.Load(jobFile);
                Source = Provider(definition.Element("source"));
                Destination = Provider(definition.Element("destination"));
            }
        }

        public BaseProvider Source { get; }

        public BaseProvider Destination { get; }

        /// <summary>Moves the source's rows into the destination, logging to the job's log file.</summary>
        public bool Run()
        {
            var log = new Logger(Site.MapPath(BatchIntegrationScheduledTaskAddin.LogFolder + logFileName));
            log.Log("Job started");
            var maps = definition.Elements("map").ToDictionary(m => (string)m.Attribute("source"), m => (string)m.Attribute("destination"));
            int count = Destination.WriteRows(Source.ReadRows(), maps);
            log.Log($"{count} rows written to {Destination.GetType().Name}");
            log.Log("Job finished");
            return true;
        }

        private static BaseProvider Provider(XElement element)
        {
            Type type = typeof(Job).Assembly.GetTypes().FirstOrDefault(t => t.Name == (string)element?.Attribute("type") && typeof(BaseProvider).IsAssignableFrom(t));
            var provider = type == null ? null : (BaseProvider)Activator.CreateInstance(type);
            if (provider != null)
                provider.Settings = element;
            return provider;
        }
    }

    public abstract class BaseProvider
    {
        internal XElement Settings { get; set; }

        internal string SourceFile => Site.MapPath((string)Settings.Attribute("file"));

        internal virtual IEnumerable<Dictionary<string, string>> ReadRows() => throw new NotSupportedException(GetType().Name + " can not be a source");

        internal virtual int WriteRows(IEnumerable<Dictionary<string, string>> rows, Dictionary<string, string> maps) => throw new NotSupportedException(GetType().Name + " can not be a destination");
    }
}

namespace Dynamicweb.DataIntegration.Integration.Notifications
{
    public class Integration
    {
        public class JobFinishedIntegrationArgs : NotificationArgs
        {
            public JobFinishedIntegrationArgs(bool succeeded, string logFile, Job job) { }
        }
    }
}

namespace Dynamicweb.DataIntegration.ImportExport
{
    /// <summary>The import format: &lt;tables&gt;&lt;table&gt;&lt;item&gt;&lt;column columnName isNull&gt;.</summary>
    internal static class ImportXml
    {
        public static IEnumerable<Dictionary<string, string>> ReadRows(string file) =>
            XElement.Load(file).Descendants("item").Select(item => item.Elements("column")
                .ToDictionary(c => (string)c.Attribute("columnName"), c => (bool?)c.Attribute("isNull") == true ? null : c.Value));
    }
}

namespace Dynamicweb.DataIntegration.Providers.XmlProvider
{
    /// <summary>Rows from an XML file in the import format.</summary>
    public class XmlProvider : BaseProvider
    {
        public void WriteToSourceFile(string xml)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SourceFile));
            File.WriteAllText(SourceFile, xml);
        }

        internal override IEnumerable<Dictionary<string, string>> ReadRows() => ImportExport.ImportXml.ReadRows(SourceFile);
    }
}

namespace Dynamicweb.DataIntegration.Providers.UserProvider
{
    /// <summary>
    /// Writes rows into users. A row finds its user by the destination's key property, else makes
    /// a new one; a column mapped to "Groups" adds groups, to a user property sets it, and to any
    /// other name sets that custom field.
    /// </summary>
    public class UserProvider : BaseProvider
    {
        internal override int WriteRows(IEnumerable<Dictionary<string, string>> rows, Dictionary<string, string> maps)
        {
            string key = (string)Settings.Attribute("key");
            string keyColumn = maps.FirstOrDefault(m => m.Value == key).Key;
            int count = 0;
            foreach (var row in rows)
            {
                User user = keyColumn == null ? null : User.GetUsers().FirstOrDefault(u => string.Equals(u.Get(key), row[keyColumn], StringComparison.OrdinalIgnoreCase));
                user = user ?? new User();
                foreach (var map in maps.Where(m => row.ContainsKey(m.Key)))
                {
                    if (map.Value == "Groups")
                        user.AddToGroup(Converter.ToInt32(row[map.Key]));
                    else
                        user.Set(map.Value, row[map.Key]);
                }
                user.Save(false);
                count++;
            }
            return count;
        }
    }
}

namespace Dynamicweb.DataIntegration.Providers.CRMProvider
{
    /// <summary>
    /// Newsletter statistics from its source file: &lt;emails&gt;&lt;email id user subject sent changed
    /// exported&gt; with &lt;total&gt;, &lt;device&gt; and &lt;link&gt; counts. An e-mail is due for export until it
    /// is stamped, and again when its statistics changed after the stamp.
    /// </summary>
    public class CRMProvider : BaseProvider
    {
        public List<EmailInfo> GetEmailsInfo() => XElement.Load(SourceFile).Elements("email").Where(IsDue).Select(e => new EmailInfo
        {
            EmailID = (int)e.Attribute("id"),
            ExternalUserID = (string)e.Attribute("user"),
            EmailSubject = (string)e.Attribute("subject"),
            EmailSendCompleteDate = (DateTime?)e.Attribute("sent"),
            Total = new EmailStatistic
            {
                NumberOfDelivered = Count(e.Element("total"), "delivered"),
                NumberOfUndelivered = Count(e.Element("total"), "undelivered"),
                NumberOfOpens = Count(e.Element("total"), "opens"),
                UnqiueOpens = Count(e.Element("total"), "uniqueOpens"),
                NumberOfClicks = Count(e.Element("total"), "clicks"),
                UnqiueClicks = Count(e.Element("total"), "uniqueClicks")
            },
            ByDevices = e.Elements("device").Select(d => new DeviceStatistic
            {
                DeviceName = (string)d.Attribute("name"),
                NumberOfOpens = Count(d, "opens"),
                UnqiueOpens = Count(d, "uniqueOpens"),
                NumberOfClicks = Count(d, "clicks"),
                UnqiueClicks = Count(d, "uniqueClicks")
            }).ToList(),
            ByLinks = e.Elements("link").Select(l => new LinkStatistic
            {
                Url = (string)l.Attribute("url"),
                Text = (string)l.Attribute("text"),
                NumberOfClicks = Count(l, "clicks"),
                UnqiueClicks = Count(l, "uniqueClicks")
            }).ToList()
        }).ToList();

        public void UpdateEmailsLastExportDate(List<int> emailIds)
        {
            XElement emails = XElement.Load(SourceFile);
            foreach (XElement email in emails.Elements("email").Where(e => IsDue(e) && emailIds.Contains((int)e.Attribute("id"))))
            {
                email.SetAttributeValue("exported", DateTime.Now);
            }
            emails.Save(SourceFile);
        }

        private static bool IsDue(XElement email) => email.Attribute("exported") == null || (DateTime?)email.Attribute("changed") > (DateTime)email.Attribute("exported");

        private static int Count(XElement element, string name) => (int?)element?.Attribute(name) ?? 0;
    }
}

namespace Dynamicweb.DataIntegration.ProviderHelpers
{
    public class EmailInfo
    {
        public int EmailID { get; set; }

        public string ExternalUserID { get; set; }

        public string EmailSubject { get; set; }

        public DateTime? EmailSendCompleteDate { get; set; }

        public EmailStatistic Total { get; set; } = new EmailStatistic();

        public List<DeviceStatistic> ByDevices { get; set; } = new List<DeviceStatistic>();

        public List<LinkStatistic> ByLinks { get; set; } = new List<LinkStatistic>();
    }

    public class EmailStatistic
    {
        public int NumberOfDelivered { get; set; }

        public int NumberOfUndelivered { get; set; }

        public int NumberOfOpens { get; set; }

        public int UnqiueOpens { get; set; }

        public int NumberOfClicks { get; set; }

        public int UnqiueClicks { get; set; }
    }

    public class DeviceStatistic
    {
        public string DeviceName { get; set; }

        public int NumberOfOpens { get; set; }

        public int UnqiueOpens { get; set; }

        public int NumberOfClicks { get; set; }

        public int UnqiueClicks { get; set; }
    }

    public class LinkStatistic
    {
        public string Url { get; set; }

        public string Text { get; set; }

        public int NumberOfClicks { get; set; }

        public int UnqiueClicks { get; set; }
    }

    public class LeadInfo
    {
        public string CompanyName { get; set; }

        public DateTime LastVisitDate { get; set; }

        public string CountryCode { get; set; }

        public string CountryName { get; set; }

        public List<PageInfo> PageInfos { get; set; } = new List<PageInfo>();
    }

    public class PageInfo
    {
        public string PageName { get; set; }

        public string PageUrl { get; set; }
    }
}
