// The host's part of the CMS, and no more: sets up the site root of a site folder and does what the
// CMS does for one command, then prints what came back and what the add-in logged.
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Hosting;
using CrmIntegration;
using CrmIntegration.Helpers;
using Dynamicweb;
using Dynamicweb.DataProcessing;
using Dynamicweb.DataProcessing.Notifications;
using Dynamicweb.Extensibility.AddIns;
using Dynamicweb.Extensibility.Notifications;
using Dynamicweb.Forms;
using Dynamicweb.Forms.Notifications.Frontend;
using Dynamicweb.Scheduling;
using Dynamicweb.Security.UserManagement;

namespace Host
{
    public static class Program
    {
        /// <summary>
        /// Printed, with exit code 2, when the site or the command is missing or the command is
        /// unknown. arg also throws this text as an ArgumentException message when a positional
        /// value is missing, and Main then writes it to the error stream with exit code 1.
        /// </summary>
        private const string Usage = @"Usage: Host.exe <site folder> <command>
  run-task
  options ""<drop-down name>""
  consent given|withdrawn <activity id> User|Email <subject id> [name=value ...]
  save-user <user id> [property=value ...]
  submit-form <form id> [field=value ...]
  username-taken <user name>
  contact-by-email <e-mail>";

        /// <summary>
        /// Exit codes are 0 after a command ran, 2 for a usage error and 1 for any exception, whose
        /// message alone is printed. With no arguments at all, site is null and Run prints the
        /// usage.
        /// </summary>
        public static int Main(string[] args)
        {
            try
            {
                return Run(args.FirstOrDefault(), args.Skip(1).ToArray(), Console.Out);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }

        public static int Run(string site, string[] args, TextWriter output)
        {
            if (site == null || args.Length == 0)
            {
                output.WriteLine(Usage);
                return 2;
            }
            SetUp(site);
            // The users log's length before the command is kept so that only what the command
            // appends is printed at the end. A log that does not exist yet counts as 0 bytes.
            string usersLog = HttpContext.Current.Server.MapPath("/Files/System/Log/Users.log");
            long logged = File.Exists(usersLog) ? new FileInfo(usersLog).Length : 0;
            // Positions count from the command itself, so arg(1) is the first word after it.
            // Asking past the end throws with the usage text instead of an
            // IndexOutOfRangeException.
            Func<int, string> arg = i => i < args.Length ? args[i] : throw new ArgumentException(Usage);
            // Every argument holding '=' is split at its first '=' only, so "note=a=b" gives the
            // name note and the value a=b. A positional argument that holds '=' is also taken as a
            // value here.
            var values = args.Where(a => a.Contains('=')).Select(a => a.Split(new[] { '=' }, 2)).ToList();
            // These are set before the switch, so every command's request carries them. A repeated
            // name keeps its last value, because the NameValueCollection indexer replaces rather
            // than adds.
            foreach (var value in values)
                Context.Current.Request.Values[value[0]] = value[1];

            switch (args[0])
            {
                case "run-task":
                    CrmAddIn task = FindTask();
                    output.WriteLine("Result: " + task.Run());
                    // Prints the whole file the task's logger names, read after the run, so that
                    // file must exist by then or ReadAllText throws.
                    output.Write(File.ReadAllText(task.Logger.File));
                    break;
                case "options":
                    Hashtable options = FindTask().GetOptions(arg(1));
                    // Hashtable order is not fixed, so entries are sorted by their key text to
                    // give a stable listing.
                    foreach (DictionaryEntry option in options.Cast<DictionaryEntry>().OrderBy(o => o.Key.ToString()))
                        output.WriteLine($"{option.Key}: {option.Value}");
                    break;
                case "consent":
                    // Any word other than given, a typo included, is treated as withdrawn.
                    bool given = arg(1) == "given";
                    var consent = new Consent { ActivityId = arg(2), SubjectType = arg(3), SubjectId = arg(4), Status = given ? ConsentStatus.Given : ConsentStatus.Withdrawn };
                    NotificationManager.Notify(given ? "DWN_DATAPROCESSING_CONSENT_GIVEN" : "DWN_DATAPROCESSING_CONSENT_WITHDRAWN", new ConsentNotificationArgs { Consent = consent });
                    output.WriteLine($"Consent {arg(1)} for {consent.SubjectType} {consent.SubjectId}");
                    break;
                case "save-user":
                    // As the back end's user form posts it: the values are both the request and the user's new properties.
                    Context.Current.Request.Path = "/Admin/UserManagement/User.aspx";
                    // A non-numeric id makes int.Parse throw and an unknown id throws here; both
                    // end in exit code 1. The name=value pairs already put into the request are
                    // then also set as the user's properties.
                    User user = User.GetUserByID(int.Parse(arg(1))) ?? throw new ArgumentException("No user " + arg(1));
                    foreach (var value in values)
                        user.Set(value[0], value[1]);
                    output.WriteLine($"User {user.ID} saved: {user.Save()}");
                    break;
                case "submit-form":
                    // The request becomes a POST with cmd=save, and the notification carries a
                    // forms module whose FormID is the given id. When a subscriber sets
                    // StopExecution, its Output is printed instead of the fixed confirmation.
                    Context.Current.Request.HttpMethod = "POST";
                    Context.Current.Request.Values["cmd"] = "save";
                    var module = new FormsModule();
                    module.Properties.Values["FormID"] = arg(1);
                    var content = new OnBeforeContentArgs { ContentModule = module };
                    NotificationManager.Notify("FormsFrontendOnBeforeContent", content);
                    output.WriteLine(content.StopExecution ? content.Output : "Form submitted");
                    break;
                case "username-taken":
                    output.WriteLine(Helper.IsUserNameAlreadyTaken(arg(1)));
                    break;
                case "contact-by-email":
                    var contact = Helper.GetContactByEmail(arg(1));
                    // A missing contact prints null; otherwise the id is printed with each
                    // attribute as key=value, each value read through GetAttributeValue.
                    output.WriteLine(contact == null ? "null" : $"contact {contact.Id}: " + string.Join(", ", contact.Attributes.Select(a => $"{a.Key}={EntityExtensions.GetAttributeValue(contact, a.Key)}")));
                    break;
                default:
                    // An unknown command returns 2 before the users log is checked, so nothing
                    // logged during setup is printed.
                    output.WriteLine(Usage);
                    return 2;
            }
            // Printed only when the log grew during this command, reading from the old length: for
            // example, 1200 bytes before and 1350 after writes just the last 150 bytes.
            if (File.Exists(usersLog) && new FileInfo(usersLog).Length > logged)
                using (var log = File.OpenRead(usersLog))
                {
                    log.Position = logged;
                    output.Write(new StreamReader(log).ReadToEnd());
                }
            return 0;
        }

        /// <summary>The site root, as the web server gives it, and a new request with the add-ins loaded.</summary>
        private static void SetUp(string site)
        {
            site = Path.GetFullPath(site);
            // The application path and virtual path are set before the HttpContext is made, so
            // that System.Web treats the full site folder as the application root at /.
            AppDomain.CurrentDomain.SetData(".appPath", site);
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            // Each call gets a fresh HttpContext over SiteRequest and a fresh Context, so request
            // values from an earlier Run do not carry over.
            HttpContext.Current = new HttpContext(new SiteRequest(site));
            Context.Current = new Context();
            // The CMS loads its add-ins before any notification is raised.
            typeof(CrmAddIn).Assembly.GetTypes();
        }

        private static CrmAddIn FindTask()
        {
            // Takes the first scheduled task whose Assembly equals CrmAddIn's full type name;
            // without one, both run-task and options fail here. A new add-in instance is made on
            // each call and given that task's saved settings.
            Task task = new TaskCollection().FirstOrDefault(t => t.Assembly == typeof(CrmAddIn).FullName) ?? throw new InvalidOperationException("The site has no CRM scheduled task");
            var addIn = (CrmAddIn)AddInManager.CreateAddInInstance(typeof(CrmAddIn));
            addIn.LoadParametersFromXml(task.AddInSettings);
            return addIn;
        }

        private class SiteRequest : SimpleWorkerRequest
        {
            private readonly string site;

            /// <summary>
            /// The virtual root is /, the physical root is the site folder, the page is
            /// Default.aspx and the query string is empty. Response output goes to a StringWriter
            /// that nothing reads.
            /// </summary>
            public SiteRequest(string site) : base("/", site, "Default.aspx", string.Empty, new StringWriter())
            {
                this.site = site;
            }

            /// <summary>
            /// The leading slashes are trimmed because Path.Combine returns a rooted second path
            /// unchanged. Without the trim, /Files/System/Log/Users.log would escape the site
            /// folder instead of being joined under it.
            /// </summary>
            public override string MapPath(string path) => Path.Combine(site, path.TrimStart('/'));
        }
    }
}
