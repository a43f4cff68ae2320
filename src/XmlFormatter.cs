/*
 * Builds the XML import document for the AccessUser table from CRM contact entities: a root tables
 * element holding one table element, with one item element per entity. Each item gets a column tag
 * for each requested column, then the group id, a name, an active flag and ten account fields
 * looked up through the contact's parent customer. Values come through the EntityExtensions string
 * conversions. Tags are made by Helper.GetColumnTag, or by Helper.GetIsNullColumnTag where owner
 * or account data is missing.
 */
using System;
using System.Xml;

using Dynamicweb.DataIntegration.ImportExport;
using Microsoft.Xrm.Sdk;
using System.Collections;
using System.Collections.Generic;

using CrmIntegration.Helpers;
using Microsoft.Xrm.Sdk.Client;

namespace CrmIntegration
{
    public class XmlFormatter
    {
        /// <summary>
        /// users must not be null; an empty collection still yields the declaration, the root and
        /// an empty table element. accounts maps a parent account id string to an AccountInfo.
        /// </summary>
        public static XmlDocument GetImportXml(EntityCollection users, string importGroupID, List<string> columns, Hashtable accounts)
        {
            XmlDocument xDoc = new XmlDocument();
            XmlDeclaration dec = xDoc.CreateXmlDeclaration("1.0", "UTF-8", "yes");
            xDoc.AppendChild(dec);

            XmlElement root = xDoc.CreateElement("tables");

            XmlElement outerTable = xDoc.CreateElement("table");
            outerTable.SetAttribute("tableName", "AccessUser");

            if (users.Entities != null && users.Entities.Count > 0)
            {
                foreach (Entity user in users.Entities)
                {
                    var importRow = xDoc.CreateElement("item");
                    importRow.SetAttribute("table", "AccessUser");

                    foreach (var column in columns)
                    {
                        switch (column)
                        {
                            // Writes the inverse as AccessUserNewsletterAllowed: a stored True
                            // becomes false, False becomes true, and a missing value gives false.
                            // The raw value is also kept under its own column name.
                            case "donotbulkemail":
                                importRow.AppendChild(Helper.GetColumnTag(xDoc, "AccessUserNewsletterAllowed", !string.IsNullOrEmpty(user.GetAttributeValue("donotbulkemail")) ? (!bool.Parse(user.GetAttributeValue("donotbulkemail"))).ToString().ToLower() : "false"));
                                importRow.AppendChild(Helper.GetColumnTag(xDoc, column, user.GetAttributeValue(column)));
                                break;
                            // AccessUser_Owner takes the owner's display name, or a null tag when
                            // no name was loaded, while the ownerid column itself carries the
                            // owner's id string.
                            case "ownerid":
                                importRow.AppendChild(!string.IsNullOrEmpty(user.GetReferenceAttributeName(column)) ? Helper.GetColumnTag(xDoc, "AccessUser_Owner", user.GetReferenceAttributeName(column)) : Helper.GetIsNullColumnTag(xDoc, "AccessUser_Owner"));
                                importRow.AppendChild(Helper.GetColumnTag(xDoc, column, user.GetAttributeValue(column)));
                                break;
                            default:
                                importRow.AppendChild(Helper.GetColumnTag(xDoc, column, user.GetAttributeValue(column)));
                                break;
                        }
                    }

                    importRow.AppendChild(Helper.GetColumnTag(xDoc, "AccessUserGroups", importGroupID));
                    // Falls back to the first and last name when fullname is missing or empty.
                    var fullName = user.GetAttributeValue("fullname");
                    if (string.IsNullOrEmpty(fullName))
                    {
                        fullName = GetUserFullName(user.GetAttributeValue("firstname"), user.GetAttributeValue("lastname"));
                    }
                    importRow.AppendChild(Helper.GetColumnTag(xDoc, "AccessUserName", fullName));
                    // statecode is read through GetAttributeValue and parsed by Helper.ParseBool;
                    // when that gives no value, the tag is written with a null value.
                    bool? userActive = Helper.ParseBool(user.GetAttributeValue("statecode"));
                    importRow.AppendChild(Helper.GetColumnTag(xDoc, "AccessUserActive", userActive.HasValue ? userActive.ToString() : null));

                    FillAccountFields(user, xDoc, importRow, accounts);

                    outerTable.AppendChild(importRow);
                }
            }

            root.AppendChild(outerTable);
            xDoc.AppendChild(root);
            return xDoc;
        }

        
        /// <summary>
        /// Adds the same ten tags to every item in a fixed order. Each tag holds the account value,
        /// or is a null tag when there is no matching account or the value is empty, so every item
        /// has the same set of account tags.
        /// </summary>
        private static void FillAccountFields(Entity user, XmlDocument xDoc, XmlElement item, Hashtable accounts)
        {
            AccountInfo account = null;
            // For a lookup, GetAttributeValue returns the id as a GUID string, so accounts must be
            // keyed by that same string form for a match.
            string accountId = user.GetAttributeValue("parentcustomerid");
            if (!string.IsNullOrEmpty(accountId) && accounts.ContainsKey(accountId))
            {
                account = (AccountInfo)accounts[accountId];
            }
            item.AppendChild((account != null && !string.IsNullOrEmpty(account.Name)) ? Helper.GetColumnTag(xDoc, "AccessUserCompany", account.Name) : Helper.GetIsNullColumnTag(xDoc, "AccessUserCompany"));
            item.AppendChild((account != null && !string.IsNullOrEmpty(account.Nacecode)) ? Helper.GetColumnTag(xDoc, "AccessUser_NaceCode", account.Nacecode) : Helper.GetIsNullColumnTag(xDoc, "AccessUser_NaceCode"));
            item.AppendChild((account != null && !string.IsNullOrEmpty(account.Zip)) ? Helper.GetColumnTag(xDoc, "AccessUserZip", account.Zip) : Helper.GetIsNullColumnTag(xDoc, "AccessUserZip"));
            item.AppendChild((account != null && !string.IsNullOrEmpty(account.City)) ? Helper.GetColumnTag(xDoc, "AccessUserCity", account.City) : Helper.GetIsNullColumnTag(xDoc, "AccessUserCity"));
            item.AppendChild((account != null && !string.IsNullOrEmpty(account.Country)) ? Helper.GetColumnTag(xDoc, "AccessUserCountry", account.Country) : Helper.GetIsNullColumnTag(xDoc, "AccessUserCountry"));

            item.AppendChild((account != null && !string.IsNullOrEmpty(account.Category)) ? Helper.GetColumnTag(xDoc, "AccessUser_ParentCategory", account.Category) : Helper.GetIsNullColumnTag(xDoc, "AccessUser_ParentCategory"));
            item.AppendChild((account != null && !string.IsNullOrEmpty(account.PartnerType)) ? Helper.GetColumnTag(xDoc, "AccessUser_ParentPartnerType", account.PartnerType) : Helper.GetIsNullColumnTag(xDoc, "AccessUser_ParentPartnerType"));
            item.AppendChild((account != null && !string.IsNullOrEmpty(account.ErpSystem)) ? Helper.GetColumnTag(xDoc, "AccessUser_ErpSystem", account.ErpSystem) : Helper.GetIsNullColumnTag(xDoc, "AccessUser_ErpSystem"));
            item.AppendChild((account != null && !string.IsNullOrEmpty(account.PrimaryLineOfBusiness)) ? Helper.GetColumnTag(xDoc, "AccessUser_PrimaryLineOfBusiness", account.PrimaryLineOfBusiness) : Helper.GetIsNullColumnTag(xDoc, "AccessUser_PrimaryLineOfBusiness"));
            item.AppendChild((account != null && !string.IsNullOrEmpty(account.Number)) ? Helper.GetColumnTag(xDoc, "AccessUser_PartnerAccountNumber", account.Number) : Helper.GetIsNullColumnTag(xDoc, "AccessUser_PartnerAccountNumber"));
        }

        /// <summary>
        /// Joins both names with a space when both are present, otherwise returns whichever one is
        /// non-empty: (Ann, empty) gives Ann and (null, Lee) gives Lee. When both are empty it
        /// returns lastName as passed, which may be null or empty.
        /// </summary>
        internal static string GetUserFullName(string firstName, string lastName)
        {
            if (!string.IsNullOrEmpty(firstName) && !string.IsNullOrEmpty(lastName))
            {
                return string.Format("{0} {1}", firstName, lastName);
            }
            return string.IsNullOrEmpty(firstName) ? lastName : firstName;
        }
    }
}
