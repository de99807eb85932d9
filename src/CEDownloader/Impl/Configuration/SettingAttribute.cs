/*
 * Marks a configuration property with its setting name, an optional sub-settings flag exposed as
 * HasSubNodes, and a DefaultValue that InitializeConfiguration assigns to non-list properties when
 * a configuration is constructed.
 */
using System;

namespace CEDownloader.Impl.Configuration
{
    [AttributeUsage(System.AttributeTargets.Property)]
    public class SettingAttribute : System.Attribute
    {
        private bool hasSubSettings = false;
        private string settingsName = string.Empty;

        public SettingAttribute(string name)
        {
            this.settingsName = name;
        }

        public SettingAttribute(string name, bool subSettings)
        {
            this.settingsName = name;
            this.hasSubSettings = subSettings;
        }


        public string Name
        {
            get { return this.settingsName; }
            set { this.settingsName = value; }
        }

        public bool HasSubNodes
        {
            get { return this.hasSubSettings; }
            set { this.hasSubSettings = value; }
        }

        /// <summary>
        /// This is null when the attribute does not set it; list properties ignore it and get an
        /// empty list instead.
        /// </summary>
        public object DefaultValue { get; set; }
    }
}
