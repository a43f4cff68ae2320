// Stand-in for the host CMS (its core types): the request context, conversions, files, logs,
// settings and the plain XML stores under the site root that the other stand-in types keep.
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Web;
using System.Xml.Linq;
using System.Xml.XPath;

namespace Dynamicweb
{
    /// <summary>The current request as the CMS hands it on; the host fills it for each call.</summary>
    public class Context
    {
        public static Context Current { get; set; } = new Context();

        public static Mailing CurrentMailing { get; } = new Mailing();

        public Request Request { get; } = new Request();

        public IDictionary Items { get; } = new Hashtable();
    }

    public class Request
    {
        public NameValueCollection Values { get; } = new NameValueCollection();

        public string HttpMethod { get; set; } = "GET";

        public string Path { get; set; } = "/Default.aspx";

        public string this[string name] => Values[name];
    }

    public class Mailing
    {
        public string Subject { get; } = string.Empty;
    }

    /// <summary>Files under the site root, found through the current HttpContext.</summary>
    internal static class Site
    {
        public static string MapPath(string path) => HttpContext.Current.Server.MapPath(path);

        public static XElement Load(string path, string rootName)
        {
            string file = MapPath(path);
            return File.Exists(file) ? XElement.Load(file) : new XElement(rootName);
        }

        public static void Save(XElement root, string path)
        {
            string file = MapPath(path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            root.Save(file);
        }
    }
}

namespace Dynamicweb.Core
{
    public static class Converter
    {
        public static int ToInt32(object value) =>
            int.TryParse(ToString(value), NumberStyles.Integer, CultureInfo.InvariantCulture, out int result) ? result : 0;

        public static DateTime ToDateTime(object value) =>
            value is DateTime date ? date : DateTime.TryParse(ToString(value), CultureInfo.InvariantCulture, DateTimeStyles.None, out date) ? date : DateTime.MinValue;

        public static bool ToBoolean(object value)
        {
            string text = ToString(value).Trim();
            return text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase) || text.Equals("on", StringComparison.OrdinalIgnoreCase);
        }

        public static string ToString(object value) =>
            value == null || value is DBNull ? string.Empty : Convert.ToString(value, CultureInfo.InvariantCulture);
    }
}

namespace Dynamicweb.Core.Helpers
{
    public static class TextFileHelper
    {
        public static void WriteTextFile(string text, string path, bool append)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            if (append)
                File.AppendAllText(path, text);
            else
                File.WriteAllText(path, text);
        }
    }
}

namespace Dynamicweb.Logging
{
    /// <summary>Appends dated lines to a log file.</summary>
    public class Logger
    {
        public Logger(string file)
        {
            File = file;
        }

        public string File { get; }

        public void Log(string message) => Core.Helpers.TextFileHelper.WriteTextFile($"{DateTime.Now:yyyy-MM-dd HH:mm:ss}: {message}{System.Environment.NewLine}", File, true);

        public void Error(string message) => Log("ERROR " + message);
    }

    /// <summary>Each named logger writes to /Files/System/Log/&lt;name&gt;.log under the site root.</summary>
    public class LogManager
    {
        public static LogManager Current { get; } = new LogManager();

        public Logger GetLogger(string name) => new Logger(Site.MapPath("/Files/System/Log/" + name + ".log"));
    }
}

namespace Dynamicweb.Configuration
{
    /// <summary>Global settings, read from /Files/GlobalSettings.config by their path.</summary>
    public class SystemConfiguration
    {
        public static SystemConfiguration Instance { get; } = new SystemConfiguration();

        public string GetValue(string path) => new XDocument(Site.Load("/Files/GlobalSettings.config", "Globalsettings")).XPathSelectElement(path)?.Value ?? string.Empty;
    }
}

namespace Dynamicweb.Data
{
    public static class Database
    {
        public static string SqlEscapeInjection(string value, bool strict) => value?.Replace("'", "''");
    }
}

namespace Dynamicweb.Environment
{
    /// <summary>A request under /Admin is the back end; any other is the front end.</summary>
    public static class ExecutingContext
    {
        public static bool IsBackEnd() => Context.Current.Request.Path.StartsWith("/Admin", StringComparison.OrdinalIgnoreCase);

        public static bool IsFrontEnd() => !IsBackEnd();
    }
}

namespace Dynamicweb.Content.Files
{
    public static class FilesAndFolders
    {
        public static string GetFilesFolderName() => "Files";
    }
}

namespace Dynamicweb.Content.Files.Information
{
    public enum MessageType
    {
        Information,
        Error
    }
}
