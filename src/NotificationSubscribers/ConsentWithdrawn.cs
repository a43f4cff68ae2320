/*
 * Passes consent-withdrawn notifications that carry a consent to the shared consent handler; that
 * handler sets the flag from whether the consent's status is Given.
 */
using Dynamicweb.DataProcessing.Notifications;
using Dynamicweb.Extensibility.Notifications;

namespace CrmIntegration.NotificationSubscribers
{
    [Subscribe("DWN_DATAPROCESSING_CONSENT_WITHDRAWN")]
    public class ConsentWithdrawn : ConsentNotificationSubscriber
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
