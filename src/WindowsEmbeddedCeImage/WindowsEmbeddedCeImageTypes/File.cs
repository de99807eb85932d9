using System;

namespace WindowsEmbeddedCeImageTypes
{
    /// <summary>
    /// A file of the image, read from its 28-byte entry after the module entries.
    /// </summary>
    public class File
    {
        public File(string name, byte[] entry)
        {
            Name = name;
            Attributes = BitConverter.ToUInt32(entry, 0);
            Time = DateTime.FromFileTimeUtc(BitConverter.ToInt64(entry, 4));
            RealSize = BitConverter.ToUInt32(entry, 12);
            CompressedSize = BitConverter.ToUInt32(entry, 16);
        }

        public string Name { get; private set; }

        public uint RealSize { get; private set; }

        public uint CompressedSize { get; private set; }

        public DateTime Time { get; private set; }

        public uint Attributes { get; private set; }
    }
}
