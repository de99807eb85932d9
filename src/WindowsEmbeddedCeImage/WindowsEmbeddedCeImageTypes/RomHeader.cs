/*
 * Decodes a ROM header from a byte array by reading each field at a fixed offset with
 * BitConverter, so the values come out in the host's byte order. The offsets run from 0 to 80.
 * Every field is 32-bit except CpuType and MiscFlags, which share the 4 bytes at 68. The
 * properties are set only here and can only be read from outside.
 */
using System;

namespace WindowsEmbeddedCeImageTypes
{
    /// <summary>
    /// The 84-byte ROM header of an image.
    /// </summary>
    public class RomHeader
    {
        /// <summary>
        /// The array needs at least 84 bytes: BitConverter throws an ArgumentException, or a
        /// subclass of it, when the read at offset 80 runs past the end. Bytes past 84 are ignored.
        /// </summary>
        public RomHeader(byte[] header)
        {
            DllFirst = BitConverter.ToUInt32(header, 0);
            DllLast = BitConverter.ToUInt32(header, 4);
            PhysFirst = BitConverter.ToUInt32(header, 8);
            PhysLast = BitConverter.ToUInt32(header, 12);
            NumMods = BitConverter.ToUInt32(header, 16);
            RamStart = BitConverter.ToUInt32(header, 20);
            RamFree = BitConverter.ToUInt32(header, 24);
            RamEnd = BitConverter.ToUInt32(header, 28);
            CopyEntries = BitConverter.ToUInt32(header, 32);
            CopyOffset = BitConverter.ToUInt32(header, 36);
            ProfileLen = BitConverter.ToUInt32(header, 40);
            ProfileOffset = BitConverter.ToUInt32(header, 44);
            NumFiles = BitConverter.ToUInt32(header, 48);
            KernelFlags = BitConverter.ToUInt32(header, 52);
            FsRamPercent = BitConverter.ToUInt32(header, 56);
            DrivGlobStart = BitConverter.ToUInt32(header, 60);
            DrivGlobLen = BitConverter.ToUInt32(header, 64);
            // Two 16-bit reads fill the 4-byte slot at 68, which is why the next field starts at
            // 72.
            CpuType = BitConverter.ToUInt16(header, 68);
            MiscFlags = BitConverter.ToUInt16(header, 70);
            Extensions = BitConverter.ToUInt32(header, 72);
            TrackingStart = BitConverter.ToUInt32(header, 76);
            TrackingLen = BitConverter.ToUInt32(header, 80);
        }

        public uint DllFirst { get; private set; }
        public uint DllLast { get; private set; }
        public uint PhysFirst { get; private set; }
        public uint PhysLast { get; private set; }
        /// <summary>
        /// The image tests write 2 here and at NumFiles (offset 48), and put two module entries and
        /// two file entries after the header.
        /// </summary>
        public uint NumMods { get; private set; }
        public uint RamStart { get; private set; }
        public uint RamFree { get; private set; }
        public uint RamEnd { get; private set; }
        public uint CopyEntries { get; private set; }
        public uint CopyOffset { get; private set; }
        public uint ProfileLen { get; private set; }
        public uint ProfileOffset { get; private set; }
        public uint NumFiles { get; private set; }
        public uint KernelFlags { get; private set; }
        public uint FsRamPercent { get; private set; }
        public uint DrivGlobStart { get; private set; }
        public uint DrivGlobLen { get; private set; }
        public ushort CpuType { get; private set; }
        public ushort MiscFlags { get; private set; }
        public uint Extensions { get; private set; }
        public uint TrackingStart { get; private set; }
        public uint TrackingLen { get; private set; }
    }
}
