/*
 * Marks a class with the name of its configuration section; ApplicationConfiguration carries it
 * with the name ApplicationSettings, and the name can be changed after construction.
 */
using System;

namespace CEDownloader.Impl.Configuration
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ConfigurationAttribute : System.Attribute
    {
        private string configurationName = string.Empty;

        public ConfigurationAttribute(string name)
        {
            this.configurationName = name;
        }

        public string Name
        {
            get { return configurationName; }
            set { this.configurationName = value; }
        }
    }
}
