// Stand-in for the application core of the host program (application info, logging, the
// string cipher, the config file and the console progress output). Only the members that the
// rule machine library calls are here.
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace TORLATIX.Core
{
    public delegate void Core_ShowProgress(object sender, string text, Color foreColor, FontStyle style, int option);

    public static class Core
    {
        /// <summary>
        /// Information about the running application, filled by the host at start.
        /// </summary>
        public static class Application
        {
            public static string Copyright { get; set; }
            public static string Version { get; set; }
            public static string Directory { get; set; }
            public static string WorkstationName { get; set; }
            public static Guid ProgramID { get; set; }
            public static string UserName { get; set; }
        }
    }

    /// <summary>
    /// Writes errors to the error output.
    /// </summary>
    public class LogHelper
    {
        public LogHelper(string source, string name, bool logDebugInfo)
        {
            LogDebugInfo = logDebugInfo;
        }

        public bool LogDebugInfo { get; set; }

        public void LogError(string position, Exception ex)
        {
            Console.Error.WriteLine(position + ": " + ex);
        }
    }

    /// <summary>
    /// The maker's cipher is not reproduced: this stand-in reads a stored field as Base64 of
    /// UTF-8 text.
    /// </summary>
    public class CryptoCoder
    {
        public string DecryptString(string value)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(value));
        }
    }

    /// <summary>
    /// Reads the config file directory/fileName; a missing file is an empty config. Format:
    /// &lt;Config&gt;&lt;Connection ID="..."&gt;&lt;Field&gt;...&lt;/Field&gt; (eight)&lt;/Connection&gt;
    /// &lt;Login Name="LastConnection"&gt;&lt;Value&gt;...&lt;/Value&gt;&lt;/Login&gt;&lt;/Config&gt;
    /// </summary>
    public class BaseConfig
    {
        private readonly XElement m_root;

        public BaseConfig(object owner, string fileName, string directory)
        {
            string path = Path.Combine(directory, fileName);
            m_root = File.Exists(path) ? XDocument.Load(path).Root : new XElement("Config");
        }

        /// <summary>
        /// The eight stored fields of the login's connection, or an empty array.
        /// </summary>
        public object[] GetConnection(string loginId)
        {
            return Values("Connection", "ID", loginId, "Field");
        }

        public object[] GetLogin(string name)
        {
            return Values("Login", "Name", name, "Value");
        }

        public static T Scalar<T>(object[] values, int index)
        {
            return values != null && index < values.Length ? (T)values[index] : default(T);
        }

        private object[] Values(string element, string key, string name, string value)
        {
            XElement entry = m_root.Elements(element).FirstOrDefault(e => (string)e.Attribute(key) == name);
            return entry == null ? new object[0] : entry.Elements(value).Select(v => (object)v.Value).ToArray();
        }
    }
}

namespace TORLATIX.WinApi
{
    public static class ConsoleDebugger
    {
        /// <summary>
        /// Writes the text in the console colours nearest to the given ones.
        /// </summary>
        public static void WriteSpecial(string text, Color foreColor, Color backColor)
        {
            Console.ForegroundColor = Nearest(foreColor);
            Console.BackgroundColor = Nearest(backColor);
            Console.WriteLine(text);
            Console.ResetColor();
        }

        private static ConsoleColor Nearest(Color c)
        {
            int index = (c.R > 128 || c.G > 128 || c.B > 128) ? 8 : 0;
            index |= (c.R > 64 ? 4 : 0) | (c.G > 64 ? 2 : 0) | (c.B > 64 ? 1 : 0);
            return (ConsoleColor)index;
        }
    }
}
