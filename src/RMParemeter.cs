/*
 * Stores named parameter values as an ordered list of name/value entries and moves them to and
 * from XML. RMParameter wraps the list: lookups match names with case-sensitive string equality
 * and take the first match, while the typed getters convert stored strings and fall back to
 * defaults. XML text passes through XmlTools.CreateSafeReader before XmlSerializer reads it as a
 * list of entries, and ToXml writes that same list shape back, so its output can be fed to the
 * string constructor or Values. RMExtensions repeats several instance operations as extension
 * methods that work through the Entry property.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Runtime.Serialization;
using System.Xml;
using System.Xml.Serialization;
namespace TORLATIX.ValvaRia.RM
{
    [DataContract]
    public class RMParameter
    {

        /// <summary>
        /// Backing list shared with the Entry property, kept in insertion or document order.
        /// Nothing stops two entries from having the same name, and lookups then see only the
        /// first.
        /// </summary>
        private List<RMParameterEntry> m_values;



        public RMParameter()
        {
            this.m_values = new List<RMParameterEntry>();


        }

        /// <summary>
        /// Parses XML in the shape ToXml produces. The empty list created first is replaced by the
        /// deserialized one, and malformed XML or a DTD makes the constructor throw.
        /// </summary>
        public RMParameter(string xmlParameter)
        {
            this.m_values = new List<RMParameterEntry>();

            XmlSerializer ser = new XmlSerializer(typeof(List<RMParameterEntry>));
            using (TextReader textReader = new StringReader(xmlParameter))
            {
                m_values = (List<RMParameterEntry>)ser.Deserialize(XmlTools.CreateSafeReader(textReader));
            }

        }


        /// <summary>
        /// Hands out the live list rather than a copy, so callers that add or remove entries change
        /// this object; the setter swaps the whole list.
        /// </summary>
        [DataMember]
        public List<RMParameterEntry> Entry
        {
            get
            {
                return m_values;
            }
            set
            {
                this.m_values = value;
            }
        }

        /// <summary>
        /// ContainsKey runs before Find so that a missing key returns _default instead of
        /// dereferencing a null entry.
        /// </summary>
        public object GetValue(string key, object _default = null)
        {
            if (ContainsKey(key))
            {
                return m_values.Find(x => x.EntryName.Equals(key)).EntryValue;
            }
            return _default;
        }

        /// <summary>
        /// Expects the entry value to be XML text of a serialized string list. A missing entry, a
        /// null or empty value, or text that fails to parse all end in a new empty list, so the
        /// result is never null.
        /// </summary>
        public List<string> GetStringList(string key)
        {
          

            List<string> defaultReturn = null;

            RMParameterEntry result = m_values.FirstOrDefault(x => x.EntryName == key );

            if( result != null && result.EntryValue != null)
            {

                string xmlString = result.EntryValue.ToString();

                if( xmlString != string.Empty)
                {
                    try
                    {
                        defaultReturn = XmlTools.ToObject<List<string>>(xmlString);
                    }
                    catch
                    { }
                }

            }

             
            return defaultReturn ?? new List<string>();
        }



        /// <summary>
        /// Only string values are parsed: "42" gives 42, while "abc" or a non-string value such as
        /// a boxed int makes the as-cast or TryParse fail and returns _default.
        /// </summary>
        public int GetInt(string key, int _default = 0)
        {
            if (ContainsKey(key))
            {
                int intValue = 0;


                if (int.TryParse(m_values.Find(x => x.EntryName.Equals(key)).EntryValue as string, out intValue)) { return intValue; }
                return _default;

            }
            return _default;
        }
        public bool GetBoolean(string key, bool _default = false)
        {
            if (ContainsKey(key))
            {
                string value = m_values.Find(x => x.EntryName.Equals(key)).EntryValue as string;
                // Only the exact string "1" is true; "true", "0" or a non-string value all give
                // false, and _default applies only when the key is absent.
                return value == "1";
            }
            return _default;
        }

        /// <summary>
        /// Updates the first matching entry in place, keeping its position; otherwise the new entry
        /// is appended at the end.
        /// </summary>
        public void SetValue(string key, object value)
        {

            if (ContainsKey(key))
            {
                m_values.Find(x => x.EntryName.Equals(key)).EntryValue = value;
            }
            else
            {
                Add(key, value);
            }


        }

        public void Clear()
        {
            this.m_values.Clear();
        }

        public bool ContainsKey(string key)
        {
            return this.m_values.Exists(x => x.EntryName.Equals(key));
        }

        /// <summary>
        /// Appends without checking for an existing name, so calling it twice with one key leaves a
        /// second entry that GetValue and SetValue never reach.
        /// </summary>
        public void Add(string key, object value)
        {
            RMParameterEntry p = new RMParameterEntry();
            p.EntryName = key;
            p.EntryValue = value;

            this.m_values.Add(p);

        }

        public string ToXml()
        {
            XmlSerializer ser = new XmlSerializer(typeof(List<RMParameterEntry>));
            using (TextWriter textWriter = new StringWriter())
            {
                ser.Serialize(textWriter, this.m_values);
                return textWriter.ToString();
            }

        }


        /// <summary>
        /// Writes one line per entry whose value is a non-blank string, formatted by
        /// RMParameterEntry.ToString. Entries holding other types or blank text are left out.
        /// </summary>
        public string ToTxt()
        {
            var sb = new StringBuilder();

            foreach (RMParameterEntry p in m_values)
            {
                if (string.IsNullOrWhiteSpace(p.EntryValue as string) == false)
                {
                    sb.AppendLine(p.ToString());
                }
            }

            return sb.ToString();
        }


        /// <summary>
        /// Replaces all entries with those parsed from xmlParameter and returns this, so calls can
        /// be chained, e.g. new RMParameter().Values(xml).
        /// </summary>
        public RMParameter Values(string xmlParameter)
        {
            XmlSerializer ser = new XmlSerializer(typeof(List<RMParameterEntry>));
            using (TextReader textReader = new StringReader(xmlParameter))
            {
                Entry = (List<RMParameterEntry>)ser.Deserialize(XmlTools.CreateSafeReader(textReader));
            }
            return this;
        }

        public bool Contains(string Key)
        {

            return Entry.Exists(x => x.EntryName.Equals(Key));
        }

    }

    [DataContract]
    public class RMParameterEntry
    {
        private string m_entryName;
        private Object m_entryValue;

        public RMParameterEntry()
        {
            m_entryName = string.Empty;
            this.EntryValue = null;
        }


        [DataMember]
        public string EntryName
        {
            get
            {
                return m_entryName;
            }
            set
            {
                m_entryName = value;
            }
        }

        [DataMember]
        public Object EntryValue
        {
            get { return m_entryValue; }
            set { m_entryValue = value; }
        }

        /// <summary>
        /// Produces "[NAME,value]". When the name contains PASSWORD (case-sensitive), the value is
        /// masked, e.g. DB_PASSWORD holding secret gives [DB_PASSWORD,**PASSWORD**].
        /// </summary>
        public override string ToString()
        {
            return string.Format("[{0},{1}]", EntryName, EntryName.Contains("PASSWORD") ? "**PASSWORD**" : EntryValue);

        }
    }

    public static class XmlTools
    {

        public static string ToXml<T>(this T input)
        {
            using (StringWriter writer = new StringWriter())
            {
                // Resolves to the StringWriter overload below, which serializes into the writer
                // whose text is then returned.
                input.ToXml(writer);
                return writer.ToString();

            }

        }



        public static void ToXml<T>(this T objectToSerialize, Stream stream)
        {
            new XmlSerializer(typeof(T)).Serialize(stream, objectToSerialize);
        }

        public static void ToXml<T>(this T objectToSerialize, StringWriter writer)
        {
            new XmlSerializer(typeof(T)).Serialize(writer, objectToSerialize);
        }

        /// <summary>
        /// Returns default(T) when the deserialized object is null or not a T, instead of failing
        /// on the cast; malformed XML still throws from Deserialize.
        /// </summary>
        public static T ToObject<T>(this string xmlString)
        {
            T objectToReturn = default(T);
            XmlSerializer serializer = new XmlSerializer(typeof(T));
            StringReader reader = new StringReader(xmlString);

            var returnedValue = serializer.Deserialize(CreateSafeReader(reader));
            if (returnedValue != null && returnedValue is T)
            {
                objectToReturn = (T)returnedValue;
            }
            reader.Close();

            return objectToReturn;

        }

        /// <summary>
        /// With DTD processing prohibited, any document that declares a DTD throws while being
        /// read, and the null resolver means no external resources are fetched. Every
        /// deserialization in this code passes through here.
        /// </summary>
        internal static XmlReader CreateSafeReader(TextReader textReader)
        {
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.DtdProcessing = DtdProcessing.Prohibit;
            settings.XmlResolver = null;
            return XmlReader.Create(textReader, settings);
        }


    }

    public static class RMExtensions
    {

        public static Object GetValue(this RMParameter paramObject, string key)
        {
            return paramObject.Entry.Find(x => x.EntryName.Equals(key)).EntryValue;
        }

        /// <summary>
        /// Uses the same update-or-append rule as RMParameter.SetValue, but works through the Entry
        /// property and Contains.
        /// </summary>
        public static void SetValue(this RMParameter paramObject, string key, object value)
        {


            if (paramObject.Contains(key))
            {
                paramObject.Entry.Find(x => x.EntryName.Equals(key)).EntryValue = value;
            }
            else
            {
                RMParameterEntry p = new RMParameterEntry();
                p.EntryName = key;
                p.EntryValue = value;

                paramObject.Entry.Add(p);
            }


        }

        public static bool Contains(this RMParameter paramObject, string key)
        {
            return paramObject.Entry.Exists(x => x.EntryName.Equals(key));
        }

        public static RMParameter Values(this RMParameter paramObject, string xmlParameter)
        {
            XmlSerializer ser = new XmlSerializer(typeof(List<RMParameterEntry>));
            using (TextReader textReader = new StringReader(xmlParameter))
            {
                paramObject.Entry = (List<RMParameterEntry>)ser.Deserialize(XmlTools.CreateSafeReader(textReader));
            }
            return paramObject;
        }
    }

}
