/*
 * Maps the error and status enums to English texts through two dictionaries held by one shared
 * instance, and offers lists of serial port choices. Every member of both enums has an entry; an
 * enum value cast from an int outside them throws KeyNotFoundException.
 */
using System.Collections.Generic;

namespace CEDownloader.Impl
{
    public enum ErrorStrings
    {
        SetupServerFailed,
        InternalError,
        NotInitialized,
        ShutdownServer,
        SimpleError,
        InvalidPortConfig,
        NoTransferFile,
        NoBootMeRequest,
        DeviceError,
        UnknownWindow
    }

    public enum StatusStrings
    {
        Start,
        Stop,
        ServerRunning,
        ServerNotRunning,
        WaitingForStart,
        Transferring,
        TransferSucceeded
    }

    /// <summary>
    /// Holds the texts that the program shows, and the values offered for a serial port.
    /// </summary>
    public class StringPool
    {
        /// <summary>
        /// Built when the type is first used; the private constructor keeps this the only instance.
        /// </summary>
        private static readonly StringPool instance = new StringPool();

        private readonly Dictionary<ErrorStrings, string> errorStrings = new Dictionary<ErrorStrings, string>
        {
            { ErrorStrings.SetupServerFailed, "The server could not be set up; is the port already in use?" },
            { ErrorStrings.InternalError, "Internal error" },
            { ErrorStrings.NotInitialized, "The server is not initialized" },
            { ErrorStrings.ShutdownServer, "The server is shut down." },
            { ErrorStrings.SimpleError, "Error" },
            { ErrorStrings.InvalidPortConfig, "The first transfer port must not be greater than the last one" },
            { ErrorStrings.NoTransferFile, "No image file is selected" },
            { ErrorStrings.NoBootMeRequest, "The device did not send a BOOTME request" },
            { ErrorStrings.DeviceError, "The device reported an error" },
            { ErrorStrings.UnknownWindow, "Unknown window" }
        };

        private readonly Dictionary<StatusStrings, string> statusStrings = new Dictionary<StatusStrings, string>
        {
            { StatusStrings.Start, "Start" },
            { StatusStrings.Stop, "Stop" },
            { StatusStrings.ServerRunning, "Server is running" },
            { StatusStrings.ServerNotRunning, "Server is not running" },
            { StatusStrings.WaitingForStart, "Waiting for start" },
            { StatusStrings.Transferring, "Transferring image" },
            { StatusStrings.TransferSucceeded, "Download finished" }
        };

        private StringPool()
        {
        }

        public static StringPool Instance
        {
            get { return instance; }
        }

        public string ErrorString(ErrorStrings error)
        {
            return errorStrings[error];
        }

        public string StatusString(StatusStrings status)
        {
            return statusStrings[status];
        }

        /// <summary>
        /// A new list is built on each get, so a caller changing one does not change what others
        /// get; Terminal.Open parses the chosen value with int.Parse.
        /// </summary>
        public List<string> BaudRates
        {
            get { return new List<string> { "1200", "2400", "4800", "9600", "19200", "38400", "57600", "115200" }; }
        }

        /// <summary>
        /// The data bits offered run from 5 to 8.
        /// </summary>
        public List<string> DataBits
        {
            get { return new List<string> { "5", "6", "7", "8" }; }
        }
    }
}
