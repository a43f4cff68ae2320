/*
 * Builds the text and keys used for CRM activity records about Dynamicweb leads and email
 * marketing, and indexes fetched activity entities by their new_dwkey value. The key, subject and
 * body builders are independent string formatters that share no state. GetActivitiesInfo works in
 * the other direction, turning a retrieved EntityCollection into a dictionary from key to entity.
 */
using CrmIntegration.NotificationSubscribers;
using System;
using System.Text;
using Microsoft.Xrm.Sdk;
using Dynamicweb.DataIntegration.ProviderHelpers;
using Microsoft.Xrm.Sdk.Query;
using System.Collections.Generic;

namespace CrmIntegration.Helpers
{
    /// <summary>
    /// EmailMarketingHelper
    /// </summary>
    internal partial class EmailMarketingHelper
    {
        /// <summary>
        /// Gets the lead key for CRM Activity
        /// </summary>
        /// <param name="id">id</param>
        internal static string GetLeadDWKey(string id)
        {
            // Prefixes the id, so id 42 becomes "LeadID:42"; a null or empty id still yields
            // "LeadID:".
            return $"LeadID:{id}";
        }

        /// <summary>
        /// Gets the lead activity subject for CRM Activity.
        /// </summary>
        /// <param name="li">li</param>
        internal static string GetLeadActivitySubject(LeadInfo li)
        {
            string ret = string.Empty;
            // A null lead yields an empty subject rather than throwing.
            if(li != null)
            {
                // The company name is appended only when present, giving "<date> : Dynamicweb Lead
                // : <company>" instead of the plain form.
                if (!string.IsNullOrEmpty(li.CompanyName))
                {
                    ret = $"{li.LastVisitDate.ToString("dd-MM-yyyy hh:mm")} : Dynamicweb Lead : {li.CompanyName}";
                }
                else
                {
                    ret = $"{li.LastVisitDate.ToString("dd-MM-yyyy hh:mm")} : Dynamicweb Lead";
                }
            }
            return ret;
        }

        /// <summary>
        /// Gets the lead activity body for CRM Activity.
        /// </summary>
        /// <param name="leadInfo">leadInfo</param>
        internal static string GetLeadActivityBody(LeadInfo leadInfo)
        {
            StringBuilder sb = new StringBuilder();

            // Each section is added only for non-empty data and ends in a newline; with
            // CountryCode "DK" and no name the line reads "Country Code: DK " including the
            // trailing space.
            if (!string.IsNullOrEmpty(leadInfo.CountryCode) || !string.IsNullOrEmpty(leadInfo.CountryName))
            {
                sb.Append("Country ");
                if (!string.IsNullOrEmpty(leadInfo.CountryCode))
                    sb.AppendFormat("Code: {0} ", leadInfo.CountryCode);
                if (!string.IsNullOrEmpty(leadInfo.CountryName))
                    sb.AppendFormat("Name: {0}", leadInfo.CountryName);
                sb.Append(Environment.NewLine);
            }
            if (!string.IsNullOrEmpty(leadInfo.CompanyName))
            {
                sb.AppendFormat("Company: {0}{1}", leadInfo.CompanyName, Environment.NewLine);
            }
            // PageInfos must not be null here; each visited page becomes one "name: url" line
            // under a "Leads:" heading.
            if (leadInfo.PageInfos.Count > 0)
            {
                sb.AppendFormat("Leads:{0}", Environment.NewLine);
                foreach (var pageInfo in leadInfo.PageInfos)
                {
                    sb.AppendFormat("{0}: {1}{2}", pageInfo.PageName, pageInfo.PageUrl, Environment.NewLine);
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Gets the email activity subject for CRM Activity.
        /// </summary>
        /// <param name="date">date</param>
        internal static string GetEmailActivitySubject(DateTime date)
        {
            // Uses the same timestamp format as the lead subject, followed by a fixed label.
            return $"{date.ToString("dd-MM-yyyy hh:mm")} : Email Marketing";
        }

        internal static Dictionary<string, Entity> GetActivitiesInfo(EntityCollection entities)
        {
            Dictionary<string, Entity> ret = new Dictionary<string, Entity>();
            if (entities.Entities != null && entities.Entities.Count > 0)
            {
                foreach (Entity entity in entities.Entities)
                {
                    // Entities lacking the attribute, or holding null or an empty string, are
                    // skipped. On duplicate keys the first entity in collection order is kept, so
                    // two activities keyed "LeadID:7" produce one entry.
                    if (entity.Contains("new_dwkey") && entity["new_dwkey"] != null && !string.IsNullOrEmpty(entity["new_dwkey"].ToString()) && !ret.ContainsKey(entity["new_dwkey"].ToString()))
                    {
                        ret.Add(entity["new_dwkey"].ToString(), entity);
                    }
                }
            }
            return ret;
        }
    }
}
