/*
 * Turns a registry value's numeric type and raw bytes into a type name and a display string,
 * picked by a switch over the type code.
 */
using System;
using System.Text;

namespace WindowsEmbeddedCeImageTypes
{
    /// <summary>
    /// A value of a registry key, with its type and data as text.
    /// </summary>
    public class RegistryValue
    {
        public RegistryValue(string name, int type, byte[] data)
        {
            Name = name;
            switch (type)
            {
                case 1:
                case 2:
                    Type = type == 1 ? "REG_SZ" : "REG_EXPAND_SZ";
                    // The bytes are read as UTF-16 and trailing nulls are dropped, so the bytes of
                    // "serial.dll\0" give "serial.dll".
                    Data = Encoding.Unicode.GetString(data).TrimEnd('\0');
                    break;
                case 4:
                    Type = "REG_DWORD";
                    // Reads the first four bytes, so 1 shows as "0x00000001 (1)".
                    Data = string.Format("0x{0:X8} ({0})", BitConverter.ToUInt32(data, 0));
                    break;
                case 7:
                    Type = "REG_MULTI_SZ";
                    // Nulls inside the text become ';', so "a\0b\0\0" gives "a;b".
                    Data = Encoding.Unicode.GetString(data).TrimEnd('\0').Replace('\0', ';');
                    break;
                default:
                    Type = type == 3 ? "REG_BINARY" : type.ToString();
                    Data = BitConverter.ToString(data);
                    break;
            }
        }

        public string Name { get; private set; }

        public string Type { get; private set; }

        public string Data { get; private set; }
    }
}
