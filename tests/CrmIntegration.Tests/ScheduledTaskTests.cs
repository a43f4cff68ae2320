/*
 * Runs the host's scheduled task against a fresh copy of the sample site and checks both halves of
 * its work: activities written to CRM from the newsletter statistics file, and contacts imported
 * back into the site's users file. Each test gets its own TestSite, and xUnit calls Dispose after
 * the test, so no edit to files or CRM records carries over to the next test. Most tests first
 * change a job file, the statistics file or CRM records. They then run the task once or twice and
 * inspect its printed output, the CRM activities and the users file.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace CrmIntegration.Tests
{
    public class ScheduledTaskTests : IDisposable
    {
        /// <summary>
        /// The task gives this owner to the activity that has no contact, as the first test checks.
        /// </summary>
        private static readonly Guid PartnerSupport = new Guid("1EEC55F9-BEA1-E611-80F9-5065F38A4A61");
        /// <summary>
        /// Path of the statistics file that the export job reads, relative to the site; tests read
        /// it and also edit its XML text in place.
        /// </summary>
        private const string Statistics = "/Files/Files/Integration/NewsletterStatistics.xml";
        /// <summary>
        /// xUnit builds one instance per test, so every test starts from the untouched sample data.
        /// </summary>
        private readonly TestSite site = new TestSite();

        public void Dispose() => site.Dispose();

        /// <summary>
        /// Queried again on each access, so a read after Run sees the CRM state that run left
        /// behind.
        /// </summary>
        private Entity[] Activities => site.Records("new_activitiesfromemailmarketing");

        /// <summary>
        /// Parses the users file anew on each access and keeps the user elements in document order.
        /// </summary>
        private XElement[] Users => XElement.Parse(site.Read("/Files/System/Users.xml")).Elements("user").ToArray();

        [Fact]
        public void Task_exports_one_activity_per_email_and_contact_then_imports_the_contacts()
        {
            string output = site.Run("run-task");

            Assert.Contains("Result: True", output);
            Assert.Contains("Mail (Information): Scheduled task completed successfully", output);
            // A recipient whose id is not a GUID is reported in the output, and the run still ends
            // with Result: True.
            Assert.Contains("has not valid contact GUID='anonymous-7'", output);
            var ann = Activities.Single(a => (a.GetAttributeValue<EntityReference>("new_contact")?.Id) == TestSite.Ann);
            Assert.Equal(new Guid("5e000000-0000-0000-0000-000000000001"), ann.GetAttributeValue<EntityReference>("ownerid").Id);
            Assert.StartsWith("Email was sent to this recipient. (", (string)ann["subject"]);
            Assert.Contains("  - Opened: 3", (string)ann["description"]);
            // The single activity without a new_contact attribute belongs to that invalid
            // recipient and gets the PartnerSupport owner.
            Assert.Equal(PartnerSupport, Activities.Single(a => !a.Contains("new_contact")).GetAttributeValue<EntityReference>("ownerid").Id);
            // Three activities in all: Ann's, Bob's and the one without a contact.
            Assert.Equal(3, Activities.Length);
            // After the run the statistics file no longer holds this exact email tag.
            Assert.DoesNotContain("<email id=\"1\" user=\"c1000000-0000-0000-0000-000000000001\" subject=\"Winter news\" sent=\"2026-12-01T10:00:00\" changed=\"2026-12-02T08:00:00\">", site.Read(Statistics));

            Assert.Equal(new[] { "Ann Lee", "Bob Stone" }, Users.Select(u => (string)u.Attribute("Name")));
            Assert.Equal("Acme", (string)Users[0].Attribute("Company"));
            Assert.Equal("Aarhus", Users[0].Elements("field").Single(f => (string)f.Attribute("name") == "AccessUserCity").Value);
            // Bob's imported user has email not allowed and group 3.
            Assert.Equal(new[] { "False", "3" }, new[] { (string)Users[1].Attribute("EmailAllowed"), (string)Users[1].Attribute("Groups") });
            Assert.Contains("<column columnName=\"contactid\"><![CDATA[c2000000-0000-0000-0000-000000000002]]>", site.Read("/Files/Files/Integration/CrmContacts.xml"));

            // A second run leaves the count at three, so rerunning the task does not duplicate
            // activities.
            site.Run("run-task");
            Assert.Equal(3, Activities.Length);
        }

        [Fact]
        public void A_later_run_refreshes_open_activities_and_leaves_completed_ones_alone()
        {
            site.Run("run-task");
            Entity bob = Activities.Single(a => a.GetAttributeValue<EntityReference>("new_contact")?.Id == new Guid("c2000000-0000-0000-0000-000000000002"));
            // Sets Bob's activity statecode to 1, which this test treats as completed.
            CrmConnector.Update(new Entity(bob.LogicalName, bob.Id) { ["statecode"] = new OptionSetValue(1) }, site.Url, site.Credentials);
            // These two edits move the email's changed value to a far later time just before its
            // exported attribute, so the email counts as changed again on the next run.
            site.Edit(Statistics, "changed=\"2026-12-02T08:00:00\" ", "");
            site.Edit(Statistics, "exported=", "changed=\"2999-01-01T00:00:00\" exported=");
            // Ann's opens go from 3 to 7, and the assertion below expects the refreshed
            // description to show 7.
            site.Edit(Statistics, "opens=\"3\"", "opens=\"7\"");
            site.Edit(Statistics, "<total delivered=\"1\" />", "<total delivered=\"1\" opens=\"5\" />");

            site.Run("run-task");

            Assert.Contains("  - Opened: 7", (string)Activities.Single(a => a.GetAttributeValue<EntityReference>("new_contact")?.Id == TestSite.Ann)["description"]);
            // Bob's completed activity keeps the description from the first run, with zero opens.
            Assert.Contains("  - Opened: 0", (string)Activities.Single(a => a.Id == bob.Id)["description"]);
            Assert.Equal(3, Activities.Length);
        }

        [Fact]
        public void A_failed_export_mails_the_job_log_and_the_task_log_holds_it()
        {
            // Points the export job at a file that does not exist, so its step fails.
            site.Edit("/Files/Files/Integration/jobs/ExportEmailsToCrm.xml", "NewsletterStatistics.xml", "Missing.xml");

            string output = site.Run("run-task");

            Assert.Contains("Result: False", output);
            Assert.Matches(@"Mail \(Error\): .*Could not find file", output);
            // The error mail includes the job's log, and that log names the missing file.
            Assert.Contains("Content of ExportEmailsToCrm", output);
            Assert.Contains("Missing.xml", output);
            // A failed export writes no activity.
            Assert.Empty(Activities);
        }

        [Fact]
        public void A_job_with_the_wrong_provider_fails_with_its_message()
        {
            // Changing the import job's source provider type makes the task reject the job, and
            // the job's name appears in the message.
            site.Edit("/Files/Files/Integration/jobs/ImportCrmContacts.xml", "type=\"XmlProvider\"", "type=\"CRMProvider\"");

            string output = site.Run("run-task");

            Assert.Contains("Result: False", output);
            Assert.Contains("Mail (Error): Source Provider in the 'ImportCrmContacts' activity is not XmlProvider", output);
        }

        [Fact]
        public void With_no_contact_to_import_the_task_still_succeeds()
        {
            // Clearing every contact's email leaves the import with nothing to take.
            foreach (Entity contact in site.Records("contact"))
                CrmConnector.Update(new Entity("contact", contact.Id) { ["emailaddress1"] = null }, site.Url, site.Credentials);

            string output = site.Run("run-task");

            Assert.Contains("No Crm users to import", output);
            Assert.Contains("Result: True", output);
            // Only the user already in the sample file remains.
            Assert.Single(Users);
        }

        [Fact]
        public void Drop_downs_list_the_jobs_consent_activities_and_forms()
        {
            // The options command prints one "value: label" line for each entry of the named
            // drop-down. Carriage returns are removed so the comparison holds with either newline
            // convention.
            Assert.Equal("ExportEmailsToCrm: ExportEmailsToCrm\nImportCrmContacts: ImportCrmContacts\n", site.Run("options", "Users import activity").Replace("\r", ""));
            Assert.Contains("ImportCrmContacts: ImportCrmContacts", site.Run("options", "Export emails information activity"));
            Assert.Equal("1: Newsletter\n2: Terms of use\n", site.Run("options", "Email Allowed Consent Activity").Replace("\r", ""));
            Assert.Equal("1: Register new user\n2: Contact us\n", site.Run("options", "Forms for editors: Register new user for CRM").Replace("\r", ""));
        }
    }
}
