using System;

namespace WindowsEmbeddedCeImageTypes
{
    /// <summary>
    /// A module of the image, read from its 32-byte entry after the ROM header.
    /// </summary>
    public class Module
    {
        public Module(string name, byte[] entry)
        {
            Name = name;
            Attributes = BitConverter.ToUInt32(entry, 0);
            Time = DateTime.FromFileTimeUtc(BitConverter.ToInt64(entry, 4));
            Size = BitConverter.ToUInt32(entry, 12);
        }

        public string Name { get; private set; }

        public uint Size { get; private set; }

        public DateTime Time { get; private set; }

        public uint Attributes { get; private set; }
    }
}
