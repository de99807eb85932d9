/*
 * Defines three application exception types: one carries an optional reference to the unavailable
 * resource, and two have default messages for invalid parameters and lost client connections.
 */
using System;
using System.IO.Ports;

namespace CEDownloader.Impl
{
    /// <summary>
    /// This exception is thrown when a system resource unavailable error is encountered
    /// </summary>
    public class SystemResouceException : ApplicationException
    {
        /// <summary>
        /// Stays null when the parameterless constructor is used, and is exposed read-only through
        /// Resource.
        /// </summary>
        object resource;

        /// <summary>
        /// Chains to the two-argument constructor with a null resource and an empty message.
        /// </summary>
        public SystemResouceException()
            : this(null, "")
        {
        }

        public SystemResouceException(object resourcInst, String message)
            : base(message)
        {
            this.resource = resourcInst;
        }
		
       public object Resource
            {
                get {
                    return resource;
                }
            }
    }

    /// <summary>
    /// Invalid Parameter Exception
    /// </summary>
	public class InvalidParameterException : System.ApplicationException
	{
        /// <summary>
        /// Falls back to a fixed message when the thrower gives none.
        /// </summary>
        public InvalidParameterException():base("An invalid parameter has been passed")
        {
        }
        public InvalidParameterException (string msg) : base(msg) {}
	}

    /// <summary>
    /// Connection Lost Exception
    /// </summary>
    public class ConnectionLostException : System.ApplicationException
    {
        public ConnectionLostException() : base("Connection to client is lost")
        {
        }

        public ConnectionLostException(String msg)
            : base(msg)
        {
        }
    }
}
