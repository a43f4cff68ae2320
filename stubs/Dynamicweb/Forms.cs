// Stand-in for the host CMS (its forms): forms kept in /Files/System/Forms.xml under the site root,
// the forms module as a content module sees the request, and its before-content notification.
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Xml.Linq;
using Dynamicweb.Extensibility.Notifications;

namespace Dynamicweb.Forms
{
    public enum FieldType
    {
        Text,
        Password,
        CheckBox,
        File
    }

    public class Field
    {
        public int ID { get; set; }

        public string Name { get; set; }

        public string SystemName { get; set; }

        public FieldType Fieldtype { get; set; }
    }

    /// <summary>&lt;form id name maxSubmits submits&gt;&lt;field id name systemName type/&gt;...&lt;/form&gt;.</summary>
    public class Form
    {
        public int ID { get; set; }

        public string Name { get; set; }

        public int MaxSubmits { get; set; }

        public int Submits { get; set; }

        public List<Field> Fields { get; set; } = new List<Field>();

        public static List<Form> GetForms() => Site.Load("/Files/System/Forms.xml", "forms").Elements("form").Select(f => new Form
        {
            ID = (int)f.Attribute("id"),
            Name = (string)f.Attribute("name"),
            MaxSubmits = (int?)f.Attribute("maxSubmits") ?? 0,
            Submits = (int?)f.Attribute("submits") ?? 0,
            Fields = f.Elements("field").Select(x => new Field
            {
                ID = (int)x.Attribute("id"),
                Name = (string)x.Attribute("name"),
                SystemName = (string)x.Attribute("systemName"),
                Fieldtype = (string)x.Attribute("type") == "File" ? FieldType.File : FieldType.Text
            }).ToList()
        }).ToList();

        public static Form GetFormById(int id) => GetForms().FirstOrDefault(f => f.ID == id);
    }

    public class SubmitData
    {
        public int FieldID { get; set; }

        public string Fieldname { get; set; }

        public string Value { get; set; }

        public Field Field => Form.GetForms().SelectMany(f => f.Fields).FirstOrDefault(f => f.ID == FieldID);
    }

    public class ModuleProperties
    {
        public NameValueCollection Values { get; } = new NameValueCollection();

        public string get_Value(string name) => Values[name];
    }

    /// <summary>The forms module on a page: its properties and the current request.</summary>
    public class FormsModule
    {
        public ModuleProperties Properties { get; } = new ModuleProperties();

        public string RequestContext(string name) => Context.Current.Request[name];

        public bool MaxSubmitsReached(Form form) => form.MaxSubmits > 0 && form.Submits >= form.MaxSubmits;

        public string HandleMaxSubmitCountAction() => "The form has reached its maximum number of submits";

        /// <summary>The stand-in receives no uploads: a file field keeps the file name posted.</summary>
        public string SaveFormFiles(Field field) => RequestContext(field.SystemName);
    }
}

namespace Dynamicweb.Forms.Notifications.Frontend
{
    public class OnBeforeContentArgs : NotificationArgs
    {
        public FormsModule ContentModule { get; set; }

        public bool StopExecution { get; set; }

        public string Output { get; set; }
    }
}

namespace Dynamicweb.SystemTools.Security
{
    public static class FormAntispam
    {
        /// <summary>The stand-in host has no spam filter: every post passes.</summary>
        public static void SpamCheck() { }
    }
}
