/*
 * Gives the About window two bindings: a version label taken from the running executable, and a
 * command that opens the project web page.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Input;

namespace CEDownloader.Impl.GUI.ViewModel
{
    internal class AboutWindowVM : INotifyPropertyChanged
    {
        public AboutWindowVM()
        {
            // The version is read from the entry assembly, not from this class's assembly, so it
            // shows the version of the executable that was started.
            VersionInfo = "Version: " + System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString();
            OpenWebSide = new DelegateCommand(OnVisitWebside);
        }

        #region Properties

        public string VersionInfo
        {
            get;
            set;
        }

        public ICommand OpenWebSide
        {
            get;
            set;
        }

        #endregion

        #region Private Methods
        #region OnPropertyChanged

        private void OnPropertyChanged(string name)
        {
            PropertyChangedEventArgs eventArgs = new PropertyChangedEventArgs(name);
            if (PropertyChanged != null)
            {
                PropertyChanged(this, eventArgs);
            }
        }

        #endregion
        #region OnVisitWebside

        /// <summary>
        /// The command parameter is ignored. The fixed address goes to Process.Start, which hands
        /// it to whatever program the system has registered for it.
        /// </summary>
        private void OnVisitWebside(Object parameter)
        {
            ProcessStartInfo info = new ProcessStartInfo("http://project-site.example/");
            Process.Start(info);
        }

        #endregion
        #endregion

        #region Events

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion
    }
}
