using System.Collections.Generic;

namespace WindowsEmbeddedCeImageTypes
{
    /// <summary>
    /// A key of the image's registry, named by its full path, with its values.
    /// </summary>
    public class RegistryKey
    {
        public List<RegistryValue> values = new List<RegistryValue>();

        public RegistryKey(string fullPath)
        {
            FullPath = fullPath;
        }

        public string FullPath { get; private set; }
    }
}
