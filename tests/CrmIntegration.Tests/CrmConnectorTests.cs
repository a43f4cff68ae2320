/*
 * Checks the CRM connector against a TestSite: contact and account queries, adding and listing
 * activities, update and retrieve, and that created contacts survive a restart of the CRM. xUnit
 * makes a new instance for each test, so every test owns its own site, and calls Dispose
 * afterwards to release it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Xunit;

namespace CrmIntegration.Tests
{
    public class CrmConnectorTests : IDisposable
    {
        private readonly TestSite site = new TestSite();

        public void Dispose() => site.Dispose();

        [Fact]
        public void GetContacts_brings_only_contacts_with_an_email_and_the_asked_columns()
        {
            // Only firstname is asked for, and the second assertion expects it to be the only
            // attribute key on every contact returned.
            var contacts = CrmConnector.GetContacts(site.Url, site.Credentials, new List<string> { "firstname" }).Entities;

            // The names are sorted before comparing, so the order the connector returns doesn't
            // matter; exactly Ann and Bob must come back.
            Assert.Equal(new[] { "Ann", "Bob" }, contacts.Select(c => (string)c["firstname"]).OrderBy(n => n));
            Assert.All(contacts, c => Assert.Equal(new[] { "firstname" }, c.Attributes.Keys));
        }

        [Fact]
        public void GetAccounts_brings_accounts_that_have_a_contact_with_status_1()
        {
            var accounts = CrmConnector.GetAccounts(site.Url, site.Credentials).Entities;

            // Distinct lets Acme appear more than once and still pass, but no other account name
            // may appear.
            Assert.Equal(new[] { "Acme" }, accounts.Select(a => (string)a["name"]).Distinct());
        }

        [Fact]
        public void AddActivity_without_owner_gives_the_partner_support_owner_and_activities_come_newest_first()
        {
            // The first call gives no contact and no owner; the second gives Ann and an owner.
            // Only the first is checked for the fallback owner.
            Guid first = CrmConnector.AddActivity(null, "s1", "d1", "k1", site.Url, site.Credentials, null);
            Guid second = CrmConnector.AddActivity(TestSite.Ann, "s2", "d2", "k2", site.Url, site.Credentials, Guid.NewGuid());

            var activities = CrmConnector.GetExistingActivities(site.Url, site.Credentials).Entities;

            // Newest first: the activity added second must be listed before the one added first.
            Assert.Equal(new[] { second, first }, activities.Select(a => a.Id));
            var owner = (EntityReference)site.Records("new_activitiesfromemailmarketing").Single(a => a.Id == first)["ownerid"];
            // The stored owner of the ownerless activity must be this fixed user reference, the
            // partner support owner named in the test.
            Assert.Equal(new Guid("1EEC55F9-BEA1-E611-80F9-5065F38A4A61"), owner.Id);
        }

        [Fact]
        public void Update_changes_a_record_and_Retrieve_of_a_missing_id_gives_null()
        {
            Entity ann = CrmConnector.Retrieve("contact", TestSite.Ann, new ColumnSet("firstname"), site.Url, site.Credentials);
            ann["firstname"] = "Anna";
            CrmConnector.Update(ann, site.Url, site.Credentials);

            // ann was retrieved with firstname alone, so the update carries only that column;
            // lastname still being Lee shows that columns left out are kept.
            Assert.Equal("Anna", site.Contact(TestSite.Ann)["firstname"]);
            Assert.Equal("Lee", site.Contact(TestSite.Ann)["lastname"]);
            // A random id exists nowhere in the site, so Retrieve must give null rather than
            // throw.
            Assert.Null(CrmConnector.Retrieve("contact", Guid.NewGuid(), new ColumnSet(true), site.Url, site.Credentials));
        }

        [Fact]
        public void A_created_contact_is_kept_in_the_data_file_for_the_next_start()
        {
            Guid id = CrmConnector.Create(new Entity("contact") { ["emailaddress1"] = "eve@example.com" }, site.Url, site.Credentials);
            // Restarts the CRM, so the contact can only be found again if Create wrote it to the
            // data file.
            site.StartCrm();

            var contacts = CrmConnector.GetContacts(site.Url, site.Credentials, new List<string> { "emailaddress1", "statecode" }).Entities;
            Entity eve = contacts.Single(c => c.Id == id);
            Assert.Equal("eve@example.com", eve["emailaddress1"]);
            // statecode was never set on create, yet its formatted value must read Active after
            // the restart.
            Assert.Equal("Active", eve.FormattedValues["statecode"]);
        }
    }
}
