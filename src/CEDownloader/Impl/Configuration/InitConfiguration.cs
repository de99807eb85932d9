/*
 * Gives ApplicationConfiguration its starting values by reflection. Each public property bearing a
 * SettingAttribute is set to a new empty List<string> when that is its type, and otherwise to the
 * attribute's DefaultValue.
 */
using System.Collections.Generic;
using System.Reflection;

namespace CEDownloader.Impl.Configuration
{
    public static class InitConfiguration
    {
        public static void InitializeConfiguration(this ApplicationConfiguration configuration)
        {
            // Init all properties, and create strings list.
            foreach (PropertyInfo aProperty in configuration.GetType().GetProperties())
            {
                // Properties with no attributes at all, such as SelectedImageFile, are skipped and
                // keep whatever value they already have.
                if (aProperty.GetCustomAttributes(true).Length > 0)
                {
                    // if contains at least one custom attribute.
                    object[] myAttributes = aProperty.GetCustomAttributes(typeof(SettingAttribute), true);

                    if (myAttributes != null)
                    {
                        // get first attribute only
                        SettingAttribute mySetting = myAttributes[0] as SettingAttribute;

                        if (mySetting != null)
                        {
                            object value = null;

                            // Lists get a fresh instance instead of DefaultValue, so each
                            // configuration gets its own list and ImageFiles.Add works straight
                            // away.
                            if (typeof(List<string>) == aProperty.PropertyType)
                            {
                                // we need to create the list now.
                                value = new List<string>();
                            }
                            else
                            {
                                value = mySetting.DefaultValue;
                            }

                            // The third argument is the index array, null here because these are
                            // not indexed properties.
                            aProperty.SetValue(configuration, value, null);
                        }
                    }
                }
            }
        }
    }
}
