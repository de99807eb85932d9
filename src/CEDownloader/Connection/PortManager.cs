using System.Collections.Generic;

namespace CEDownloader.Connection
{
    /// <summary>
    /// Hands out the local ports of the transfer connections. The server's receive thread and the
    /// transfers' threads call it at the same time, so every member locks.
    /// </summary>
    public static class PortManager
    {
        private static readonly object sync = new object();
        private static int firstPort;
        private static int lastPort = -1;
        private static SortedSet<int> freePorts = new SortedSet<int>();

        /// <summary>
        /// Replaces the range; every port in it is free.
        /// </summary>
        public static void PortRange(int first, int last)
        {
            lock (sync)
            {
                firstPort = first;
                lastPort = last;
                freePorts = new SortedSet<int>();
                for (int port = first; port <= last; port++)
                {
                    freePorts.Add(port);
                }
            }
        }

        /// <summary>
        /// Marks the lowest free port as used and returns it, or -1 when none is free.
        /// </summary>
        public static int GetNextFreePort()
        {
            lock (sync)
            {
                if (freePorts.Count == 0)
                {
                    return -1;
                }
                int port = freePorts.Min;
                freePorts.Remove(port);
                return port;
            }
        }

        /// <summary>
        /// Gives a port back; a port outside the current range is not taken.
        /// </summary>
        public static void FreePort(int port)
        {
            lock (sync)
            {
                if (port >= firstPort && port <= lastPort)
                {
                    freePorts.Add(port);
                }
            }
        }
    }
}
