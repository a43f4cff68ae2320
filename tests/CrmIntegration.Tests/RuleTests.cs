/*
 * Unit tests of the helpers that turn CRM entities into import XML, read attribute values as text,
 * decide whether a field update is a real change, key email marketing activities by new_dwkey and
 * write an activity body from email statistics. They build Entity objects in memory and need no
 * CRM or site.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using CrmIntegration.Helpers;
using Dynamicweb.DataIntegration.ProviderHelpers;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace CrmIntegration.Tests
{
    public class RuleTests
    {
        /// <summary>
        /// One id shared by the account and Ann's parentcustomerid reference, so the accounts table
        /// built below can link Ann to Acme.
        /// </summary>
        private static readonly Guid AccountId = Guid.NewGuid();

        [Fact]
        public void ImportXml_inverts_the_newsletter_flag_and_fills_owner_name_and_account_fields()
        {
            var account = new Entity("account") { ["accountid"] = AccountId, ["name"] = "Acme", ["address1_city"] = "Aarhus" };
            var ann = new Entity("contact")
            {
                ["donotbulkemail"] = true,
                ["ownerid"] = new EntityReference("systemuser", Guid.NewGuid()) { Name = "Sam" },
                ["firstname"] = "Ann",
                ["lastname"] = "Lee",
                ["parentcustomerid"] = new EntityReference("account", AccountId)
            };
            var bob = new Entity("contact") { ["donotbulkemail"] = false, ["ownerid"] = new EntityReference("systemuser", Guid.NewGuid()), ["lastname"] = "Stone" };
            var cid = new Entity("contact") { ["fullname"] = "Cid Moss", ["firstname"] = "Cid" };

            // Passes group "3" and the columns donotbulkemail and ownerid; the accounts table
            // holds the single account, so only Ann's parent reference finds a match.
            var xml = XmlFormatter.GetImportXml(new EntityCollection(new List<Entity> { ann, bob, cid }), "3", new List<string> { "donotbulkemail", "ownerid" },
                UserInfoHelper.GetAccountsHashTable(new EntityCollection(new List<Entity> { account })));
            // Each item becomes a map from column name to value; a column marked isNull maps to
            // null, so absent values compare as null, not as empty text.
            var rows = XDocument.Parse(xml.OuterXml).Descendants("item")
                .Select(i => i.Elements("column").ToDictionary(c => (string)c.Attribute("columnName"), c => (bool?)c.Attribute("isNull") == true ? null : c.Value)).ToList();

            // The newsletter flag is the inverse of donotbulkemail: Ann's true gives false, Bob's
            // false gives true, and Cid, who has no such attribute, gives false.
            Assert.Equal(new[] { "false", "true", "false" }, rows.Select(r => r["AccessUserNewsletterAllowed"]));
            // Only Ann's owner reference carries a Name; Bob's reference has none and Cid has no
            // owner, so both give null.
            Assert.Equal(new[] { "Sam", null, null }, rows.Select(r => r["AccessUser_Owner"]));
            // Ann's name is first and last joined, Bob has only a last name and gets Stone, and
            // Cid, who has no last name, gets his fullname Cid Moss rather than Cid.
            Assert.Equal(new[] { "Ann Lee", "Stone", "Cid Moss" }, rows.Select(r => r["AccessUserName"]));
            // Company and city come from the linked account, so only Ann gets them; the account
            // has no postal code, so her zip stays null.
            Assert.Equal(new[] { "Acme", null, null }, rows.Select(r => r["AccessUserCompany"]));
            Assert.Equal("Aarhus", rows[0]["AccessUserCity"]);
            Assert.Null(rows[0]["AccessUserZip"]);
            // Every row carries the group id passed to GetImportXml.
            Assert.All(rows, r => Assert.Equal("3", r["AccessUserGroups"]));
        }

        [Fact]
        public void GetAttributeValue_reads_each_kind_of_value()
        {
            var id = Guid.NewGuid();
            var entity = new Entity("contact")
            {
                ["reference"] = new EntityReference("account", id),
                ["option"] = new OptionSetValue(0),
                ["flag"] = true,
                ["date"] = new DateTime(2024, 3, 5, 14, 7, 0),
                ["number"] = 5,
                ["text"] = "x",
                ["empty"] = null
            };
            entity.FormattedValues["option"] = "Active";
            entity.FormattedValues["number"] = "five";

            // A reference reads as its Guid in text; an option set reads as its formatted value,
            // so 0 gives Active.
            Assert.Equal(id.ToString(), entity.GetAttributeValue("reference"));
            Assert.Equal("Active", entity.GetAttributeValue("option"));
            // A bool reads as True with a capital letter, as bool.ToString gives it.
            Assert.Equal("True", entity.GetAttributeValue("flag"));
            // A date reads as year-month-day and 24-hour time with seconds: 14:07 gives 14:07:00.
            Assert.Equal("2024-03-05 14:07:00", entity.GetAttributeValue("date"));
            // A formatted value wins over the raw number: 5 reads as five.
            Assert.Equal("five", entity.GetAttributeValue("number"));
            Assert.Equal("x", entity.GetAttributeValue("text"));
            // A null attribute and an attribute that isn't there both read as null.
            Assert.Null(entity.GetAttributeValue("empty"));
            Assert.Null(entity.GetAttributeValue("missing"));
        }

        [Fact]
        public void UpdateField_writes_text_only_when_it_really_changes()
        {
            var contact = new Entity("contact") { ["firstname"] = "Ann" };

            // Empty text for a field that isn't there is no change: false, and the field isn't
            // added.
            Assert.False(Helper.UpdateField(contact, "lastname", ""));
            Assert.False(contact.Contains("lastname"));
            // The comparison ignores case, so ANN against Ann is no change and nothing is written.
            Assert.False(Helper.UpdateField(contact, "firstname", "ANN"));
            Assert.True(Helper.UpdateField(contact, "firstname", "Anna"));
            Assert.Equal("Anna", contact["firstname"]);
        }

        [Fact]
        public void UpdateField_writes_a_new_date_clears_on_null_and_keeps_on_min_value()
        {
            var contact = new Entity("contact");
            var date = new DateTime(2024, 1, 1);

            // The first date on an empty field is written; the same date again is no change.
            Assert.True(Helper.UpdateField(contact, "stamp", date));
            Assert.False(Helper.UpdateField(contact, "stamp", date));
            // DateTime.MinValue counts as no value, so it leaves the stored date and returns
            // false.
            Assert.False(Helper.UpdateField(contact, "stamp", DateTime.MinValue));
            Assert.True(Helper.UpdateField(contact, "stamp", date.AddDays(1)));
            Assert.Equal(date.AddDays(1), contact["stamp"]);
            // Null clears a stored date and returns true; null on an already cleared field is no
            // change.
            Assert.True(Helper.UpdateField(contact, "stamp", (DateTime?)null));
            Assert.Null(contact["stamp"]);
            Assert.False(Helper.UpdateField(contact, "stamp", (DateTime?)null));
        }

        [Fact]
        public void Activities_are_keyed_by_new_dwkey_and_report_their_state()
        {
            var first = new Entity("activity") { ["new_dwkey"] = "k1", ["statecode"] = new OptionSetValue(1), ["subject"] = "s" };
            var repeat = new Entity("activity") { ["new_dwkey"] = "k1" };
            var other = new Entity("activity") { ["dw_key"] = "k2" };

            // repeat shares the key k1 with first, and other has dw_key instead of new_dwkey, so
            // one entry remains and it must be first, the entity seen first.
            var activities = EmailMarketingHelper.GetActivitiesInfo(new EntityCollection(new List<Entity> { first, repeat, other }));

            Assert.Same(first, Assert.Single(activities).Value);
            // Item2 is the statecode as a number and Item3 the subject; repeat has no statecode
            // and gives -1.
            Assert.Equal(1, EmailMarketingHelper.GetActivityInfo(first).Item2);
            Assert.Equal("s", EmailMarketingHelper.GetActivityInfo(first).Item3);
            Assert.Equal(-1, EmailMarketingHelper.GetActivityInfo(repeat).Item2);
        }

        [Fact]
        public void Activity_body_lists_the_statistics_and_is_cut_at_2000_characters()
        {
            var email = new EmailInfo
            {
                EmailSubject = "Winter news",
                Total = new EmailStatistic { NumberOfOpens = 3 },
                ByDevices = { new DeviceStatistic { DeviceName = "Desktop", NumberOfClicks = 2 } },
                ByLinks = { new LinkStatistic { Url = "https://example.com", Text = "Offers" } }
            };

            string body = EmailMarketingHelper.GetEmailActivityBody(email);

            // Each line starts with a dash, nested lines are indented two more spaces, and the
            // opened count comes from Total.
            Assert.Contains("- Email subject: Winter news", body);
            Assert.Contains("  - Opened: 3", body);
            // A device lists all its counters, 0 where none was set; carriage returns are removed
            // first, so the check holds whatever line ending the body uses.
            Assert.Contains("  - Device Name: Desktop\n    - Number Of Opens: 0\n    - Unique Opens: 0\n    - Number Of Clicks: 2", body.Replace("\r", ""));
            Assert.Contains("  - URL: https://example.com (Offers)", body);
            // A hundred more links push the body past the limit, so it is cut to exactly 2000
            // characters.
            email.ByLinks.AddRange(Enumerable.Range(0, 100).Select(i => new LinkStatistic { Url = "https://example.com/" + i }));
            Assert.Equal(2000, EmailMarketingHelper.GetEmailActivityBody(email).Length);
        }
    }
}
