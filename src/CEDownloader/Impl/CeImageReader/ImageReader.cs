/*
 * Turns a .bin image file into a table of records keyed by load address, then reads the ROM
 * header, the module and file tables and the registry through that table. LoadImage is the one
 * entry point: ReadRecords fills the records and returns the image start, and every later Read
 * turns an image address into bytes from the record that holds it, carrying on into the next
 * record when a read runs past the end of one. Each table entry points to a NUL-terminated name
 * elsewhere in the image. The lists are only appended to, so a second LoadImage adds every entry
 * again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using WindowsEmbeddedCeImageTypes;

namespace CEDownloader.Impl.CeImageReader
{
    /// <summary>
    /// Reads what a Windows Embedded CE .bin image holds: its ROM header, modules, files and the
    /// registry stored in its default.fdf.
    /// </summary>
    public class ImageReader
    {
        /// <summary>
        /// The first seven bytes of the file must equal this, newline included; bytes 7 to 10 then
        /// hold the image start, bytes 11 to 14 are not read, and the records begin at offset 15.
        /// </summary>
        private const string ImageSignature = "B000FF\n";
        private const uint RomSignature = 0x43454345;
        /// <summary>
        /// The first uint of default.fdf; when it differs, ReadRegistry returns and Registry stays
        /// empty with no error.
        /// </summary>
        private const uint RegistrySignature = 0x1d8374b2;
        private const int RomHeaderSize = 84;
        /// <summary>
        /// A module entry keeps its name address at offset 16; a file entry keeps its name address
        /// at offset 20 and its data address at offset 24.
        /// </summary>
        private const int ModuleEntrySize = 32;
        private const int FileEntrySize = 28;
        /// <summary>
        /// Indexed by the hive number of a key entry, so a number above 2 throws
        /// IndexOutOfRangeException.
        /// </summary>
        private static readonly string[] Hives = { "HKEY_CLASSES_ROOT", "HKEY_CURRENT_USER", "HKEY_LOCAL_MACHINE" };

        /// <summary>
        /// The data of each record, by its start address.
        /// </summary>
        private readonly SortedList<uint, byte[]> records = new SortedList<uint, byte[]>();

        public ImageReader(string fileName)
        {
            ImageFileName = fileName;
            Modules = new List<WindowsEmbeddedCeImageTypes.Module>();
            Files = new List<WindowsEmbeddedCeImageTypes.File>();
            Registry = new List<RegistryKey>();
        }

        public string ImageFileName { get; private set; }

        public List<WindowsEmbeddedCeImageTypes.Module> Modules { get; private set; }

        public List<WindowsEmbeddedCeImageTypes.File> Files { get; private set; }

        public List<RegistryKey> Registry { get; private set; }

        public RomHeader RomHeader { get; private set; }

        public void LoadImage()
        {
            uint imageStart = ReadRecords(System.IO.File.ReadAllBytes(ImageFileName));

            // The uint at image start + 0x40 must match RomSignature, and the uint at + 0x44 is
            // taken as the ROM header address.
            if (BitConverter.ToUInt32(Read(imageStart + 0x40, 4), 0) != RomSignature)
            {
                throw new InvalidDataException("The image has no ECEC signature");
            }
            uint romHeaderAddress = BitConverter.ToUInt32(Read(imageStart + 0x44, 4), 0);
            RomHeader = new RomHeader(Read(romHeaderAddress, RomHeaderSize));

            // entryAddress carries on from the module loop into the file loop, so the file table
            // starts right after the last module entry: a header at 0x80000000 with 2 modules puts
            // the modules at 0x80000054 and the files at 0x80000094.
            uint entryAddress = romHeaderAddress + RomHeaderSize;
            for (uint i = 0; i < RomHeader.NumMods; i++, entryAddress += ModuleEntrySize)
            {
                byte[] entry = Read(entryAddress, ModuleEntrySize);
                Modules.Add(new WindowsEmbeddedCeImageTypes.Module(ReadName(BitConverter.ToUInt32(entry, 16)), entry));
            }
            for (uint i = 0; i < RomHeader.NumFiles; i++, entryAddress += FileEntrySize)
            {
                byte[] entry = Read(entryAddress, FileEntrySize);
                WindowsEmbeddedCeImageTypes.File file = new WindowsEmbeddedCeImageTypes.File(ReadName(BitConverter.ToUInt32(entry, 20)), entry);
                Files.Add(file);
                // Only an uncompressed default.fdf, whose real and compressed sizes are equal, has
                // its registry read; a compressed one is listed but skipped.
                if (string.Equals(file.Name, "default.fdf", StringComparison.OrdinalIgnoreCase) && file.RealSize == file.CompressedSize)
                {
                    ReadRegistry(Read(BitConverter.ToUInt32(entry, 24), (int)file.RealSize));
                }
            }
        }

        /// <summary>
        /// Checks the signature and keeps every record whose checksum holds; returns the image
        /// start.
        /// </summary>
        private uint ReadRecords(byte[] image)
        {
            // 15 bytes is the 7-byte signature plus the two uints that follow it.
            if (image.Length < 15 || Encoding.ASCII.GetString(image, 0, 7) != ImageSignature)
            {
                throw new InvalidDataException("The file is not a Windows Embedded CE image");
            }
            int position = 15;
            // Each record starts with a 12-byte header: load address, length and checksum.
            while (position + 12 <= image.Length)
            {
                uint address = BitConverter.ToUInt32(image, position);
                int length = (int)BitConverter.ToUInt32(image, position + 4);
                uint checksum = BitConverter.ToUInt32(image, position + 8);
                position += 12;
                // A header with zero address and zero checksum ends the list; without it, the loop
                // stops once fewer than 12 bytes remain.
                if (address == 0 && checksum == 0)
                {
                    break;
                }
                // A length above int.MaxValue turns negative in the cast and is rejected here, as
                // is one that runs past the end of the file.
                if (length < 0 || position + length > image.Length)
                {
                    throw new InvalidDataException(string.Format("The record at 0x{0:X8} is cut short", address));
                }
                byte[] data = new byte[length];
                Array.Copy(image, position, data, 0, length);
                // The checksum is the plain sum of the data bytes, wrapping at 2^32: bytes 1, 2
                // and 255 give 258.
                uint sum = 0;
                foreach (byte b in data)
                {
                    sum += b;
                }
                if (sum != checksum)
                {
                    throw new InvalidDataException(string.Format("The record at 0x{0:X8} has a bad checksum", address));
                }
                // A later record at the same address replaces the earlier one.
                records[address] = data;
                position += length;
            }
            return BitConverter.ToUInt32(image, 7);
        }

        /// <summary>
        /// Copies count bytes from the records, starting at an image address.
        /// </summary>
        private byte[] Read(uint address, int count)
        {
            byte[] result = new byte[count];
            int done = 0;
            while (done < count)
            {
                uint current = address + (uint)done;
                // Scans back from the highest key for the record starting at or below the address;
                // a gap between records, or an address past the end of that record, throws.
                int index = records.Count - 1;
                while (index >= 0 && records.Keys[index] > current)
                {
                    index--;
                }
                if (index < 0 || current - records.Keys[index] >= records.Values[index].Length)
                {
                    throw new InvalidDataException(string.Format("No record holds the address 0x{0:X8}", current));
                }
                byte[] data = records.Values[index];
                int offset = (int)(current - records.Keys[index]);
                // Takes what this record still holds and loops for the rest: reading 8 bytes at
                // 0x100C, where a 16-byte record starts at 0x1000, copies 4 bytes from it and 4
                // from the record at 0x1010.
                int n = Math.Min(count - done, data.Length - offset);
                Array.Copy(data, offset, result, done, n);
                done += n;
            }
            return result;
        }

        private string ReadName(uint address)
        {
            StringBuilder name = new StringBuilder();
            // Reads one byte per call and maps each byte straight to a char; it stops only at a
            // NUL, or throws when the name runs out of recorded data.
            for (byte c = Read(address, 1)[0]; c != 0; c = Read(++address, 1)[0])
            {
                name.Append((char)c);
            }
            return name.ToString();
        }

        private void ReadRegistry(byte[] fdf)
        {
            if (fdf.Length < 8 || BitConverter.ToUInt32(fdf, 0) != RegistrySignature)
            {
                return;
            }
            // The total length in the header is clipped to the data actually read.
            int end = (int)Math.Min(BitConverter.ToUInt32(fdf, 4), (uint)fdf.Length);
            RegistryKey key = null;
            // Each entry has a 10-byte header (size, type, hive or value type, name length in
            // chars, data length), then a UTF-16 name, then the value data.
            for (int position = 8; position + 10 <= end; )
            {
                int size = BitConverter.ToUInt16(fdf, position);
                int type = BitConverter.ToUInt16(fdf, position + 2);
                int nameChars = BitConverter.ToUInt16(fdf, position + 6);
                // A size of 0 would never advance position.
                if (size < 4)
                {
                    throw new InvalidDataException("The registry has an entry of no size");
                }
                // The name length counts the terminating NUL, so one char fewer is decoded.
                string name = Encoding.Unicode.GetString(fdf, position + 10, Math.Max(nameChars - 1, 0) * 2);
                // Type 1 starts a key; type 2 is a value of the most recent key, so a value before
                // any key and every other type are skipped.
                if (type == 1)
                {
                    key = new RegistryKey(Hives[BitConverter.ToUInt16(fdf, position + 4)] + "\\" + name);
                    Registry.Add(key);
                }
                else if (type == 2 && key != null)
                {
                    byte[] data = new byte[BitConverter.ToUInt16(fdf, position + 8)];
                    // The value data starts after the whole name, its NUL included.
                    Array.Copy(fdf, position + 10 + nameChars * 2, data, 0, data.Length);
                    key.values.Add(new RegistryValue(name, BitConverter.ToUInt16(fdf, position + 4), data));
                }
                position += size;
            }
        }
    }
}
