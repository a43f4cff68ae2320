/*
 * Static wrappers around the Xrm organization service that query contacts, accounts and marketing
 * activity records, create and update records, and set entity attributes. Each data call opens its
 * own OrganizationServiceProxy from the given Uri and ClientCredentials through GetCrmServiceProxy
 * and disposes it when the call returns, so no connection state is shared between calls.
 * GetContacts, GetAccounts and GetExistingActivities build a QueryExpression and hand it to
 * RetrieveMultiple, which pages through every result. AddActivity fills a new entity through
 * AddOrUpdateAttribute and passes it to Create.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel.Description;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Messages;

namespace CrmIntegration
{
    public class CrmConnector
    {
        /// <summary>
        /// Fallback owner used by AddActivity when the caller passes no owner id; the record is
        /// then assigned to the systemuser with this id.
        /// </summary>
        private static readonly Guid PartnerSupportDynamicwebGuid = new Guid("1EEC55F9-BEA1-E611-80F9-5065F38A4A61");

        /// <summary>
        /// Builds a fresh proxy for a single call; callers wrap it in using so it is disposed after
        /// their one request or paging loop. Exceptions from the SDK constructor propagate to the
        /// caller.
        /// </summary>
        private static OrganizationServiceProxy GetCrmServiceProxy(Uri uri, ClientCredentials clientCredentials)
        {
            var organizationServiceProxy = new OrganizationServiceProxy(uri, null, clientCredentials, null);

            if (organizationServiceProxy == null)
                throw new Exception("Error: Crm connection service proxy is null. Check service Url and logon credentials");

            return organizationServiceProxy;
        }

        /// <summary>
        /// Returns every contact that has both an id and a primary email address, loading only the
        /// requested columns. columns must not be null, because ToArray is called on it.
        /// </summary>
        public static EntityCollection GetContacts(Uri uri, ClientCredentials clientCredentials, List<string> columns)
        {
            var attribs = new ColumnSet(columns.ToArray());
            var query = new QueryExpression();
            query.EntityName = "contact"; 
            query.ColumnSet = attribs;
            // Top-level AND filter that holds no conditions of its own, only the nested filters
            // added below.
            query.Criteria = new FilterExpression(LogicalOperator.And);
            // These two filters require the value to be present; both are ANDed into the main
            // criteria.
            var hasGuidCondition = new FilterExpression(LogicalOperator.And);

            hasGuidCondition.Conditions.Add(new ConditionExpression("contactid", ConditionOperator.NotNull));
            var hasEmailCondition = new FilterExpression(LogicalOperator.And);
            hasEmailCondition.Conditions.Add(new ConditionExpression("emailaddress1", ConditionOperator.NotNull));
            query.Criteria.Filters.AddRange(hasGuidCondition, hasEmailCondition);

            return RetrieveMultiple(query, uri, clientCredentials);
        }
        /// <summary>
        /// Returns accounts with a fixed set of columns, limited by the link below to accounts that
        /// have at least one contact whose statuscode is 1.
        /// </summary>
        public static EntityCollection GetAccounts(Uri uri, ClientCredentials clientCredentials)
        {
            string[] attributes = {
                "accountid",
                "accountcategorycode",
                "name", 
                "nn_primarytradecodeno",
                "new_partnertype",
                "new_erpsystem", 
                "new_country",
                "address1_city", 
                "address1_postalcode",
                "new_primarylineofbusiness",
                "accountnumber"
            };

            var attribs = new ColumnSet(attributes);
            var query = new QueryExpression();
            
            query.EntityName = "account";
            query.ColumnSet = attribs;
            query.Criteria = new FilterExpression(LogicalOperator.And);
            var hasGuidCondition = new FilterExpression(LogicalOperator.And);

            hasGuidCondition.Conditions.Add(new ConditionExpression("accountid", ConditionOperator.NotNull)); 
            // Joins account.accountid to contact.accountid. A LinkEntity joins inner by default,
            // so an account without a matching contact is left out of the result.
            var hasContactsWithStatusActive = new LinkEntity();
            hasContactsWithStatusActive.LinkFromEntityName = "account";
            hasContactsWithStatusActive.LinkFromAttributeName = "accountid";
            hasContactsWithStatusActive.LinkToEntityName = "contact";
            hasContactsWithStatusActive.LinkToAttributeName = "accountid";

            var hasActiveContacts = new ConditionExpression("statuscode", ConditionOperator.Equal, 1);
                     
            hasContactsWithStatusActive.LinkCriteria = new FilterExpression();
            hasContactsWithStatusActive.LinkCriteria.FilterOperator = LogicalOperator.And;
            hasContactsWithStatusActive.LinkCriteria.Conditions.Add(hasActiveContacts);

            query.LinkEntities.Add(hasContactsWithStatusActive);

            // Only the id filter goes into the main criteria. The contact status condition sits on
            // the link, so it filters the joined contacts rather than the account row.
            query.Criteria.Filters.AddRange(hasGuidCondition);

            return RetrieveMultiple(query, uri, clientCredentials);
        }

        /// <summary>
        /// Reads every marketing activity that has a new_dwkey, newest first by createdon;
        /// RetrieveMultiple keeps this order across pages. Callers get the key, state, subject and
        /// description of each record.
        /// </summary>
        public static EntityCollection GetExistingActivities(Uri uri, ClientCredentials clientCredentials)
        {
            var dwKeyCondition = new ConditionExpression("new_dwkey", ConditionOperator.NotNull);
            var filter = new FilterExpression(LogicalOperator.And);
            filter.Conditions.Add(dwKeyCondition);

            var query = new QueryExpression("new_activitiesfromemailmarketing");
            query.ColumnSet = new ColumnSet("activityid", "new_dwkey", "statecode", "subject", "description");
            query.Criteria = filter;

            query.AddOrder("createdon", OrderType.Descending);
            return RetrieveMultiple(query, uri, clientCredentials);
        }

        /// <summary>
        /// Creates one activity record and returns the id the service assigns. When a contact id is
        /// given, it is written to both regardingobjectid and new_contact; without one, neither is
        /// set. A null ownerid falls back to the fixed owner above, so the record always gets an
        /// owner.
        /// </summary>
        public static Guid AddActivity(Guid? contactID, string subject, string description, string dwKey, Uri uri, ClientCredentials clientCredentials, Guid? ownerid)
        {
            Entity entity = new Entity("new_activitiesfromemailmarketing");
            if (contactID.HasValue)
            {
                AddOrUpdateAttribute(entity, "regardingobjectid", new EntityReference("contact", contactID.Value));
                AddOrUpdateAttribute(entity, "new_contact", new EntityReference("contact", contactID.Value));
            }
            if(!ownerid.HasValue)
            {
                ownerid = PartnerSupportDynamicwebGuid;
            }
            AddOrUpdateAttribute(entity, "ownerid", new EntityReference("systemuser", ownerid.Value));
            AddOrUpdateAttribute(entity, "subject", subject);
            AddOrUpdateAttribute(entity, "description", description);
            AddOrUpdateAttribute(entity, "new_dwkey", dwKey);
            // Opens its own proxy; a service error from Create is not caught here.
            return Create(entity, uri, clientCredentials);
        }

        /// <summary>
        /// Runs the query page by page on one proxy and gathers all rows into a single collection.
        /// It overwrites query.PageInfo, so after return the caller's query object still holds the
        /// settings of the last page.
        /// </summary>
        public static EntityCollection RetrieveMultiple(QueryExpression query, Uri uri, ClientCredentials clientCredentials)
        {
            EntityCollection ec = new EntityCollection();

            using (var organizationServiceProxy = GetCrmServiceProxy(uri, clientCredentials))
            {
                // this will loop and get all attribute data
                query.PageInfo = new PagingInfo();
                // Fetches 5000 rows per request. For 12,000 matching rows the loop fetches pages
                // 1, 2 and 3 with 5000, 5000 and 2000 rows, then stops when the third page reports
                // no more records.
                query.PageInfo.Count = 5000;
                query.PageInfo.PageNumber = 1;
                // Page one starts without a cookie; each later page passes the cookie from the
                // previous response so the server continues where it stopped.
                query.PageInfo.PagingCookie = null;

                while (true)
                {
                    EntityCollection entityCollection = organizationServiceProxy.RetrieveMultiple(query);
                    // The null-conditional check skips a page whose Entities is null as well as an
                    // empty page, so nothing is added for it.
                    if (entityCollection.Entities?.Count > 0)
                    {
                        ec.Entities.AddRange(entityCollection.Entities);
                    }

                    // Check for more records, if it returns true.
                    if (entityCollection.MoreRecords)
                    {
                        // Increment the page number to retrieve the next page.
                        query.PageInfo.PageNumber++;
                        // Set the paging cookie to the paging cookie returned from current results.
                        query.PageInfo.PagingCookie = entityCollection.PagingCookie;
                    }
                    else
                    {
                        // If no more records are in the result nodes, exit the loop.
                        break;
                    }
                }
            }

            return ec;
        }

        /// <summary>
        /// Returns the record with the given columns, or null when the service call throws for any
        /// reason, so a missing record and a failed request look the same to the caller. Errors
        /// while building the proxy happen outside the try and still propagate.
        /// </summary>
        public static Entity Retrieve(string entityName, Guid id, ColumnSet columnSet, Uri uri, ClientCredentials clientCredentials)
        {
            Entity entity = null;

            using (var organizationServiceProxy = GetCrmServiceProxy(uri, clientCredentials))
            {
                try
                {
                    entity = organizationServiceProxy.Retrieve(entityName, id, columnSet);
                }
                catch
                {
                    entity = null;
                }
            }

            return entity;
        }

        /// <summary>
        /// Returns the new record's id. Guid.Empty is only the starting value, because an exception
        /// from Create leaves the method without a return.
        /// </summary>
        public static Guid Create(Entity entity, Uri uri, ClientCredentials clientCredentials)
        {
            Guid guid = Guid.Empty;

            using (var organizationServiceProxy = GetCrmServiceProxy(uri, clientCredentials))
            {
                guid = organizationServiceProxy.Create(entity);
            }

            return guid;
        }

        /// <summary>
        /// Sends the attributes set on entity, which must carry the id of the record to change.
        /// Service errors propagate.
        /// </summary>
        public static void Update(Entity entity, Uri uri, ClientCredentials clientCredentials)
        {
            using (var organizationServiceProxy = GetCrmServiceProxy(uri, clientCredentials))
            {
                organizationServiceProxy.Update(entity);
            }
        }

        /// <summary>
        /// Sets name to value, overwriting an existing attribute or adding a new one. A null entity
        /// or a null attribute collection makes the call do nothing, with no error.
        /// </summary>
        public static void AddOrUpdateAttribute(Entity entity, string name, object value)
        {
            if (entity != null && entity.Attributes != null)
            {
                if (entity.Contains(name))
                    entity[name] = value;
                else
                    entity.Attributes.Add(new KeyValuePair<string, object>(name, value));
            }
        }
    }
}
