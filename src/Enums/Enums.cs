using System.Linq;

namespace CrmIntegration.Enums
{
    /// <summary>
    /// Represents the status of the contact.
    /// </summary>
    public enum CrmContactState
    {
        /// <summary>
        /// Active
        /// </summary>
        Active = 0,

        /// <summary>
        /// Inactive
        /// </summary>
        Inactive = 1
    }

    /// <summary>
    /// Represents the type of subscription when individual sales people subscribe
    /// or unsubscribe the contact from sales literature or other mass mailings instead
    /// of using a campaign activity.
    /// </summary>
    public enum CrmSubscriptionTypeCode
    {
        /// <summary>
        /// Subscribed
        /// </summary>
        Subscribed = 0,

        /// <summary>
        /// Unsubscribed
        /// </summary>
        Unsubscribed = 1
    }

    /// <summary>
    /// Represents the result of the campaign response.
    /// </summary>
    public enum CrmResult
    {
        /// <summary>
        /// Canceled
        /// </summary>
        Canceled = 262130
    }

    /// <summary>
    /// Represents the status of the campaign response.
    /// </summary>
    public enum CrmStatuscode
    {
        /// <summary>
        /// Responded
        /// </summary>
        Responded = 1,
        /// <summary>
        /// No Response
        /// </summary>
        NoResponse = 2,
        /// <summary>
        /// Contacted
        /// </summary>
        Contacted = 3,

        /// <summary>
        /// Canceled
        /// </summary>
        Canceled = 262130
    }

    /// <summary>
    /// These names are not used by the code in this file.
    /// </summary>
    public enum CrmEntities
    {
        Lead,
        CampaignResponse,
        Campaign,
        Account,
        Contact,
        ActivityMimeAttachment
    }

    /// <summary>
    /// These values stand in pairs with form IDs configured elsewhere; changing them breaks the
    /// match.
    /// </summary>
    public enum QuickFormID
    {
        OptInExtended = 10,
        OptOutRetention01 = 9
    }

    /// <summary>
    /// This file compares these values with the CRM activity statecode to decide whether an
    /// activity may still be updated.
    /// </summary>
    public enum CrmActivityState
    {
        Open = 0,
        Completed = 1,
        Canceled = 2
    }

    /// <summary>
    /// WaitingforPlanning sits outside the standard range, so it must match the option value
    /// defined in the CRM system.
    /// </summary>
    public enum CrmActivityStatus
    {
        NotStarted = 2,
        INprogress = 3,
        WaitingonSomeoneElse = 4,
        Deferred = 5,
        WaitingforPlanning = 100001,
        Received = 6,
    }
}
