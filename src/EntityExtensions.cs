/*
 * Extension methods that turn a CRM entity attribute into a string for export. They return null
 * when the entity is null, lacks the attribute or holds null for it. GetAttributeValue picks the
 * text by the value's type, and GetReferenceAttributeName returns a lookup's display name instead
 * of its id.
 */
using System;
using System.Globalization;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Messages;

namespace CrmIntegration
{
    public static class EntityExtensions
    {
        /// <summary>
        /// Gets its result by the value's type. A reference gives its Id as a GUID string. An
        /// option set gives its formatted label, or null without one. A boolean gives True or
        /// False, which bool.Parse in XmlFormatter accepts. A date uses the invariant pattern
        /// yyyy-MM-dd HH:mm:ss. Any other value prefers its formatted value over the raw ToString.
        /// </summary>
        public static string GetAttributeValue(this Entity entity, string attributeName)
        {
            if (entity != null && entity.Contains(attributeName) && entity[attributeName] != null)
            {
                if (entity[attributeName] is EntityReference)
                {
                    var reference = entity[attributeName] as EntityReference;
                    if (reference != null)
                        return reference.Id.ToString();
                    return entity.FormattedValues.Contains(attributeName) ? entity.FormattedValues[attributeName] : null;
                }

                if (entity[attributeName] is OptionSetValue)
                    return entity.FormattedValues.Contains(attributeName) ? entity.FormattedValues[attributeName] : null;

                // Booleans are handled before the formatted-value fallback, so a formatted label
                // never replaces the True/False text that callers parse.
                if (entity[attributeName] is bool)
                    return entity[attributeName].ToString();

                if (entity[attributeName] is DateTime)
                    return ((DateTime)entity[attributeName]).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

                return (entity.FormattedValues.Contains(attributeName) ? entity.FormattedValues[attributeName] : entity[attributeName].ToString());
            }

            return null;
        }

        /// <summary>
        /// For a lookup, returns its Name, which is null when the service did not fill it. Any
        /// other non-null value gives its raw ToString and ignores formatted values.
        /// </summary>
        public static string GetReferenceAttributeName(this Entity entity, string attributeName)
        {
            if (entity != null && entity.Contains(attributeName) && entity[attributeName] != null)
            {
                if (entity[attributeName] is EntityReference)
                {
                    var reference = entity[attributeName] as EntityReference;
                    if (reference != null)
                        return reference.Name;
                    return null;
                }

                return entity[attributeName].ToString();
            }

            return null;
        }
    }
}
