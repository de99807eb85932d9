/*
 * Answers each connection that the server accepts: it makes a panel through the main window model
 * and an ImageTransfer for that panel, hooks the panel's abort and the transfer's success, and
 * records the transfer before calling Begin on the caller's thread. The transfers list is shared
 * by that thread, the abort handler and the download thread that raises Succeeded, so each access
 * holds its lock.
 */
using System.Collections.Generic;
using CEDownloader.Connection;
using CEDownloader.Impl.Configuration;
using CEDownloader.Impl.GUI.Model;
using CEDownloader.Impl.GUI.ViewModel;
using CEDownloader.Transfer;

namespace CEDownloader.Impl
{
    /// <summary>
    /// Gives each device that the server accepts a panel and a transfer, and removes the panel when
    /// the transfer is aborted, or has succeeded and CloseClientViewAfterDownloadSucceeds is set.
    /// </summary>
    public class ClientManager : IRegister
    {
        private MainWindowModel mainWindowModel;
        private ApplicationConfiguration configuration;
        /// <summary>
        /// A transfer that is removed here by an abort or a success is out of reach of Abort.
        /// </summary>
        private List<ImageTransfer> transfers = new List<ImageTransfer>();

        public ClientManager(MainWindowModel mainWindowModel, ApplicationConfiguration configuration)
        {
            this.mainWindowModel = mainWindowModel;
            this.configuration = configuration;
        }

        public void RegisterClient(IConnection connection)
        {
            ClientWindowVM clientWindow = mainWindowModel.AddTransferWindow();
            ImageTransfer transfer = new ImageTransfer(connection, clientWindow, configuration);
            clientWindow.OnAbortTransfer += OnAbortTransfer;
            transfer.Succeeded += OnTransferSucceeded;
            lock (transfers)
            {
                transfers.Add(transfer);
            }
            // The transfer is listed before Begin, so Abort from another thread can close its
            // connection while Begin waits for the BOOTME.
            transfer.Begin();
        }

        /// <summary>
        /// Stops every transfer and closes its connection.
        /// </summary>
        public void Abort()
        {
            lock (transfers)
            {
                transfers.ForEach(transfer => transfer.Abort());
                transfers.Clear();
            }
        }

        private bool OnAbortTransfer(ClientWindowVM clientWindow)
        {
            ImageTransfer transfer;
            lock (transfers)
            {
                // Find gives null when the transfer was already removed, as after Abort;
                // Remove(null) then does nothing and the panel is still closed.
                transfer = transfers.Find(t => t.ClientWindow == clientWindow);
                transfers.Remove(transfer);
            }
            if (transfer != null)
            {
                transfer.Abort();
            }
            mainWindowModel.CloseTransferWindow(clientWindow);
            return true;
        }

        private void OnTransferSucceeded(ImageTransfer transfer)
        {
            // With the setting off, the transfer stays listed, and a later Abort calls its Abort
            // again, which CloseConnection lets close the connection only once.
            if (configuration.CloseClientViewAfterDownloadSucceeds)
            {
                lock (transfers)
                {
                    transfers.Remove(transfer);
                }
                mainWindowModel.CloseTransferWindow(transfer.ClientWindow);
            }
        }
    }
}
