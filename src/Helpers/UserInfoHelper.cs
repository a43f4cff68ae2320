using Microsoft.Xrm.Sdk;

using System;
using System.Collections;

namespace CrmIntegration.Helpers
{
    /// <summary>
    /// Class which helps to collect user account info.
    /// </summary>
    public class UserInfoHelper
    {
        /// <summary>
        /// Gets the account info hashtable.
        /// </summary>
        /// <param name="accounts">The accounts.</param>
        /// <returns>Accounts with its Guid's and email addresses</returns>
        public static Hashtable GetAccountsHashTable(EntityCollection accounts)
        {
            Hashtable result = new Hashtable();
            if (accounts != null && accounts.Entities != null)
            {
                foreach (Entity e in accounts.Entities)
                {
                    Guid gVal;
                    // Accounts whose accountid is not a GUID, or that have no emailaddress1, are
                    // skipped. The indexer throws if either attribute is missing from the entity.
                    if (Guid.TryParse(e["accountid"]?.ToString(), out gVal) &&
                        e["emailaddress1"] != null)
                    {
                        // The key is the upper-case GUID, for example "1A2B...". The same account
                        // twice makes Add throw.
                        result.Add(gVal.ToString().ToUpper(), e["emailaddress1"].ToString());
                    }
                }
            }
            return result;
        }
    }
}
