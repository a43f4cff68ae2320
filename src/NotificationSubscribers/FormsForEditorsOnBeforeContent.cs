/*
 * Intercepts the save post of a Forms module whose form is the add-in's RegisterNewUserForm and
 * uses the submission to register a new user under the logged-in user's CRM account. OnNotify runs
 * a spam check, enforces the form's submit limit, collects field values (saving uploaded files)
 * and passes them to ProcessForm. ProcessForm validates the values, creates the CRM contact first,
 * then creates a Dynamicweb user linked to it through ExternalID. Any error text stops normal form
 * processing and is shown HTML-encoded. While the user is saved, the FormSubmitUserCreation
 * context item lets the user-saved subscriber skip its CRM sync.
 */
using CrmIntegration.Helpers;
using Dynamicweb;
using Dynamicweb.Core;
using Dynamicweb.Extensibility.Notifications;
using Dynamicweb.Forms;
using Dynamicweb.Forms.Notifications.Frontend;
using Dynamicweb.Security.SystemTools;
using Dynamicweb.Security.UserManagement;
using Dynamicweb.SystemTools.Security;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace CrmIntegration.NotificationSubscribers
{
    [Subscribe("FormsFrontendOnBeforeContent")]
    public class FormsForEditorsOnBeforeContent : BaseNotificationSubscriber
    {
        public override void OnNotify(string notification, NotificationArgs args)
        {
            var onBeforeContentArgs = args as OnBeforeContentArgs;
            if (onBeforeContentArgs != null && onBeforeContentArgs.ContentModule != null)
            {
                // Only a POST with cmd=save, both compared case-insensitively, is handled; every
                // other request passes through untouched.
                if (!string.IsNullOrEmpty(onBeforeContentArgs.ContentModule.RequestContext("cmd")))
                {
                    if (onBeforeContentArgs.ContentModule.RequestContext("cmd").Equals("save", StringComparison.OrdinalIgnoreCase)
                        && Context.Current.Request.HttpMethod.Equals("post", StringComparison.OrdinalIgnoreCase))
                    {
                        var crmAddIn = GetFirstFoundCrmAddIn();
                        // Nothing happens unless an add-in is found and it names a registration
                        // form; that setting is compared below with the form id as an integer.
                        if (crmAddIn != null && (!string.IsNullOrEmpty(crmAddIn.RegisterNewUserForm)))
                        {
                            // The spam check runs before the form id is compared, so it applies to
                            // any form saved while a registration form is configured.
                            FormAntispam.SpamCheck();

                            var form = Form.GetFormById(Converter.ToInt32(onBeforeContentArgs.ContentModule.Properties.get_Value("FormID")));
                            if (form != null && form.ID == Converter.ToInt32(crmAddIn.RegisterNewUserForm))
                            {
                                // When the submit limit is reached, the module's max-submit output
                                // replaces the content and no user is created.
                                if (onBeforeContentArgs.ContentModule.MaxSubmitsReached(form))
                                {
                                    onBeforeContentArgs.StopExecution = true;
                                    onBeforeContentArgs.Output = onBeforeContentArgs.ContentModule.HandleMaxSubmitCountAction();
                                    return;
                                }

                                var submitData = new List<SubmitData>();
                                foreach (var field in form.Fields)
                                {
                                    var fieldValue = new SubmitData();
                                    fieldValue.FieldID = field.ID;
                                    fieldValue.Fieldname = field.Name;

                                    // File fields store the result of SaveFormFiles; all other
                                    // fields take the request value under the field's SystemName.
                                    if (field.Fieldtype == FieldType.File)
                                    {
                                        fieldValue.Value = onBeforeContentArgs.ContentModule.SaveFormFiles(field);
                                    }
                                    else
                                    {
                                        fieldValue.Value = onBeforeContentArgs.ContentModule.RequestContext(field.SystemName);
                                    }

                                    submitData.Add(fieldValue);
                                }

                                var error = ProcessForm(submitData, crmAddIn);
                                // A null or empty error lets the module carry on normally;
                                // otherwise execution stops and the encoded message is the only
                                // output.
                                if (!string.IsNullOrEmpty(error))
                                {
                                    onBeforeContentArgs.StopExecution = true;
                                    error = "User is not created <br /> Error information:<br />" + WebUtility.HtmlEncode(error);
                                    onBeforeContentArgs.Output = error;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Checks, in order: a logged-in parent user, the parent's CustomerNumber parsing to a
        /// non-empty GUID account id, matching passwords, a non-empty email, no CRM contact with
        /// that email, no CRM contact with the user name, and a user name Dynamicweb accepts.
        /// Returns the first error message, or null on success. An empty desired user name also
        /// returns null, without creating anything.
        /// </summary>
        private string ProcessForm(List<SubmitData> fieldValues, CrmAddIn addIn)
        {
            string error = null;
            var user = Dynamicweb.Security.UserManagement.User.GetCurrentExtranetUser();
            if (user != null)
            {
                var accountId = Guid.Empty;
                // A failed parse leaves Guid.Empty, so a missing or malformed CustomerNumber
                // produces the invalid-customer-number error below.
                Guid.TryParse(user.CustomerNumber, out accountId);
                if (accountId != Guid.Empty)
                {
                    var password = GetFieldValue("Desiredpassword", fieldValues);
                    var confirmPassword = GetFieldValue("Confirmdesiredpassword", fieldValues);
                    // string.Equals compares ordinally and case-sensitively; two missing password
                    // fields (both null) count as matching.
                    if (!string.Equals(password, confirmPassword))
                    {
                        return "Desired password and Confirm desired password must match";
                    }

                    var email = GetFieldValue("Email", fieldValues);
                    if (!string.IsNullOrEmpty(email))
                    {
                        var contact = GetCrmContactByEmail(email, addIn);
                        if (contact != null)
                        {
                            return $"User with '{email}' email already exists";
                        }

                        var userName = GetFieldValue("Desiredusername", fieldValues);
                        if (!string.IsNullOrEmpty(userName))
                        {
                            contact = GetCrmContactByUserName(userName, addIn);
                            if (contact != null)
                            {
                                return $"User with the user name {userName} already exists";
                            }

                            var dwUser = new Dynamicweb.Security.UserManagement.User();
                            dwUser.Email = email;
                            dwUser.UserName = userName;
                            if (!dwUser.IsUserNameValid())
                            {
                                return $"User with the user name {userName} already exists in Dynamicweb";
                            }

                            var contactId = Guid.Empty;
                            // The CRM contact is created before the Dynamicweb user so that the
                            // new contact id can be stored as the user's ExternalID.
                            error = CreateNewCrmContact(email, userName, accountId, fieldValues,  addIn, out contactId);

                            // If Create threw, contactId stays Guid.Empty and the exception
                            // message in error is returned without saving a user.
                            if (contactId != Guid.Empty)
                            {

                                // Strips GRP_ from DestinationFolder, so GRP_12 gives group 12. A
                                // value that does not yield a positive number skips the group
                                // assignment.
                                var groupId = Converter.ToInt32(addIn.DestinationFolder.Replace("GRP_", ""));
                                if (groupId > 0)
                                {
                                    dwUser.AddToGroup(groupId);
                                }

                                FillUser(dwUser, fieldValues, accountId, contactId);
                                // The flag exists only around Save, so the user-saved subscriber
                                // sees it and does not sync this user back to CRM.
                                Context.Current.Items["FormSubmitUserCreation"] = true;
                                var userCreated = dwUser.Save();
                                Context.Current.Items.Remove("FormSubmitUserCreation");
                                if (!userCreated)
                                {
                                    // The CRM contact created above remains in CRM when the
                                    // Dynamicweb save fails.
                                    error = error + " Can not create the user in Dynamicweb";
                                }
                            }
                        }
                    }
                    else
                    {
                        return "Email can not be empty";
                    }
                }
                else
                {
                    error = $"Parent User with Id:{user.ID} and UserName: {user.UserName} has invalid customer number: {user.CustomerNumber}";
                }
            }
            else
            {
                error = "Parent user must be logged in before creating a new user";
            }

            return error;
        }

        /// <summary>
        /// Matches on the SystemName of the entry's linked field, case-insensitively. Returns null
        /// when no entry has a matching field.
        /// </summary>
        private string GetFieldValue(string systemName, List<SubmitData> fieldValues)
        {
            var submitData = fieldValues.FirstOrDefault(fv => fv.Field != null && string.Equals(systemName, fv.Field.SystemName, StringComparison.OrdinalIgnoreCase));
            return submitData?.Value;
        }

        /// <summary>
        /// Stages the form values on a new contact linked to the parent account. Returns null with
        /// id set to the created contact's id, or returns the exception message with id left as
        /// Guid.Empty when Create throws.
        /// </summary>
        private string CreateNewCrmContact(string email, string userName, Guid parentAccountId, List<SubmitData> fieldValues, CrmAddIn addIn, out Guid id)
        {
            id = new Guid();

            var contact = new Entity("contact");

            CrmConnector.AddOrUpdateAttribute(contact, "emailaddress1", email);
            CrmConnector.AddOrUpdateAttribute(contact, "new_username", userName);
            CrmConnector.AddOrUpdateAttribute(contact, "firstname", GetFieldValue("Name", fieldValues));
            CrmConnector.AddOrUpdateAttribute(contact, "lastname", GetFieldValue("Surname", fieldValues));
            CrmConnector.AddOrUpdateAttribute(contact, "jobtitle", GetFieldValue("Title", fieldValues));
            CrmConnector.AddOrUpdateAttribute(contact, "new_password", GetFieldValue("Desiredpassword", fieldValues));
            // donotbulkemail is the inverse of the email-permission checkbox; for example, a
            // checked box (true) stores false.
            CrmConnector.AddOrUpdateAttribute(contact, "donotbulkemail", !Converter.ToBoolean(GetFieldValue("CheckhereifDynamicwebmaysendyouemails", fieldValues)));
            CrmConnector.AddOrUpdateAttribute(contact, "parentcustomerid", new EntityReference("account", parentAccountId));

            try
            {

                id = CrmConnector.Create(contact, new Uri(addIn.WebServiceUrl), addIn.ClientCredentials);
            }
            catch (Exception e)
            {
                return e.Message;
            }

            return null;
        }

        /// <summary>
        /// Copies the same form values onto the Dynamicweb user, stores the parent account id as
        /// CustomerNumber and the CRM contact id as ExternalID, and activates the user.
        /// EmailAllowed takes the checkbox value directly, the opposite sense of donotbulkemail.
        /// </summary>
        private void FillUser(Dynamicweb.Security.UserManagement.User user, List<SubmitData> fieldValues, Guid accountId, Guid externalId)
        {
            var firstName = GetFieldValue("Name", fieldValues);
            var lastName = GetFieldValue("Surname", fieldValues);
            user.Name = XmlFormatter.GetUserFullName(firstName, lastName);
            user.FirstName = firstName;
            user.LastName = lastName;
            user.JobTitle = GetFieldValue("Title", fieldValues);
            user.Password = GetFieldValue("Desiredpassword", fieldValues);
            user.CustomerNumber = accountId.ToString();
            user.Company = GetFieldValue("Company", fieldValues);
            user.ExternalID = externalId.ToString();
            user.EmailAllowed = Converter.ToBoolean(GetFieldValue("CheckhereifDynamicwebmaysendyouemails", fieldValues));
            user.Active = true;
        }
    }
}
