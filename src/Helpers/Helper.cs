/*
 * Provides shared helpers for the CRM integration: looking up CRM contacts through the first CRM
 * add-in found, building column elements for an XML document, parsing yes-like text into a
 * boolean, and writing attribute values onto a CRM entity only when they differ. The UpdateField
 * overloads return true only when they actually wrote to the entity. UserInfoHelper converts
 * retrieved account entities into AccountInfo objects keyed by account id. No class keeps state
 * between calls, and each contact lookup creates its own subscriber.
 */
using System;
using System.Collections;
using System.Linq;
using System.Xml;
using CrmIntegration;
using Microsoft.Xrm.Sdk;
using CrmIntegration.NotificationSubscribers;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;

namespace CrmIntegration.Helpers
{
    public class Helper
    {
        /// <summary>
        /// Returns true only when a non-empty name is given, a CRM add-in is found and a contact
        /// with that user name exists. An empty name or a missing add-in counts as not taken.
        /// </summary>
        public static bool IsUserNameAlreadyTaken(string userName)
        {
            if (!String.IsNullOrEmpty(userName))
            {
                BaseNotificationSubscriber subscriber = new BaseNotificationSubscriber();
                CrmAddIn crmAddIn = subscriber.GetFirstFoundCrmAddIn();
                if (crmAddIn != null)
                {
                    Entity contact = subscriber.GetCrmContactByUserName(userName, crmAddIn);
                    return contact != null;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns null when no CRM add-in is found; otherwise it returns whatever the subscriber's
        /// email lookup returns.
        /// </summary>
        public static Entity GetContactByEmail(string email)
        {
            BaseNotificationSubscriber subscriber = new BaseNotificationSubscriber();
            CrmAddIn crmAddIn = subscriber.GetFirstFoundCrmAddIn();
            if (crmAddIn != null)
            {
                return subscriber.GetCrmContactByEmail(email, crmAddIn);
            }
            return null;
        }


        /// <summary>
        /// Creates a detached column element that the caller must append. A non-null value goes
        /// into a CDATA section, while null marks the column with isNull="true", so
        /// GetColumnTag(doc, "Email", null) matches GetIsNullColumnTag(doc, "Email"). An empty
        /// string is not null, so it produces an empty CDATA section instead.
        /// </summary>
        public static XmlElement GetColumnTag(XmlDocument xDoc, string name, string value)
        {
            XmlElement column = xDoc.CreateElement("column");
            column.SetAttribute("columnName", name);

            if (value != null)
            {
                column.AppendChild(xDoc.CreateCDataSection(value));
            }
            else
            {
                column.SetAttribute("isNull", "true");
            }

            return column;
        }

        public static XmlElement GetIsNullColumnTag(XmlDocument xDoc, string name)
        {
            XmlElement column = xDoc.CreateElement("column");
            column.SetAttribute("columnName", name);
            column.SetAttribute("isNull", "true");

            return column;
        }

        /// <summary>
        /// Although the return type is nullable, the method never returns null. Only "Aktiv",
        /// "Active" or "true" in any casing give true, so "TRUE" is true while "yes", "1" and null
        /// are false.
        /// </summary>
        public static bool? ParseBool(string text)
        {
            //Check if empty string return false
            if (!String.IsNullOrEmpty(text))
            {
                //If text = Active or Aktiv then return true
                if (String.Equals(text, "Aktiv", StringComparison.OrdinalIgnoreCase) || String.Equals(text, "Active", StringComparison.OrdinalIgnoreCase) || String.Equals(text, "true", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// Writes the value and returns true when the attribute is absent or its text differs
        /// ignoring case; returns false when nothing changed.
        /// </summary>
        public static bool UpdateField(Entity contact, string attribute, string value)
        {
            // An empty value never creates a missing attribute, but an empty value against an
            // existing attribute is still written.
            if (String.IsNullOrEmpty(value) && !contact.Contains(attribute))
            {
                return false;
            }

            // The case-insensitive comparison means a stored "abc" is left alone when the new
            // value is "ABC".
            if (!contact.Contains(attribute) || !String.Equals(contact[attribute].ToString(), value, StringComparison.OrdinalIgnoreCase))
            {
                CrmConnector.AddOrUpdateAttribute(contact, attribute, value);
                return true;
            }

            return false;
        }

        public static bool UpdateField(Entity contact, string attribute, DateTime? value)
        {
            // A null value clears the attribute only when it currently holds a non-null value, and
            // then returns true; otherwise nothing is written.
            if (!value.HasValue)
            {
                if (contact.Contains(attribute) && contact[attribute] != null)
                {
                    CrmConnector.AddOrUpdateAttribute(contact, attribute, null);
                    return true;
                }
            }
            else if (!contact.Contains(attribute) || contact[attribute] is DateTime && (DateTime)contact[attribute] != value.Value
                && value.Value != DateTime.MinValue
                && contact[attribute] != null)
            {
                // Because && binds tighter than ||, the write happens when the attribute is
                // absent, with any date including DateTime.MinValue. It also happens when the
                // stored value is a DateTime that differs from the new one and the new one is not
                // DateTime.MinValue. A stored value that is not a DateTime is never overwritten
                // here.
                CrmConnector.AddOrUpdateAttribute(contact, attribute, value.Value);
                return true;
            }

            return false;
        }
    }

    /// <summary>
    /// Flat holder for the account fields that GetAccountsHashTable copies from a CRM account
    /// entity, each kept as a string.
    /// </summary>
    public class AccountInfo
    {
        public string Name { get; set; }
        
        public string Zip { get; set; }
        
        public string City { get; set; }
        
        public string Country { get; set; }
        
        public string ID { get; set; }
        
        public string Category { get; set; }
        
        public string PartnerType { get; set; }
        
        public string Nacecode { get; set; }
        
        public string ErpSystem { get; set; }
        
        public string PrimaryLineOfBusiness { get; set; }
        
        public string Number { get; set; }
    }

    public class UserInfoHelper
    {
        /// <summary>
        /// Returns an empty table for a null collection and skips entities with no account id. When
        /// two entities share an id only the first is kept, so the table maps each distinct
        /// accountid to one AccountInfo.
        /// </summary>
        public static Hashtable GetAccountsHashTable(EntityCollection accounts)
        {
            Hashtable ret = new Hashtable();
            if (accounts != null && accounts.Entities != null)
            {
                String sAccountID = null;                
                foreach (Entity entity in accounts.Entities)
                {
                    sAccountID = entity.GetAttributeValue("accountid");
                    if (!String.IsNullOrEmpty(sAccountID) && !ret.ContainsKey(sAccountID))
                    {
                        AccountInfo info = new AccountInfo();
                        info.ID = sAccountID;
                        info.Category = entity.GetAttributeValue("accountcategorycode");
                        info.Country = entity.GetAttributeValue("new_country");
                        info.PartnerType = entity.GetAttributeValue("new_partnertype");
                        info.Nacecode = entity.GetAttributeValue("nn_primarytradecodeno");
                        info.ErpSystem = entity.GetAttributeValue("new_erpsystem");
                        info.Name = entity.GetAttributeValue("name");
                        info.Number = entity.GetAttributeValue("accountnumber");
                        info.Zip = entity.GetAttributeValue("address1_postalcode");
                        info.City = entity.GetAttributeValue("address1_city");
                        info.PrimaryLineOfBusiness = entity.GetAttributeValue("new_primarylineofbusiness");
                        ret.Add(sAccountID, info);
                    }
                }
            }
            return ret;
        }
    }
}
