// Stand-in for the host CMS (its extensibility types): add-in attributes and settings, parameter
// editors, notifications dispatched to [Subscribe] classes, scheduled tasks and consent activities.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Dynamicweb.Core;
using Dynamicweb.Extensibility.Notifications;

namespace Dynamicweb.Extensibility.AddIns
{
    [AttributeUsage(AttributeTargets.Class)]
    public class AddInNameAttribute : Attribute
    {
        public AddInNameAttribute(string name) { }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class AddInLabelAttribute : Attribute
    {
        public AddInLabelAttribute(string label) { }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class AddInDescriptionAttribute : Attribute
    {
        public AddInDescriptionAttribute(string description) { }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class AddInIgnoreAttribute : Attribute
    {
        public AddInIgnoreAttribute(bool ignore) { }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class AddInParameterAttribute : Attribute
    {
        public AddInParameterAttribute(string name) { Name = name; }

        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class AddInParameterEditorAttribute : Attribute
    {
        public AddInParameterEditorAttribute(Type editor, string parameters) { }
    }

    public static class AddInManager
    {
        public static object CreateAddInInstance(Type type) => Activator.CreateInstance(type);
    }

    /// <summary>
    /// An add-in whose [AddInParameter] properties are set from saved settings:
    /// &lt;Parameters&gt;&lt;Parameter name="..."&gt;value&lt;/Parameter&gt;...&lt;/Parameters&gt;.
    /// </summary>
    public abstract class ConfigurableAddIn
    {
        public void LoadParametersFromXml(string xml)
        {
            foreach (XElement parameter in XElement.Parse(xml).Elements("Parameter"))
            {
                PropertyInfo property = GetType().GetProperties().FirstOrDefault(p => p.GetCustomAttribute<AddInParameterAttribute>()?.Name == (string)parameter.Attribute("name"));
                property?.SetValue(this, property.PropertyType == typeof(bool) ? (object)Converter.ToBoolean(parameter.Value) : parameter.Value);
            }
        }
    }
}

namespace Dynamicweb.Extensibility.Editors
{
    public class TextParameterEditor
    {
        public const string MailingLabeledTextBoxClassName = "MailingLabeledTextBox";
    }

    public class DropDownParameterEditor { }

    public class UserGroupParameterEditor { }

    public class YesNoParameterEditor { }

    public interface IDropDownOptions
    {
        Hashtable GetOptions(string dropdownName);
    }

    public class ListItem
    {
        public string Text { get; set; }

        public string Value { get; set; }
    }

    /// <summary>The tags a mailing text may hold: a tag's value is what an editor types, its wrapped name what a template holds.</summary>
    public static class TagNames
    {
        public const string NewsletterSubject = "{{NewsletterSubject}}";

        public static IEnumerable<ListItem> GetItems(string className) => new[] { new ListItem { Text = "Newsletter subject", Value = NewsletterSubject } };

        public static string Wrap(string name) => "<!--@" + name + "-->";
    }
}

namespace Dynamicweb.Extensibility.Notifications
{
    public class NotificationArgs { }

    public abstract class NotificationSubscriber
    {
        public virtual void OnNotify(string notification, NotificationArgs args) { }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class SubscribeAttribute : Attribute
    {
        public SubscribeAttribute(string notification) { Notification = notification; }

        public string Notification { get; }
    }

    public static class NotificationManager
    {
        /// <summary>Calls every [Subscribe] class of this notification in the loaded add-ins.</summary>
        public static void Notify(string notification, NotificationArgs args)
        {
            string host = typeof(NotificationManager).Assembly.GetName().Name;
            var subscribers = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a.GetReferencedAssemblies().Any(r => r.Name == host))
                .SelectMany(a => a.GetTypes())
                .Where(t => !t.IsAbstract && typeof(NotificationSubscriber).IsAssignableFrom(t) && t.GetCustomAttributes<SubscribeAttribute>().Any(s => s.Notification == notification));
            foreach (Type subscriber in subscribers.ToList())
            {
                ((NotificationSubscriber)Activator.CreateInstance(subscriber)).OnNotify(notification, args);
            }
        }
    }
}

namespace Dynamicweb.Scheduling
{
    public class Task
    {
        public string Name { get; set; }

        public string Assembly { get; set; }

        public string AddInSettings { get; set; }
    }

    /// <summary>The scheduled tasks of /Files/System/ScheduledTasks.xml: &lt;task name assembly&gt;&lt;Parameters/&gt;&lt;/task&gt;.</summary>
    public class TaskCollection : List<Task>
    {
        public TaskCollection()
        {
            AddRange(Site.Load("/Files/System/ScheduledTasks.xml", "tasks").Elements("task").Select(t => new Task
            {
                Name = (string)t.Attribute("name"),
                Assembly = (string)t.Attribute("assembly"),
                AddInSettings = t.Elements().FirstOrDefault()?.ToString()
            }));
        }
    }
}

namespace Dynamicweb.DataProcessing
{
    public enum ConsentStatus
    {
        Given,
        Withdrawn
    }

    public class Activity
    {
        public string Id { get; set; }

        public string Name { get; set; }
    }

    public class Consent
    {
        public string ActivityId { get; set; }

        public string SubjectType { get; set; }

        public string SubjectId { get; set; }

        public ConsentStatus Status { get; set; }
    }

    /// <summary>The consent activities of /Files/System/ConsentActivities.xml.</summary>
    public class ActivityService
    {
        public IEnumerable<Activity> GetActivities() =>
            Site.Load("/Files/System/ConsentActivities.xml", "activities").Elements("activity")
                .Select(a => new Activity { Id = (string)a.Attribute("id"), Name = (string)a.Attribute("name") }).ToList();
    }
}

namespace Dynamicweb.DataProcessing.Notifications
{
    public class ConsentNotificationArgs : NotificationArgs
    {
        public Consent Consent { get; set; }
    }
}
