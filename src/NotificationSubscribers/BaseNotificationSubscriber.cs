/*
 * Shared helpers for the CRM notification subscribers. They find CRM add-in settings among the
 * scheduled tasks, look up CRM contacts by id, email or user name, stage GDPR newsletter consent
 * attributes on a contact entity, and read a user's custom field. Every lookup needs an add-in
 * returned by GetFirstFoundCrmAddIn, because its WebServiceUrl and ClientCredentials go into each
 * CrmConnector call. UpdateGdprdwnewsletterconsent only changes the entity in memory; the derived
 * subscribers use its returned flag to decide whether to send the contact.
 */
using Dynamicweb.DataProcessing;
using Dynamicweb.Extensibility.AddIns;
using Dynamicweb.Extensibility.Notifications;
using Dynamicweb.Scheduling;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Linq;

namespace CrmIntegration.NotificationSubscribers
{
    public class BaseNotificationSubscriber : NotificationSubscriber
    {
        /// <summary>
        /// Walks the scheduled tasks and returns a new CrmAddIn loaded from the first task whose
        /// Assembly equals the CrmAddIn full type name, compared case-insensitively, and whose
        /// settings give credentials and a non-empty WebServiceUrl. A task that matches the type
        /// but lacks either of these is skipped, and the search continues. Returns null when no
        /// task qualifies, which callers treat as not configured.
        /// </summary>
        protected internal CrmAddIn GetFirstFoundCrmAddIn()
        {
            var tasks = new TaskCollection();

            foreach (var task in tasks)
            {
                if (task != null && task.AddInSettings != null && (!string.IsNullOrEmpty(task.Assembly) && string.Compare(task.Assembly, typeof(CrmAddIn).FullName, true) == 0))
                {
                    var addIn = (CrmAddIn)AddInManager.CreateAddInInstance(typeof(CrmAddIn));
                    if (addIn != null)
                    {
                        // Credentials and URL exist only after the task's stored settings are
                        // loaded, so the check below must follow this call.
                        addIn.LoadParametersFromXml(task.AddInSettings);
                        if (addIn.ClientCredentials != null && !string.IsNullOrEmpty(addIn.WebServiceUrl))
                        {
                            return addIn;
                        }
                    }
                }
            }

            return null;
        }

        protected Entity GetCrmContactById(Guid id, CrmAddIn addIn)
        {
            // Retrieves a contact by its primary key using the UserColumns column set; the
            // subscribers later read attributes such as donotbulkemail or new_password from this
            // entity, so those must be listed in UserColumns.
            return CrmConnector.Retrieve("contact", id, new ColumnSet(UserColumns), new Uri(addIn.WebServiceUrl), addIn.ClientCredentials);
        }

        /// <summary>
        /// Returns the first contact whose emailaddress1 equals the given value, or null when the
        /// result container or its entity list is null or empty. When several contacts share the
        /// email, the one returned depends on the order CRM returns them in.
        /// </summary>
        protected internal Entity GetCrmContactByEmail(string email, CrmAddIn addIn)
        {
            var columns = new ColumnSet(UserColumns);
            var query = new QueryExpression();
            query.EntityName = "contact";
            query.ColumnSet = columns;
            query.Criteria = new FilterExpression(LogicalOperator.And);
            var hasGuidCondition = new FilterExpression(LogicalOperator.And);
            hasGuidCondition.Conditions.Add(new ConditionExpression("contactid", ConditionOperator.NotNull));
            var emailCondition = new FilterExpression(LogicalOperator.And);
            emailCondition.Conditions.Add(new ConditionExpression("emailaddress1", ConditionOperator.Equal, email));
            
            // The root AND filter joins two nested AND filters, so a contact matches only when
            // contactid is not null and the email condition also holds.
            query.Criteria.Filters.AddRange(new[] { hasGuidCondition, emailCondition });
            var container = CrmConnector.RetrieveMultiple(query, new Uri(addIn.WebServiceUrl), addIn.ClientCredentials);
            return container?.Entities?.FirstOrDefault();
        }

        /// <summary>
        /// Same query shape as GetCrmContactByEmail but matches on new_username; the registration
        /// form uses it to reject a user name that is already taken.
        /// </summary>
        protected internal Entity GetCrmContactByUserName(string userName, CrmAddIn addIn)
        {
            var columns = new ColumnSet(UserColumns);
            var query = new QueryExpression();
            query.EntityName = "contact";
            query.ColumnSet = columns;
            query.Criteria = new FilterExpression(LogicalOperator.And);
            var hasGuidCondition = new FilterExpression(LogicalOperator.And);
            hasGuidCondition.Conditions.Add(new ConditionExpression("contactid", ConditionOperator.NotNull));
            var userNameCondition = new FilterExpression(LogicalOperator.And);
            userNameCondition.Conditions.Add(new ConditionExpression("new_username", ConditionOperator.Equal, userName));
           
            query.Criteria.Filters.AddRange(new[] { hasGuidCondition, userNameCondition });
            var container = CrmConnector.RetrieveMultiple(query, new Uri(addIn.WebServiceUrl), addIn.ClientCredentials);
            return container?.Entities?.FirstOrDefault();
        }

        /// <summary>
        /// Stages consent only when the attribute is absent or differs from the new value, and in
        /// that case also stamps the acquired-by option, the changed-by contact reference and a
        /// timestamp. Returns true when anything was staged, so callers can skip an update.
        /// Example: stored true and incoming true returns false and leaves the entity untouched.
        /// </summary>
        protected bool UpdateGdprdwnewsletterconsent(bool gdprNewsletterConsent, Entity contact)
        {
            bool hasUpdates = false;
            if (!contact.Contains("new_gdprdwnewsletterconsent") || (bool)contact["new_gdprdwnewsletterconsent"] != gdprNewsletterConsent)
            {
                hasUpdates = true;
                CrmConnector.AddOrUpdateAttribute(contact, "new_gdprdwnewsletterconsent", gdprNewsletterConsent);

                // The option value and contact id below are fixed constants, written with every
                // consent change.
                var userCreatedConsentVal = 100000005;
                CrmConnector.AddOrUpdateAttribute(contact, "new_gdprconsentacquiredby", new OptionSetValue(userCreatedConsentVal));

                var userCreatedById = new Guid("c5504909-5524-e611-80e3-5065f38aea71");
                CrmConnector.AddOrUpdateAttribute(contact, "new_gdprnewsletterchangedby", new EntityReference("contact", userCreatedById));

                // DateTime.Now is local server time, not UTC.
                CrmConnector.AddOrUpdateAttribute(contact, "new_gdprdwnewsletterconsenttimestamp", DateTime.Now);
            }

            return hasUpdates;
        }

        /// <summary>
        /// Returns the value of the first custom field whose SystemName matches case-insensitively.
        /// Returns null when the user has no custom field values or no field matches.
        /// </summary>
        protected object GetCustomFieldValue(Dynamicweb.Security.UserManagement.User user, string customFieldName)
        {
            object fieldValue = null;

            if (user.CustomFieldValues != null)
            {
                var customFieldValue = user.CustomFieldValues.FirstOrDefault(cfv => cfv.CustomField != null && string.Equals(cfv.CustomField.SystemName, customFieldName, StringComparison.OrdinalIgnoreCase));
                fieldValue = customFieldValue?.Value;
            }

            return fieldValue;
        }

        /// <summary>
        /// Columns fetched by every contact lookup. Attributes not listed here are absent from
        /// retrieved entities, so Contains checks on them fail and the update paths treat them as
        /// changed.
        /// </summary>
        private string[] UserColumns =
        {
            "contactid",
            "donotbulkemail",
            "fullname",
            "firstname",
            "lastname",
            "jobtitle",
            "emailaddress1",
            "new_username",
            "new_password",
            "new_gdprdwnewsletterconsent",
            "new_gdprdwnewsletterconsenttimestamp",
            "new_gdprconsentacquiredby",
            "new_gdprnewsletterchangedby",
            "new_dwsubjectdownload",
            "new_downloadtimestamp",
            "new_unsubscribenewsletter"
        };
    }
}
