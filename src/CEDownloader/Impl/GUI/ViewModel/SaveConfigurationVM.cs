/*
 * Backs the save-configuration dialog through a SaveConfigurationModel passed in by the caller.
 * ConfigurationName reads and writes straight through to that model. The save and abort commands
 * each record the choice in the model's SaveConfiguration flag and then ask the model to close.
 * AvailableConfigurations is an empty observable list that the view can bind to.
 */
using System;
using System.ComponentModel;
using CEDownloader.Impl.GUI.Model;
using System.Collections.ObjectModel;

namespace CEDownloader.Impl.GUI.ViewModel
{
    internal class SaveConfigurationVM : INotifyPropertyChanged
    {
        #region Events

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region Public Methods
        /// <summary>
        /// The commands only touch the model when invoked, so it does not matter that they are
        /// built before the model field is assigned.
        /// </summary>
        public SaveConfigurationVM(SaveConfigurationModel model)
        {
            saveCommand = new DelegateCommand(OnSaveConfiguration);
            abortCommand = new DelegateCommand(OnAbort);
            saveConfigurationModel = model;
        }
        #region OnSaveConfiguration

        public void OnSaveConfiguration(Object parameter)
        {
            // The flag is set before Close so the decision is already stored on the model when the
            // close happens.
            this.saveConfigurationModel.SaveConfiguration = true;
            this.saveConfigurationModel.Close();
        }

        #endregion
        #region OnAbort

        public void OnAbort(Object parameter)
        {
            // Abort uses the same close path as save. Only the flag value tells the two outcomes
            // apart.
            this.saveConfigurationModel.SaveConfiguration = false;
            this.saveConfigurationModel.Close();
        }

        #endregion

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

        #endregion

        #region Private Members

        private DelegateCommand saveCommand;
        private DelegateCommand abortCommand;
        /// <summary>
        /// Nothing in this class adds entries. The getter always returns this same instance, so
        /// items added to it later appear in bound views without any property notification.
        /// </summary>
        private ObservableCollection<String> availableConfiguration = new ObservableCollection<String>();
        private SaveConfigurationModel saveConfigurationModel;

        #endregion

        #region Properties
        public DelegateCommand SaveCommand
        {
            get
            {
                return saveCommand;
            }

        }
        public DelegateCommand AbortCommand
        {
            get
            {
                return abortCommand;
            }

        }
        /// <summary>
        /// No change event is raised here. The value lives only in the model, and the view sees it
        /// on its next read.
        /// </summary>
        public string ConfigurationName
        {
            get
            {
                return this.saveConfigurationModel.ConfigurationName;
            }
            set
            {
                this.saveConfigurationModel.ConfigurationName = value;
            }
        }
        public ObservableCollection<string> AvailableConfigurations
        {
            get
            {
                return availableConfiguration;
            }
        }

        #endregion
    }
}
