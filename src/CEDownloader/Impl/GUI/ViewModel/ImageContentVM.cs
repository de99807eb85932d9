/*
 * Exposes one parsed CE image to the view. The constructor copies the reader's file name and ROM
 * header and wraps its modules, files and registry keys as read-only collections. ContentSelected
 * switches ListItems between the module list and the file list. Picking a registry key fills
 * RegistryValues with that key's values. The data properties raise no change events by themselves,
 * so UpdateUserOutput must be called after construction or a reload to make bindings read them
 * again.
 */
using System;
using System.Windows.Input;
using System.ComponentModel;
using CEDownloader.Impl.CeImageReader;
using System.Collections.ObjectModel;
using System.Windows;

namespace CEDownloader.Impl.GUI.ViewModel
{
    public class ImageContentVM : INotifyPropertyChanged
    {
        #region Properties

        public String ImageFileName
        {
            get;
            set;
        }

        public ICommand ContentSelected
        {
            get;
            set;
        }

        #endregion

        #region Public Event

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region Private Variables
        /// <summary>
        /// Starts as false, so ListItems shows Files until a "Modules" selection arrives.
        /// </summary>
        private Boolean isModuleSelected;

        #endregion

        #region ImageContentVM

        public ImageContentVM(ImageReader imageFile)
        {
            ImageFileName = imageFile.ImageFileName;
            ContentSelected = new DelegateCommand(OnContentSelected);
            // ReadOnlyCollection wraps the reader's lists without copying them, so later changes
            // to those lists show through. The view itself cannot add or remove items.
            Modules = new ReadOnlyCollection<WindowsEmbeddedCeImageTypes.Module>(imageFile.Modules);
            Files = new ReadOnlyCollection<WindowsEmbeddedCeImageTypes.File>(imageFile.Files);
            Registry = new ReadOnlyCollection<WindowsEmbeddedCeImageTypes.RegistryKey>(imageFile.Registry);
            RomHeader = imageFile.RomHeader;
        }

        #endregion

        #region Public Methods
        #region UpdateUserOutput
        public void UpdateUserOutput()
        {
            this.OnPropertyChanged("ImageFileName");
            this.OnPropertyChanged("ModulesSelected");
            this.OnPropertyChanged("Registry");
            this.OnPropertyChanged("Modules");
            this.OnPropertyChanged("Files");
            this.OnPropertyChanged("RomHeader");
        }
        #endregion
        #region OnContentSelected

        public void OnContentSelected(Object selection)
        {
            // The "as string" cast gives null for a non-string parameter, and the comparison is
            // exact and case-sensitive. So "Modules" selects modules, while "modules", "Files" or
            // null all select files.
            this.isModuleSelected = "Modules" == selection as string;
            this.OnPropertyChanged("ViewType");
            // ListItems has no setter and is computed from the flag, so it has to be announced by
            // hand whenever the flag changes.
            this.OnPropertyChanged("ListItems");
        }

        #endregion
        #region OnRegistryKeySelected

        /// <summary>
        /// Each key selection builds a fresh ObservableCollection from that key's values and
        /// replaces the previous one. The bound view picks up the new instance through the change
        /// event that follows. NewValue is cast straight to RegistryKey, so a tree item of any
        /// other type makes the cast throw.
        /// </summary>
        public void OnRegistryKeySelected(RoutedPropertyChangedEventArgs<object> e)
        {
            this.RegistryValues = new ObservableCollection<WindowsEmbeddedCeImageTypes.RegistryValue>(((WindowsEmbeddedCeImageTypes.RegistryKey)(e.NewValue)).values);
            this.OnPropertyChanged("RegistryValues");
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

        #region Properties

        public ObservableCollection<WindowsEmbeddedCeImageTypes.RegistryValue> RegistryValues
        {
            get;
            set;
        }

        public ReadOnlyCollection<WindowsEmbeddedCeImageTypes.RegistryKey> Registry
        {
            get;
            set;
        }

        public ReadOnlyCollection<WindowsEmbeddedCeImageTypes.Module> Modules
        {
            get;
            set;
        }

        public ReadOnlyCollection<WindowsEmbeddedCeImageTypes.File> Files
        {
            get;
            set;
        }

        public WindowsEmbeddedCeImageTypes.RomHeader RomHeader
        {
            get;
            set;
        }

        public System.Collections.IList ListItems
        {
            // Both branches are typed as the non-generic IList so the conditional has a single
            // result type. Either collection can then feed the same list control.
            get { return isModuleSelected ? (System.Collections.IList)Modules : Files; }
        }

        #endregion
    }
}
