using System;
using System.IO.Ports;

namespace CEDownloader.Transfer
{
    /// <summary>
    /// This class defines the header for an Eboot protocol command
    /// </summary>
    class EbootCommandHeader
    {
        public uint headerId;
        public byte service;
        public byte flags;
        public byte seqNum;
        public byte cmd;
        public byte[] dataBlock;

        /// <summary>
        /// Constructor.. initializes data but doesn't fill the data block or send the
        /// command itself
        /// </summary>
        /// <param name="svc">Eboot service for this command</param>
        /// <param name="flags">Eboot command flags</param>
        /// <param name="seqNum">Eboot command sequence number</param>
        /// <param name="cmd">Eboot command to be executed</param>
        public EbootCommandHeader(EbootServices svc, byte flags, byte seqNum, 
                                    EbootCommands cmd)
        {
            headerId = 0x47424445u;
            this.service = (byte)svc;
            this.flags = flags;
            this.seqNum = seqNum;
            this.cmd = (byte)cmd;
            dataBlock = null;
        }

        /// <summary>
        /// Returns the command header as a byte array
        /// </summary>
        /// <returns>Command header</returns>
        public byte[] GetHeader()
        {
            byte[] header = new byte[this.Size];

            // BitConverter follows the machine's byte order, so on little-endian hosts the id goes
            // out low byte first.
            Array.Copy(BitConverter.GetBytes(this.headerId), header, 4);
            // Only the first byte of each widened value is copied, which on little-endian hosts is
            // the field value itself.
            Array.Copy(BitConverter.GetBytes((short) this.service), 0, header, 4, 1);
            Array.Copy(BitConverter.GetBytes((short) this.flags), 0, header, 5, 1);
            Array.Copy(BitConverter.GetBytes((short) this.seqNum), 0, header, 6, 1);
            Array.Copy(BitConverter.GetBytes((short) this.cmd), 0, header, 7, 1);
            // Bytes 8-11 are always written as zero; dataBlock is never copied into the header.
            Array.Copy(BitConverter.GetBytes(0), 0, header, 8, 4);

            return header;
        }

        /// <summary>
        /// Returns the total number of bytes to be sent for this header
        /// </summary>
        public int Size
        {
            get
            {
                // 4 bytes of id, four one-byte fields and 4 zero bytes give 12; this must match
                // the offsets used in GetHeader.
                return 12;
            }
        }
    }


    /// <summary>
    /// This class executes a very basic ce stub execution function by jumping to
    /// the start address of the eboot application
    /// </summary>
    public class CeJumpCommand : ICommand
    {
        EbootCommandHeader header;
        public CeJumpCommand()
		{
            // A jump carries no payload, so its whole wire form is the 12-byte header with
            // sequence number and flags of 0.
            header = new EbootCommandHeader(EbootServices.Admin, 0, 0, EbootCommands.Jump);
        }
        public byte[] Data
        {
            // A new array is built on every read, so callers may change the returned bytes freely.
            get { return header.GetHeader(); }
        }
    }
}
