/*
 * Loads and saves ApplicationConfiguration by reflection: each public property carrying a
 * SettingAttribute maps to a child element of a record-set element. Every load and save reads the
 * file anew, and a missing file counts as an empty Repository document. The constructor gathers
 * the record-set names and then loads "default". The same Configuration instance is filled in
 * place on each load, so code holding it sees the values loaded later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace CEDownloader.Impl.Configuration
{
    /// <summary>
    /// Keeps named record sets of the application's settings in an XML file. A record set is an
    /// element named by the ConfigurationAttribute, holding each setting under its SettingAttribute
    /// name.
    /// </summary>
    public class ConfigurationRepository
    {
        private const string DefaultRecordSet = "default";
        private readonly string fileName;
        private readonly string recordSetElement;

        /// <summary>
        /// Takes a "file:" URI or a plain path, and loads the record set "default".
        /// </summary>
        public ConfigurationRepository(string repository)
        {
            // Only the literal prefix "file:" is cut: "file:config.xml" gives "config.xml".
            fileName = repository.StartsWith("file:") ? repository.Substring(5) : repository;
            recordSetElement = ((ConfigurationAttribute)Attribute.GetCustomAttribute(typeof(ApplicationConfiguration), typeof(ConfigurationAttribute))).Name;
            Configuration = new ApplicationConfiguration();
            // "default" is always offered first, whether or not the file has it; a name found
            // twice is listed once.
            AvailableRecordSets = new List<string> { DefaultRecordSet };
            foreach (XElement recordSet in LoadDocument().Root.Elements(recordSetElement))
            {
                string name = (string)recordSet.Attribute("Name");
                if (!AvailableRecordSets.Contains(name))
                {
                    AvailableRecordSets.Add(name);
                }
            }
            LoadConfiguration(DefaultRecordSet);
        }

        public ApplicationConfiguration Configuration { get; private set; }

        public List<string> AvailableRecordSets { get; private set; }

        /// <summary>
        /// Copies the named record set into Configuration; "default" that was never saved gives the
        /// defaults of the settings.
        /// </summary>
        public void LoadConfiguration(string name)
        {
            XElement recordSet = FindRecordSet(LoadDocument(), name);
            // An unknown name other than "default" throws before Configuration is touched.
            if (recordSet == null && name != DefaultRecordSet)
            {
                throw new ArgumentException(string.Format("There is no configuration named {0}", name));
            }
            // Resetting first means a setting missing from the record set keeps its default, not
            // the value of the record set loaded before.
            Configuration.InitializeConfiguration();
            if (recordSet == null)
            {
                return;
            }
            foreach (PropertyInfo property in typeof(ApplicationConfiguration).GetProperties())
            {
                SettingAttribute setting = (SettingAttribute)Attribute.GetCustomAttribute(property, typeof(SettingAttribute));
                XElement element = setting == null ? null : recordSet.Element(setting.Name);
                if (element == null)
                {
                    continue;
                }
                // A List<string> comes from the values of the child elements, a bool from
                // bool.Parse, which throws on text other than true or false, and any other
                // property gets the element text as a string.
                if (property.PropertyType == typeof(List<string>))
                {
                    property.SetValue(Configuration, element.Elements().Select(item => item.Value).ToList(), null);
                }
                else if (property.PropertyType == typeof(bool))
                {
                    property.SetValue(Configuration, bool.Parse(element.Value), null);
                }
                else
                {
                    property.SetValue(Configuration, element.Value, null);
                }
            }
        }

        /// <summary>
        /// Writes every setting of Configuration as the named record set, replacing one of the same
        /// name.
        /// </summary>
        public void SaveConfiguration(string name)
        {
            XDocument document = LoadDocument();
            XElement oldRecordSet = FindRecordSet(document, name);
            if (oldRecordSet != null)
            {
                // Removing the old record set puts the new one at the end of the root.
                oldRecordSet.Remove();
            }
            XElement recordSet = new XElement(recordSetElement, new XAttribute("Name", name));
            foreach (PropertyInfo property in typeof(ApplicationConfiguration).GetProperties())
            {
                SettingAttribute setting = (SettingAttribute)Attribute.GetCustomAttribute(property, typeof(SettingAttribute));
                if (setting != null)
                {
                    object value = property.GetValue(Configuration, null);
                    List<string> items = value as List<string>;
                    // A list becomes Item child elements and any other value becomes element text;
                    // a bool is written as true or false, which bool.Parse reads back.
                    recordSet.Add(new XElement(setting.Name, items == null ? value : items.Select(item => new XElement("Item", item))));
                }
            }
            document.Root.Add(recordSet);
            // The whole document is written, creating the file when it did not exist.
            document.Save(fileName);
        }

        private XDocument LoadDocument()
        {
            // The name Repository is used only for a new document; the root name of an existing
            // file is not checked.
            return System.IO.File.Exists(fileName) ? XDocument.Load(fileName) : new XDocument(new XElement("Repository"));
        }

        private XElement FindRecordSet(XDocument document, string name)
        {
            // Matches the Name attribute case-sensitively and takes the first match.
            return document.Root.Elements(recordSetElement).FirstOrDefault(recordSet => (string)recordSet.Attribute("Name") == name);
        }
    }
}
