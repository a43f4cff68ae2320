/*
 * Checks the host commands that sync single users with CRM contacts: consent events, saving a
 * user, the registration form, and the user-name and email look-ups. Each test runs commands
 * against its own TestSite and then reads CRM records or the users file to see what changed.
 * Registration tests start from one fixed argument list, and Submit swaps single fields in it.
 * Each refusal case therefore differs from a valid form by one value.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace CrmIntegration.Tests
{
    public class SubscriberTests : IDisposable
    {
        private const string Users = "/Files/System/Users.xml";
        /// <summary>
        /// Arguments that submit form 1 with valid values. Each item after the first two is a
        /// Key=value pair that Submit can replace by its key.
        /// </summary>
        private static readonly string[] Registration =
        {
            "submit-form", "1", "Name=Eve", "Surname=Park", "Email=eve@acme.example", "Desiredusername=eve",
            "Desiredpassword=pw", "Confirmdesiredpassword=pw", "CheckhereifDynamicwebmaysendyouemails=on"
        };
        private readonly TestSite site = new TestSite();

        public void Dispose() => site.Dispose();

        /// <summary>
        /// For each default argument, Submit uses the first change whose text before '=' matches
        /// that argument's key, and otherwise keeps the default. For example, Submit("Email=")
        /// keeps every other field and sends an empty email. The order always follows Registration,
        /// and a change whose key is not in it is dropped.
        /// </summary>
        private string Submit(params string[] changes) =>
            site.Run(Registration.Select(a => changes.FirstOrDefault(c => c.Split('=')[0] == a.Split('=')[0]) ?? a).ToArray());

        [Fact]
        public void Consent_given_for_a_user_sets_the_consent_and_download_fields_of_its_contact()
        {
            // Consent is given for activity 1 on user 1, and two extra fields are passed that end
            // up on Ann's contact.
            site.Run("consent", "given", "1", "User", "1", "SubjectDownload=whitepaper", "DownloadTimestamp=2026-12-14T09:00:00");

            Entity ann = site.Contact(TestSite.Ann);
            Assert.True((bool)ann["new_gdprdwnewsletterconsent"]);
            Assert.Equal(100000005, ann.GetAttributeValue<OptionSetValue>("new_gdprconsentacquiredby").Value);
            Assert.Equal("whitepaper", ann["new_dwsubjectdownload"]);
            Assert.Equal(new DateTime(2026, 12, 14, 9, 0, 0), ann["new_downloadtimestamp"]);
        }

        [Fact]
        public void Consent_withdrawn_for_an_unknown_email_creates_a_contact()
        {
            // Looks the person up by email, and an email no contact has leads to a new contact
            // with the given first name.
            site.Run("consent", "withdrawn", "1", "Email", "neo@example.com", "Name=Neo");

            Entity neo = site.Records("contact").Single(c => c.GetAttributeValue<string>("emailaddress1") == "neo@example.com");
            Assert.False((bool)neo["new_gdprdwnewsletterconsent"]);
            Assert.Equal("Neo", neo["firstname"]);
        }

        [Fact]
        public void Consent_for_another_activity_changes_nothing()
        {
            // Reads the CRM data file one level above the site folder, to compare its whole text.
            string before = site.Read("/../crm.xml");

            site.Run("consent", "given", "2", "Email", "neo@example.com");

            // Identical text means the command wrote nothing to CRM.
            Assert.Equal(before, site.Read("/../crm.xml"));
        }

        [Fact]
        public void A_saved_user_updates_its_contact_and_sends_nothing_when_nothing_changed()
        {
            // A password and a consent field are passed too, and the assertions below show that
            // both reach the contact.
            string output = site.Run("save-user", "1", "FirstName=Anna", "JobTitle=Head buyer", "Password=secret", "AccessUser_GDPRNewsletterConsent=True");

            Assert.Contains("Crm contact with id='c1000000-0000-0000-0000-000000000001' was updated", output);
            Entity ann = site.Contact(TestSite.Ann);
            Assert.Equal("Anna", ann["firstname"]);
            Assert.Equal("Head buyer", ann["jobtitle"]);
            Assert.Equal("secret", ann["new_password"]);
            Assert.True((bool)ann["new_gdprdwnewsletterconsent"]);
            Assert.False((bool)ann["donotbulkemail"]);
            // The users file holds a 32-character value for the password instead of the
            // six-character text that was sent.
            Assert.Equal(32, XElement.Parse(site.Read(Users)).Element("user").Attribute("Password").Value.Length);

            // Saving again with no fields prints no update line.
            Assert.DoesNotContain("was updated", site.Run("save-user", "1"));
        }

        [Fact]
        public void The_registration_form_creates_a_contact_under_the_account_and_a_user_in_the_group()
        {
            // Submit with no changes sends the valid form unchanged.
            Assert.Equal("Form submitted", Submit().Trim());

            Entity eve = site.Records("contact").Single(c => c.GetAttributeValue<string>("emailaddress1") == "eve@acme.example");
            Assert.Equal(new Guid("a1000000-0000-0000-0000-000000000001"), eve.GetAttributeValue<EntityReference>("parentcustomerid").Id);
            Assert.False((bool)eve["donotbulkemail"]);
            // With the email checkbox on, no unsubscribe attribute is set.
            Assert.False(eve.Contains("new_unsubscribenewsletter"));
            XElement user = XElement.Parse(site.Read(Users)).Elements("user").Single(u => (string)u.Attribute("UserName") == "eve");
            // The new user is linked to its contact through ExternalID, which holds the contact's
            // GUID.
            Assert.Equal(eve.Id.ToString(), (string)user.Attribute("ExternalID"));
            Assert.Equal("3", (string)user.Attribute("Groups"));
        }

        [Fact]
        public void Each_refusal_of_the_registration_form_is_its_output_and_creates_nothing()
        {
            Assert.Contains("Desired password and Confirm desired password must match", Submit("Confirmdesiredpassword=other"));
            Assert.Contains("Email can not be empty", Submit("Email="));
            // Quotes come back HTML-encoded in the message.
            Assert.Contains("User with &#39;ann@acme.example&#39; email already exists", Submit("Email=ann@acme.example"));
            Assert.Contains("User with the user name bob already exists", Submit("Desiredusername=bob"));
            // Gives Ann's contact a user name containing markup, for the two checks below.
            CrmConnector.Update(new Entity("contact", TestSite.Ann) { ["new_username"] = "<b>ann" }, site.Url, site.Credentials);
            Assert.Contains("User with the user name ann already exists in Dynamicweb", Submit("Desiredusername=ann"));
            // The name now on Ann's contact is refused, and the output shows it HTML-encoded after
            // an error prefix.
            Assert.Contains("Error information:<br />User with the user name &lt;b&gt;ann already exists", Submit("Desiredusername=<b>ann"));
            // A parent customer number that is not a GUID makes registration stop.
            site.Edit(Users, "CustomerNumber=\"a1000000-0000-0000-0000-000000000001\"", "CustomerNumber=\"10001\"");
            Assert.Contains("has invalid customer number: 10001", Submit());
            // With no user marked current, the form refuses because no parent is logged in.
            site.Edit(Users, "current=\"1\"", "current=\"0\"");
            Assert.Contains("Parent user must be logged in before creating a new user", Submit());

            // No refusal left anything behind: the three sample contacts and the one user remain.
            Assert.Equal(3, site.Records("contact").Length);
            Assert.Single(XElement.Parse(site.Read(Users)).Elements("user"));
        }

        [Fact]
        public void Look_ups_find_taken_user_names_and_contacts_by_email()
        {
            // Look-up commands print their result followed by a newline, so Trim removes it before
            // the comparison.
            Assert.Equal("True", site.Run("username-taken", "ann").Trim());
            Assert.Equal("False", site.Run("username-taken", "nobody").Trim());
            Assert.StartsWith("contact c1000000-0000-0000-0000-000000000001: ", site.Run("contact-by-email", "ann@acme.example"));
            Assert.Equal("null", site.Run("contact-by-email", "nobody@example.com").Trim());
        }
    }
}
