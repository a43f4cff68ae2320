// Stand-in for the host CMS (its users): users kept in /Files/System/Users.xml under the site root,
// whose root names the logged-in extranet user (current="<id>"), and password hashing.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Dynamicweb.Configuration;
using Dynamicweb.Core;
using Dynamicweb.Extensibility.Notifications;
using Dynamicweb.Security.SystemTools;
using Dynamicweb.Security.UserManagement.Notifications;

namespace Dynamicweb.Security.UserManagement
{
    public enum UserPasswordHashAlgorithm
    {
        MD5,
        SHA512
    }

    public class CustomField
    {
        public string SystemName { get; set; }
    }

    public class CustomFieldValue
    {
        public CustomField CustomField { get; set; }

        public object Value { get; set; }
    }

    public class User
    {
        private const string Store = "/Files/System/Users.xml";
        private static readonly PropertyInfo[] Fields = typeof(User).GetProperties().Where(p => p.CanWrite && (p.PropertyType == typeof(string) || p.PropertyType == typeof(bool) || p.PropertyType == typeof(int))).ToArray();
        private string savedPassword = string.Empty;

        public int ID { get; set; }
        public string Name { get; set; } = string.Empty;
        public string FirstName { get; set; } = string.Empty;
        public string LastName { get; set; } = string.Empty;
        public string JobTitle { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public string UserName { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        public string Company { get; set; } = string.Empty;
        public string CustomerNumber { get; set; } = string.Empty;
        public string ExternalID { get; set; } = string.Empty;
        public bool EmailAllowed { get; set; }
        public bool Active { get; set; }

        internal List<int> Groups { get; } = new List<int>();

        public List<CustomFieldValue> CustomFieldValues { get; } = new List<CustomFieldValue>();

        internal static List<User> GetUsers() => Site.Load(Store, "users").Elements("user").Select(FromXml).ToList();

        public static User GetUserByID(int id) => GetUsers().FirstOrDefault(u => u.ID == id);

        public static User GetUserByEmailAddress(string email) => GetUsers().FirstOrDefault(u => string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase));

        public static User GetCurrentExtranetUser() => GetUserByID(Converter.ToInt32((string)Site.Load(Store, "users").Attribute("current")));

        /// <summary>A user name is valid when it is given and no other user has it.</summary>
        public bool IsUserNameValid() => !string.IsNullOrEmpty(UserName) && !GetUsers().Any(u => u.ID != ID && string.Equals(u.UserName, UserName, StringComparison.OrdinalIgnoreCase));

        public void AddToGroup(int groupId)
        {
            if (groupId > 0 && !Groups.Contains(groupId))
                Groups.Add(groupId);
        }

        public bool Save() => Save(true);

        /// <summary>
        /// Saves the user, a new one under the next free id. A changed password is hashed when the
        /// global setting EncryptPassword is on. Raises DWN_UM_USER_SAVED when notify is set.
        /// </summary>
        internal bool Save(bool notify)
        {
            if (Password != savedPassword && Converter.ToBoolean(SystemConfiguration.Instance.GetValue("/Globalsettings/Modules/Extranet/EncryptPassword")))
            {
                Enum.TryParse(SystemConfiguration.Instance.GetValue("/Globalsettings/Modules/Extranet/EncryptPasswordHash"), out UserPasswordHashAlgorithm algorithm);
                Password = Crypto.EncryptPassword(Password, algorithm);
            }
            XElement users = Site.Load(Store, "users");
            if (ID == 0)
                ID = users.Elements("user").Select(u => (int)u.Attribute("ID")).DefaultIfEmpty().Max() + 1;
            users.Elements("user").Where(u => (int)u.Attribute("ID") == ID).Remove();
            users.Add(new XElement("user",
                Fields.Select(p => new XAttribute(p.Name, Converter.ToString(p.GetValue(this)))),
                new XAttribute("Groups", string.Join(",", Groups)),
                CustomFieldValues.Select(v => new XElement("field", new XAttribute("name", v.CustomField.SystemName), Converter.ToString(v.Value)))));
            Site.Save(users, Store);
            savedPassword = Password;
            if (notify)
                NotificationManager.Notify("DWN_UM_USER_SAVED", new UserNotificationArgs { Subject = this });
            return true;
        }

        internal string Get(string name) => Converter.ToString(Fields.FirstOrDefault(p => p.Name == name)?.GetValue(this));

        /// <summary>Sets a user property by name, or else the custom field of that name.</summary>
        public void Set(string name, string value)
        {
            PropertyInfo property = Fields.FirstOrDefault(p => p.Name == name);
            if (property != null)
            {
                property.SetValue(this, property.PropertyType == typeof(bool) ? Converter.ToBoolean(value) : property.PropertyType == typeof(int) ? (object)Converter.ToInt32(value) : value ?? string.Empty);
                return;
            }
            CustomFieldValue field = CustomFieldValues.FirstOrDefault(v => v.CustomField.SystemName == name);
            if (field == null)
                CustomFieldValues.Add(field = new CustomFieldValue { CustomField = new CustomField { SystemName = name } });
            field.Value = value;
        }

        private static User FromXml(XElement element)
        {
            var user = new User();
            foreach (XAttribute attribute in element.Attributes().Where(a => a.Name != "Groups"))
                user.Set(attribute.Name.LocalName, attribute.Value);
            foreach (XElement field in element.Elements("field"))
                user.Set((string)field.Attribute("name"), field.Value);
            foreach (string group in ((string)element.Attribute("Groups") ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                user.AddToGroup(Converter.ToInt32(group));
            user.savedPassword = user.Password;
            return user;
        }
    }
}

namespace Dynamicweb.Security.UserManagement.Notifications
{
    public class UserNotificationArgs : NotificationArgs
    {
        public User Subject { get; set; }
    }
}

namespace Dynamicweb.Security.SystemTools
{
    public static class Crypto
    {
        /// <summary>The password's hash as hex: 32 characters for MD5, 128 for SHA512.</summary>
        public static string EncryptPassword(string password, Dynamicweb.Security.UserManagement.UserPasswordHashAlgorithm algorithm)
        {
            using (HashAlgorithm hash = algorithm == UserManagement.UserPasswordHashAlgorithm.SHA512 ? (HashAlgorithm)SHA512.Create() : MD5.Create())
            {
                return string.Concat(hash.ComputeHash(Encoding.UTF8.GetBytes(password ?? string.Empty)).Select(b => b.ToString("X2")));
            }
        }
    }
}
