/*
 * Mirrors a data-processing consent onto the CRM contact that matches its subject. It handles only
 * consents whose ActivityId equals the add-in's EmailAllowedConsentActivity and whose subject type
 * is User or Email. The subject is resolved to a Dynamicweb user and an email, and the contact is
 * looked up first through the user's ExternalID, then by email. The consent flag and optional
 * download fields from the current request are then staged. An existing contact is sent only when
 * something changed; if no contact is found, a new one is created when an email is known.
 */
using Dynamicweb;
using Dynamicweb.Core;
using Dynamicweb.DataProcessing;
using Dynamicweb.DataProcessing.Notifications;
using Dynamicweb.Logging;
using Dynamicweb.Security.UserManagement;
using Microsoft.Xrm.Sdk;
using System;

namespace CrmIntegration.NotificationSubscribers
{
    public class ConsentNotificationSubscriber : BaseNotificationSubscriber
    {
        public void OnNotify(ConsentNotificationArgs args)
        {
            if (args != null)
            {
                if (args != null && args.Consent != null)
                {
                    var logger = LogManager.Current.GetLogger("Users");
                    var addIn = GetFirstFoundCrmAddIn();

                    if (addIn != null)
                    {                        
                        // Consents for any other activity are ignored without logging; the
                        // comparison is case-insensitive.
                        if (string.Equals(args.Consent.ActivityId, addIn.EmailAllowedConsentActivity, StringComparison.OrdinalIgnoreCase))
                        {                            
                            if (args.Consent.SubjectType == "User" || args.Consent.SubjectType == "Email")
                            {
                                User user = null;
                                string email = null;

                                if (args.Consent.SubjectType == "User")
                                {
                                    // For User subjects the email comes from the user record; if
                                    // no user is found, email stays null and no contact can be
                                    // found by email or created.
                                    var userId = Converter.ToInt32(args.Consent.SubjectId);

                                    user = User.GetUserByID(userId);
                                    if (user != null)
                                    {
                                        email = user.Email;
                                    }
                                }
                                else if (args.Consent.SubjectType == "Email")
                                {
                                    email = args.Consent.SubjectId;

                                    if (!string.IsNullOrEmpty(email))
                                    {
                                        // For Email subjects the user lookup is optional; the
                                        // email alone is enough to find or create a contact.
                                        user = User.GetUserByEmailAddress(email);
                                    }
                                        
                                }
                                
                                Entity contact = null;
                                if (user != null)
                                {
                                    // ExternalID is tried first as the contact's CRM id; a missing
                                    // value or one that is not a GUID falls through to the email
                                    // lookup.
                                    if (!string.IsNullOrEmpty(user.ExternalID))
                                    {
                                        var contactGuid = Guid.Empty;
                                        if (Guid.TryParse(user.ExternalID, out contactGuid))
                                        {
                                            contact = GetCrmContactById(contactGuid, addIn);
                                        }
                                    }
                                }

                                if (contact == null && !string.IsNullOrEmpty(email))
                                {
                                    contact = GetCrmContactByEmail(email, addIn);
                                }

                                // Any status other than Given is written as false consent.
                                var status = args.Consent.Status == ConsentStatus.Given;
                                if (contact != null)
                                {
                                    var hasUpdates = UpdateGdprdwnewsletterconsent(status, contact);
                                    // Download fields come from request parameters whose names are
                                    // configured on the add-in. Each is skipped when its parameter
                                    // name is unset or the request value is empty. UpdateField is
                                    // placed before || so it still runs when hasUpdates is already
                                    // true.
                                    if (!string.IsNullOrEmpty(addIn.SubjectDownloadId) && !string.IsNullOrEmpty(Context.Current?.Request?[addIn.SubjectDownloadId]))                                                                                                            
                                        hasUpdates = Helpers.Helper.UpdateField(contact, "new_dwsubjectdownload", Context.Current.Request[addIn.SubjectDownloadId]) || hasUpdates;

                                    // A timestamp that converts to DateTime.MinValue is treated as
                                    // invalid and ignored.
                                    if (!string.IsNullOrEmpty(addIn.DownloadTimestampId) && !string.IsNullOrEmpty(Context.Current?.Request?[addIn.DownloadTimestampId]) && Converter.ToDateTime(Context.Current.Request[addIn.DownloadTimestampId]) != DateTime.MinValue)
                                        hasUpdates = Helpers.Helper.UpdateField(contact, "new_downloadtimestamp", Converter.ToDateTime(Context.Current.Request[addIn.DownloadTimestampId])) || hasUpdates;

                                    // The contact is sent to CRM only when at least one staged
                                    // change was reported, which avoids a call for unchanged data.
                                    if (hasUpdates)
                                    {
                                        CrmConnector.Update(contact, new Uri(addIn.WebServiceUrl), addIn.ClientCredentials);
                                        logger?.Log("Crm contact with id='" + contact.Id.ToString() + "' was updated.");
                                    }
                                }
                                else
                                {                                   
                                    // Without a contact or an email, nothing is written to CRM.
                                    if(!string.IsNullOrEmpty(email))                                    
                                        CreateNewCrmContact(user, email, status, addIn);                                    
                                }
                            }
                        }
                    }
                    else
                    {
                        // Logged when GetFirstFoundCrmAddIn finds no task with credentials and a
                        // web service URL.
                        logger?.Error("CrmAddIn with not empty WebServiceUrl, UserName, Password not found in the Scheduled tasks.");
                    }
                }
            }
        }

        /// <summary>
        /// Builds a new contact with the email as emailaddress1 and as the default new_username,
        /// marks it as coming from a consent form, and stages the consent. A known user overrides
        /// new_username when its UserName is non-empty and supplies the names, with firstname
        /// falling back to the full Name. Without a user, a non-empty Name request parameter
        /// becomes both new_username and firstname; for example, Name=Ann gives new_username Ann
        /// instead of the email.
        /// </summary>
        private void CreateNewCrmContact(User user, string email, bool gdprdwnewsletterconsent, CrmAddIn addIn)
        {
            var contact = new Entity("contact");

            CrmConnector.AddOrUpdateAttribute(contact, "emailaddress1", email);
            CrmConnector.AddOrUpdateAttribute(contact, "new_username", email);
            CrmConnector.AddOrUpdateAttribute(contact, "new_newuserfromconsentform", true);            
            // The returned flag is not needed here because the contact is created regardless.
            UpdateGdprdwnewsletterconsent(gdprdwnewsletterconsent, contact);

            if (user != null)
            {
                if (!string.IsNullOrEmpty(user.UserName))
                {
                    CrmConnector.AddOrUpdateAttribute(contact, "new_username", user.UserName);
                }

                CrmConnector.AddOrUpdateAttribute(contact, "firstname", !string.IsNullOrEmpty(user.FirstName) ? user.FirstName : user.Name);
                CrmConnector.AddOrUpdateAttribute(contact, "lastname", user.LastName);
            }
            else
            {
                if (Context.Current != null && Context.Current.Request != null)
                {
                    var name = Context.Current.Request["Name"];
                    if (!string.IsNullOrEmpty(name))
                    {
                        CrmConnector.AddOrUpdateAttribute(contact, "new_username", name);
                        CrmConnector.AddOrUpdateAttribute(contact, "firstname", name);
                    }
                }                
            }

            if (!string.IsNullOrEmpty(addIn.SubjectDownloadId) && !string.IsNullOrEmpty(Context.Current?.Request?[addIn.SubjectDownloadId]))
            {
                CrmConnector.AddOrUpdateAttribute(contact, "new_dwsubjectdownload", Context.Current.Request[addIn.SubjectDownloadId]);
            }

            if (!string.IsNullOrEmpty(addIn.DownloadTimestampId) && !string.IsNullOrEmpty(Context.Current?.Request?[addIn.DownloadTimestampId]))
            {
                var timestampValue = Converter.ToDateTime(Context.Current.Request[addIn.DownloadTimestampId]);
                if (timestampValue != DateTime.MinValue)
                    CrmConnector.AddOrUpdateAttribute(contact, "new_downloadtimestamp", timestampValue);
            }
            
            CrmConnector.Create(contact, new Uri(addIn.WebServiceUrl), addIn.ClientCredentials);
        }
    }
}
