/*
 * Pushes a saved Dynamicweb user's profile to the CRM contact whose id is the user's ExternalID.
 * Saves made during form-driven registration are skipped through the FormSubmitUserCreation
 * context item. Each attribute is compared with the retrieved contact and staged only if it
 * differs, and the contact is sent in one update when anything changed. Users without a GUID
 * ExternalID are ignored, and a contact that cannot be found is only logged.
 */
using Dynamicweb;
using Dynamicweb.Configuration;
using Dynamicweb.Core;
using Dynamicweb.Data;
using Dynamicweb.Environment;
using Dynamicweb.Extensibility.Notifications;
using Dynamicweb.Logging;
using Dynamicweb.Security.SystemTools;
using Dynamicweb.Security.UserManagement;
using Dynamicweb.Security.UserManagement.Notifications;
using Microsoft.Xrm.Sdk;
using System;

namespace CrmIntegration.NotificationSubscribers
{
    [Subscribe("DWN_UM_USER_SAVED")]
    public class UserSaved : BaseNotificationSubscriber
    {
        public override void OnNotify(string notification, NotificationArgs args)
        {
            var userSavedArgs = args as UserNotificationArgs;

            // Set by the registration form subscriber around its own Save, so the contact it has
            // just created is not updated again straight away.
            var createdFormFilledUser = Converter.ToBoolean(Context.Current.Items["FormSubmitUserCreation"]);
            if (createdFormFilledUser)
            {
                return;
            }                

            var externalId = Guid.Empty;
            if (userSavedArgs != null && userSavedArgs.Subject != null && !string.IsNullOrEmpty(userSavedArgs.Subject.ExternalID) && Guid.TryParse(userSavedArgs.Subject.ExternalID, out externalId))
            {
                var logger = LogManager.Current.GetLogger("Users");
                var addIn = GetFirstFoundCrmAddIn();

                if (addIn != null)
                {
                    var contact = GetCrmContactById(externalId, addIn);
                    if (contact != null)
                    {
                        var hasUpdates = false;   

                        // donotbulkemail stores the inverse of EmailAllowed. It is staged when
                        // absent or when it disagrees; for example, EmailAllowed true while the
                        // contact holds true.
                        if (!contact.Contains("donotbulkemail") || ((bool)contact["donotbulkemail"] != !userSavedArgs.Subject.EmailAllowed))
                        {
                            hasUpdates = true;
                            CrmConnector.AddOrUpdateAttribute(contact, "donotbulkemail", !userSavedArgs.Subject.EmailAllowed);
                        }

                        // UpdateField is placed before || so every field is still compared after
                        // an earlier change has set hasUpdates.
                        hasUpdates = Helpers.Helper.UpdateField(contact, "fullname", userSavedArgs.Subject.Name) || hasUpdates;
                        hasUpdates = Helpers.Helper.UpdateField(contact, "firstname", userSavedArgs.Subject.FirstName) || hasUpdates;
                        hasUpdates = Helpers.Helper.UpdateField(contact, "lastname", userSavedArgs.Subject.LastName) || hasUpdates;
                        hasUpdates = Helpers.Helper.UpdateField(contact, "jobtitle", userSavedArgs.Subject.JobTitle) || hasUpdates;
                        hasUpdates = Helpers.Helper.UpdateField(contact, "emailaddress1", userSavedArgs.Subject.Email) || hasUpdates;
                        hasUpdates = Helpers.Helper.UpdateField(contact, "new_username", userSavedArgs.Subject.UserName) || hasUpdates;                       
                       
                        hasUpdates = UpdatePasswordField(contact, userSavedArgs.Subject) || hasUpdates;
                        // Consent and download values come from the user's custom fields. A
                        // changed consent also restamps the GDPR audit attributes inside
                        // UpdateGdprdwnewsletterconsent.
                        hasUpdates = UpdateGdprdwnewsletterconsent(Converter.ToBoolean(GetCustomFieldValue(userSavedArgs.Subject, "AccessUser_GDPRNewsletterConsent")), contact) || hasUpdates;
                        hasUpdates = Helpers.Helper.UpdateField(contact, "new_dwsubjectdownload", Converter.ToString(GetCustomFieldValue(userSavedArgs.Subject, "AccessUser_dwsubjectdownload"))) || hasUpdates;

                        var downloadTimestampValue = GetCustomFieldValue(userSavedArgs.Subject, "AccessUser_downloadtimestamp");
                        // A DBNull or null timestamp is passed as a null DateTime? instead of
                        // being converted.
                        hasUpdates = Helpers.Helper.UpdateField(contact, "new_downloadtimestamp", !(downloadTimestampValue is DBNull) && (downloadTimestampValue != null) ? Converter.ToDateTime(downloadTimestampValue) : (DateTime?)null) || hasUpdates;

                        // new_unsubscribenewsletter is forced to true on every save where it is
                        // absent or false, whatever the user's fields say.
                        if (!contact.Contains("new_unsubscribenewsletter") || !(bool)contact["new_unsubscribenewsletter"])
                        {
                            hasUpdates = true;
                            CrmConnector.AddOrUpdateAttribute(contact, "new_unsubscribenewsletter", true);
                        }

                        if (hasUpdates)
                        {
                            CrmConnector.Update(contact, new Uri(addIn.WebServiceUrl), addIn.ClientCredentials);
                            logger?.Log($"Crm contact with id='{externalId}' was updated. AccessUserId={userSavedArgs.Subject.ID}.");
                        }
                    }
                    else
                    {                        
                        logger?.Log($"Crm contact with id='{externalId}' not found. AccessUserId={userSavedArgs.Subject.ID}.");
                    }
                }
                else
                {
                    logger?.Error("CrmAddIn with not empty WebServiceUrl, UserName, Password not found in the Scheduled tasks.");
                }               
            }
        }

        /// <summary>
        /// Reads the submitted password from the request: the Password parameter in the backend,
        /// otherwise UserManagement_Form_NewPassword passed through SqlEscapeInjection.
        /// </summary>
        private string GetSubmittedUserPassword()
        {
            string submittedPassword = null;
            if (ExecutingContext.IsBackEnd())
            {
                submittedPassword = Context.Current.Request["Password"];
            }
            else
            {
                submittedPassword = Database.SqlEscapeInjection(Context.Current.Request["UserManagement_Form_NewPassword"], ExecutingContext.IsFrontEnd());
            }

            return submittedPassword;
        }

        /// <summary>
        /// A stored password of 32 or 128 characters is treated as already hashed. In that case the
        /// submitted password is used only if hashing it reproduces the stored value, which
        /// confirms it is the password just saved. Any other stored value is used as it is. A null
        /// result stages nothing, and so does an empty one when the contact lacks the attribute.
        /// Returns true only when new_password was staged.
        /// </summary>
        private bool UpdatePasswordField(Entity contact, Dynamicweb.Security.UserManagement.User user)
        {
            string newPassword = null;
            if (IsPasswordEncrypted(user.Password))
            {
                // Password is encrypted, note the save method encrypts the users password on saving
                string submittedPassword = GetSubmittedUserPassword();
                if (!String.IsNullOrEmpty(submittedPassword))
                {
                    // Test live user Password to make sure password hasn't been changed when saving                    
                    if (EncryptPassword(submittedPassword) == user.Password)
                    {
                        newPassword = submittedPassword;
                    }
                }
            }
            else
            {
                newPassword = user.Password;
            }

            if (newPassword != null)
            {
                var attributeName = "new_password";
                if (string.IsNullOrEmpty(newPassword) && !contact.Contains(attributeName))
                {
                    return false;
                }

                // The comparison is ordinal, so a change in letter case counts as a change.
                if (!contact.Contains(attributeName) || !string.Equals(contact[attributeName].ToString(), newPassword, StringComparison.Ordinal))
                {
                    CrmConnector.AddOrUpdateAttribute(contact, attributeName, newPassword);
                    return true;
                }
            }

            return false;            
        }

        private string EncryptPassword(string password)
        {
            // If the configured setting does not parse, TryParse leaves the enum at its default
            // value, and that value is used for hashing.
            Enum.TryParse(SystemConfiguration.Instance.GetValue("/Globalsettings/Modules/Extranet/EncryptPasswordHash"), out UserPasswordHashAlgorithm pwHashAlgo);
            return Crypto.EncryptPassword(password, pwHashAlgo);
        }

        private bool IsPasswordEncrypted(string password)
        {
            return password.Length == 32 || password.Length == 128;
        }
    }
}
