/*
 * Passes consent-given notifications that carry a consent to the shared consent handler, which
 * writes the consent flag to the matching CRM contact or creates a contact.
 */
using Dynamicweb.DataProcessing.Notifications;
using Dynamicweb.Extensibility.Notifications;

namespace CrmIntegration.NotificationSubscribers
{
    [Subscribe("DWN_DATAPROCESSING_CONSENT_GIVEN")]
    public class ConsentGiven : ConsentNotificationSubscriber
    {
        public override void OnNotify(string notification, NotificationArgs args)
        {
            var consentArgs = args as ConsentNotificationArgs;

            if (consentArgs != null && consentArgs.Consent != null)
            {
                OnNotify(consentArgs);
            }
        }
    }
}
