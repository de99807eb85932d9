/*
 * Writes a small image in the B000FF record format to a temporary file, reads it back with
 * ImageReader, and checks the modules, files, ROM header, registry and content view model. It also
 * checks that three kinds of broken image throw InvalidDataException. Each test writes the file
 * before reading it, and Dispose deletes it.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using CEDownloader.Impl.CeImageReader;
using CEDownloader.Impl.GUI.ViewModel;
using Xunit;

namespace CEDownloader.Tests
{
    public class ImageReaderTests : IDisposable
    {
        private const uint ImageStart = 0x80000000;
        private const uint RomHeaderAddress = 0x80001000;
        private static readonly DateTime Time = new DateTime(2012, 5, 1, 8, 30, 0, DateTimeKind.Utc);
        private readonly string file = Path.GetTempFileName();

        public void Dispose()
        {
            File.Delete(file);
        }

        /// <summary>
        /// Writes the values as consecutive 4-byte words starting at offset, so Put(b, 48, 2, 2)
        /// fills offsets 48 and 52.
        /// </summary>
        private static void Put(byte[] target, int offset, params uint[] values)
        {
            for (int i = 0; i < values.Length; i++)
            {
                BitConverter.GetBytes(values[i]).CopyTo(target, offset + 4 * i);
            }
        }

        /// <summary>
        /// Builds one default.fdf entry from five 16-bit fields: total length, type, first, name
        /// length in characters with its terminator, and data length. The UTF-16 name with its null
        /// and then the data follow. For "Dll" with "serial.dll\0" that is 10 + 8 + 22 = 40 bytes.
        /// </summary>
        private static byte[] RegistryEntry(ushort type, ushort first, string name, byte[] data)
        {
            byte[] text = Encoding.Unicode.GetBytes(name + "\0");
            byte[] entry = new byte[10 + text.Length + data.Length];
            BitConverter.GetBytes((ushort)entry.Length).CopyTo(entry, 0);
            BitConverter.GetBytes(type).CopyTo(entry, 2);
            BitConverter.GetBytes(first).CopyTo(entry, 4);
            BitConverter.GetBytes((ushort)(name.Length + 1)).CopyTo(entry, 6);
            BitConverter.GetBytes((ushort)data.Length).CopyTo(entry, 8);
            text.CopyTo(entry, 10);
            data.CopyTo(entry, 10 + text.Length);
            return entry;
        }

        private static byte[] DefaultFdf()
        {
            // Entries of type 1 become keys, and entries of type 2 become values of the key before
            // them. The assertions read a key's 2 as HKEY_LOCAL_MACHINE and its 1 as
            // HKEY_CURRENT_USER, and a value's 1 or 4 as REG_SZ or REG_DWORD.
            byte[] entries = new[]
            {
                RegistryEntry(1, 2, @"Drivers\Builtin\Serial", new byte[0]),
                RegistryEntry(2, 1, "Dll", Encoding.Unicode.GetBytes("serial.dll\0")),
                RegistryEntry(2, 4, "Index", BitConverter.GetBytes(1u)),
                RegistryEntry(1, 1, "ControlPanel", new byte[0]),
                RegistryEntry(2, 4, "Volume", BitConverter.GetBytes(0x10u)),
            }.SelectMany(e => e).ToArray();
            byte[] fdf = new byte[8 + entries.Length];
            // An 8-byte header: a fixed word, then the length of the whole block with the header
            // counted.
            Put(fdf, 0, 0x1d8374b2, (uint)fdf.Length);
            entries.CopyTo(fdf, 8);
            return fdf;
        }

        /// <summary>
        /// Two records: the first holds "ECEC" and the ROM header's address, the second the ROM
        /// header, two modules, two files, their names and default.fdf.
        /// </summary>
        private void WriteImage(bool withEcec = true, string signature = "B000FF\n", int checksumError = 0)
        {
            byte[] first = new byte[0x48];
            if (withEcec)
            {
                // The first record's last 8 bytes hold "ECEC" and the ROM header's address.
                // Without them the reader throws.
                Put(first, 0x40, 0x43454345, RomHeaderAddress);
            }

            byte[] fdf = DefaultFdf();
            byte[] second = new byte[0x200 + fdf.Length];
            Put(second, 0, 0x80100000, 0x80200000, 0x80000000, 0x80300000, 2, 0x81000000, 0x81001000, 0x82000000);
            Put(second, 48, 2, 0x00000002);
            // The FILETIME is split into a low and a high half, so each entry holds the 64-bit
            // value that Module and File read at offset 4.
            uint time = (uint)Time.ToFileTimeUtc();
            uint timeHigh = (uint)(Time.ToFileTimeUtc() >> 32);
            string[] names = { "nk.exe", "coredll.dll", "readme.txt", "default.fdf" };
            uint[] nameAddresses = new uint[names.Length];
            // The names go back to back from offset 0x100, each ended by a zero byte the array
            // already holds. "nk.exe" lands at 0x80001100 and "coredll.dll" at 0x80001107.
            for (int i = 0, offset = 0x100; i < names.Length; offset += names[i].Length + 1, i++)
            {
                nameAddresses[i] = RomHeaderAddress + (uint)offset;
                Encoding.ASCII.GetBytes(names[i]).CopyTo(second, offset);
            }
            // Module entries are 32 bytes each and start right after the 84-byte header.
            Put(second, 84, 0x1, time, timeHigh, 0x4000, nameAddresses[0], 0, 0, 0);
            Put(second, 84 + 32, 0x2, time, timeHigh, 0x8000, nameAddresses[1], 0, 0, 0);
            // File entries are 28 bytes each and follow the two modules at 84 + 64. The last word
            // is the data address; default.fdf points at offset 0x200, where its bytes are copied.
            Put(second, 84 + 64, 0x4, time, timeHigh, 120, 80, nameAddresses[2], 0x80400000);
            Put(second, 84 + 64 + 28, 0x7, time, timeHigh, (uint)fdf.Length, (uint)fdf.Length, nameAddresses[3], RomHeaderAddress + 0x200);
            fdf.CopyTo(second, 0x200);

            using (BinaryWriter writer = new BinaryWriter(File.Create(file)))
            {
                writer.Write(Encoding.ASCII.GetBytes(signature));
                writer.Write(ImageStart);
                // The image length runs from ImageStart to the end of the second record, which is
                // 0x1000 plus that record's length.
                writer.Write((uint)(RomHeaderAddress + second.Length - ImageStart));
                foreach (Tuple<uint, byte[]> record in new[] { Tuple.Create(ImageStart, first), Tuple.Create(RomHeaderAddress, second) })
                {
                    writer.Write(record.Item1);
                    writer.Write(record.Item2.Length);
                    // The checksum is the sum of the record's bytes. A non-zero checksumError
                    // makes every record's checksum differ from it.
                    writer.Write((uint)(record.Item2.Sum(b => b) + checksumError));
                    writer.Write(record.Item2);
                }
                // A closing record: address 0, ImageStart in the length field, and 0 as checksum.
                writer.Write(0u);
                writer.Write(ImageStart);
                writer.Write(0u);
            }
        }

        [Fact]
        public void ReadsModulesFilesRomHeaderAndRegistry()
        {
            WriteImage();
            ImageReader reader = new ImageReader(file);
            reader.LoadImage();

            Assert.Equal(new[] { "nk.exe", "coredll.dll" }, reader.Modules.Select(m => m.Name));
            Assert.Equal(0x8000u, reader.Modules[1].Size);
            Assert.Equal(0x2u, reader.Modules[1].Attributes);
            Assert.Equal(Time, reader.Modules[0].Time);
            Assert.Equal(new[] { "readme.txt", "default.fdf" }, reader.Files.Select(f => f.Name));
            Assert.Equal(120u, reader.Files[0].RealSize);
            Assert.Equal(80u, reader.Files[0].CompressedSize);
            Assert.Equal(0x80100000u, reader.RomHeader.DllFirst);
            Assert.Equal(0x82000000u, reader.RomHeader.RamEnd);
            Assert.Equal(2u, reader.RomHeader.NumMods);
            Assert.Equal(2u, reader.RomHeader.NumFiles);

            Assert.Equal(new[] { @"HKEY_LOCAL_MACHINE\Drivers\Builtin\Serial", @"HKEY_CURRENT_USER\ControlPanel" },
                reader.Registry.Select(k => k.FullPath));
            var serial = reader.Registry[0].values;
            Assert.Equal(new[] { "Dll", "REG_SZ", "serial.dll" }, new[] { serial[0].Name, serial[0].Type, serial[0].Data });
            Assert.Equal("Index", serial[1].Name);
            Assert.Equal("REG_DWORD", serial[1].Type);
            Assert.Contains("0x00000001", serial[1].Data);
            Assert.Equal("Volume", reader.Registry[1].values.Single().Name);

            // The view model switches its list between modules and files by the name passed to
            // ContentSelected.
            ImageContentVM viewModel = new ImageContentVM(reader);
            viewModel.ContentSelected.Execute("Modules");
            Assert.Equal(new[] { "nk.exe", "coredll.dll" }, viewModel.ListItems.Cast<WindowsEmbeddedCeImageTypes.Module>().Select(m => m.Name));
            viewModel.ContentSelected.Execute("Files");
            Assert.Equal(new[] { "readme.txt", "default.fdf" }, viewModel.ListItems.Cast<WindowsEmbeddedCeImageTypes.File>().Select(f => f.Name));
        }

        [Fact]
        public void ImagesThatAreNotSuchImagesThrow()
        {
            // Each broken image differs from the good one in one respect: the signature, the
            // checksums off by one, or the missing "ECEC" marker.
            WriteImage(signature: "B000FE\n");
            Assert.Throws<InvalidDataException>(() => new ImageReader(file).LoadImage());
            WriteImage(checksumError: 1);
            Assert.Throws<InvalidDataException>(() => new ImageReader(file).LoadImage());
            WriteImage(withEcec: false);
            Assert.Throws<InvalidDataException>(() => new ImageReader(file).LoadImage());
        }
    }
}
