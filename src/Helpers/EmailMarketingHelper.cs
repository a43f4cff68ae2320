/*
 * Builds the keys and texts for the CRM activities that record email marketing results per
 * recipient. GetEmailDWKey produces the key linking a sent email and recipient to an activity.
 * GetActivityInfo reads an activity's id, state, subject and description for comparison.
 * GetEmailActivitySubject turns a resource string's tags into names and then values and appends
 * the send date and time. GetEmailActivityBody lists the email's statistics, and both texts are
 * cut to fixed lengths.
 */
using CrmIntegration.Enums;
using DWContext = Dynamicweb.Context;

using Microsoft.Xrm.Sdk;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Dynamicweb.Extensibility.Editors;
using Dynamicweb.DataIntegration.ProviderHelpers;
using System.Web;

namespace CrmIntegration.Helpers
{
    partial class EmailMarketingHelper
    {
        /// <summary>
        /// Example: "7" and "" give "EmailID_7_User_anonymous"; a GUID user id is appended as
        /// given.
        /// </summary>
        public static string GetEmailDWKey(string emailID, string externalUserID)
        {
            return "EmailID_" + emailID + "_User_" + (!string.IsNullOrEmpty(externalUserID) ? externalUserID : "anonymous");
        }

        public static Tuple<Guid, int, string, string> GetActivityInfo(Entity details)
        {
            // When details is null the condition is null and the method returns null. Otherwise
            // the Guid value is never null, so a tuple is built, with statecode -1 when that
            // attribute is absent.
            return details?.GetAttributeValue<Guid>("activityid") != null ?
                new Tuple<Guid, int, string, string>(
                    details.GetAttributeValue<Guid>("activityid"),
                    details.GetAttributeValue<OptionSetValue>("statecode")?.Value ?? -1,
                    details.GetAttributeValue<string>("subject"),
                    details.GetAttributeValue<string>("description")) : null;
        }

        /// <summary>
        /// Replaces every tag value in the text with its wrapped tag text, so SetTagsToValues can
        /// find the tags by name.
        /// </summary>
        private static string SetTagsToNames(string inputString)
        {
            string result = inputString;
            if (!string.IsNullOrEmpty(result))
            {
                foreach (ListItem item in TagNames.GetItems(TextParameterEditor.MailingLabeledTextBoxClassName))
                {
                    result = result.Replace(item.Value, TagNames.Wrap(item.Text));
                }
            }
            return result;
        }
        private static string SetTagsToValues(string inputString)
        {
            string result = inputString;
            if (!string.IsNullOrEmpty(result))
            {
                foreach (ListItem item in TagNames.GetItems(TextParameterEditor.MailingLabeledTextBoxClassName))
                {
                    string tagValue = string.Empty;
                    // Only the newsletter subject tag gets a value, the current mailing's subject;
                    // every other wrapped tag is replaced by an empty string.
                    if (string.Compare(item.Value, TagNames.NewsletterSubject, true) == 0)
                    {
                        tagValue = DWContext.CurrentMailing.Subject;
                    }

                    result = result.Replace(TagNames.Wrap(item.Text), tagValue);
                }
            }
            return result;
        }

        public static string GetEmailActivitySubject(DateTime? emailSendDate)
        {
            // The localized text comes from the "CrmProvider" global resources, with a fixed
            // English fallback when it is missing or empty.
            string result = System.Web.HttpContext.GetGlobalResourceObject("CrmProvider", "DwEmailSend", System.Globalization.CultureInfo.CurrentCulture) as string;

            if (string.IsNullOrEmpty(result))
                result = "Email was sent to this recipient.";

            result = SetTagsToNames(result);
            result = SetTagsToValues(result);

            // Appends "(date time)" in the current culture's short formats, or "(N/A N/A)" when no
            // send date is known.
            result += " (";

            if (emailSendDate != null)
            {
                result += emailSendDate.Value.ToShortDateString();
            }
            else
            {
                result += "N/A";
            }

            result += ' ';

            if (emailSendDate != null)
            {
                result += emailSendDate.Value.ToShortTimeString();
            }
            else
            {
                result += "N/A";
            }
            result += ")";

            // Cut to 200 characters, which can drop the closing part of the date.
            if (result?.Length > 200) result = result.Substring(0, 200);

            return result;
        }

        /// <summary>
        /// Builds a dash-indented text block: the subject if present, the total statistics, then
        /// per-device and per-link sections only when those lists are non-empty.
        /// </summary>
        public static string GetEmailActivityBody(EmailInfo email)
        {
            StringBuilder resultBuilder = new StringBuilder();

            if (!string.IsNullOrEmpty(email.EmailSubject))
            {
                resultBuilder.AppendLine($"- Email subject: {email.EmailSubject}");
            }

            resultBuilder.AppendLine($"- Total Statistic:");

            resultBuilder.AppendLine($"  - Delivered: {email.Total.NumberOfDelivered}");
            resultBuilder.AppendLine($"  - Opened: {email.Total.NumberOfOpens}");
            resultBuilder.AppendLine($"  - Non Delivered: {email.Total.NumberOfUndelivered}");
            resultBuilder.AppendLine($"  - Unique Opens: {email.Total.UnqiueOpens}");
            resultBuilder.AppendLine($"  - Number Of Clicks: {email.Total.NumberOfClicks}");
            resultBuilder.AppendLine($"  - Unique Clicks: {email.Total.UnqiueClicks}");

            if (email.ByDevices.Count() > 0)
            {
                resultBuilder.AppendLine($"- By Devices:");
                foreach (var device in email.ByDevices)
                {
                    resultBuilder.AppendLine($"  - Device Name: {device.DeviceName}");
                    resultBuilder.AppendLine($"    - Number Of Opens: {device.NumberOfOpens}");
                    resultBuilder.AppendLine($"    - Unique Opens: {device.UnqiueOpens}");
                    resultBuilder.AppendLine($"    - Number Of Clicks: {device.NumberOfClicks}");
                    resultBuilder.AppendLine($"    - Unique Clicks: {device.UnqiueClicks}");
                }
            }

            if (email.ByLinks.Count() > 0)
            {
                resultBuilder.AppendLine($"- Links:");
                foreach (var link in email.ByLinks)
                {
                    resultBuilder.AppendLine($"  - URL: {link.Url} ({link.Text})");
                    resultBuilder.AppendLine($"    - Number Of Clicks: {link.NumberOfClicks}");
                    resultBuilder.AppendLine($"    - Unique Clicks: {link.UnqiueClicks}");
                }
            }

            string result = resultBuilder.ToString();
            // Cut to 2000 characters, which can end mid-line for emails with many links or
            // devices.
            if (result?.Length > 2000) result = result.Substring(0, 2000);
            return result;
        }
    }
}
