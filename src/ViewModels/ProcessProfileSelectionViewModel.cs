/*
 * Builds a tree of gearbox profiles from the Data folder under the current working directory and
 * tracks which one the user selects. The static factory walks that folder recursively, turning
 * subfolders into folder nodes and readable .prfl files into leaves. Each leaf's selection event
 * is wired to a handler that stores it as SelectedTransmission. Accept and cancel commands come
 * from the parent.
 */
using HTControl.Common.Entities;
using HTControl.Controls.ViewModels.Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace HTControl.ViewModels
{
    /// <summary>
    /// Leaf node for one profile file, created by GetItems and selectable in the tree.
    /// </summary>
    public class TransmissionListItem : TreeViewItemBaseViewModel
    {
        /// <summary>
        /// path to the configuration file
        /// </summary>
        public string ConfigPath {get; set;}

        /// <summary>
        /// path to the PDF file
        /// </summary>
        public string DocumentPath { get; set; }

        /// <summary>
        /// the name of the profile, taken from the profile itself
        /// </summary>
        public string ProfileName { get; set; }

    }

    public class TransmissionFolder : TreeViewItemContainerBaseViewModel
    {
    }

    public class GearBoxSelectionViewModel : ViewModelBase
    {
        private AppViewModel _parent;

        #region Selection
   

     

        private TransmissionListItem _selectedTransmission;
        public TransmissionListItem SelectedTransmission
        {
            get { return _selectedTransmission; }
            set
            {
                _selectedTransmission = value;
                OnPropertyChanged("SelectedTransmission");
            }
        }

        #endregion

        /// <summary>
        /// Top-level nodes, filled once by the factory; the list stays empty when the Data folder
        /// does not exist.
        /// </summary>
        private List<ITreeViewItem> _items;
        public List<ITreeViewItem> Items { get { return _items; } }




        public GearBoxSelectionViewModel(AppViewModel parent)
        {
            _parent = parent;
            _items = new List<ITreeViewItem>();
        }

        /// <summary>
        /// Attached to each leaf's MeSelected event; a sender that is not a TransmissionListItem
        /// leaves the selection unchanged.
        /// </summary>
        public void SelectedTransmission_MeSelected(object sender, EventArgs e)
        {
            var current = sender as TransmissionListItem;

            if (current != null)
                SelectedTransmission = current;

        }


        /// <summary>
        /// The Data path depends on the current working directory, so starting the program from
        /// another directory changes what is loaded.
        /// </summary>
        public static GearBoxSelectionViewModel ProcessProfileSelectionViewModel(AppViewModel parent)
        {
            GearBoxSelectionViewModel result = new GearBoxSelectionViewModel(parent);

            string dataPath = Path.Combine(Directory.GetCurrentDirectory(), "Data");
            if (!Directory.Exists(dataPath)) return result;

            result._items.AddRange(GetItems(dataPath, result));

            return result;
        }

        private static List<ITreeViewItem> GetItems(string path, GearBoxSelectionViewModel parent)
        {
            List<ITreeViewItem> result = new List<ITreeViewItem>();
            DirectoryInfo currentContainer = new DirectoryInfo(path);

            foreach (var info in currentContainer.GetDirectories())
            {
                // add each folder as a container
                TransmissionFolder folder = new TransmissionFolder()
                {
                    DisplayName = info.Name,
                };

                // Children are built first; the check below searches all depths, so folder A
                // holding only A/B/x.prfl is kept.
                folder.Childs.AddRange(GetItems(info.FullName, parent));

                // only add folder if it has some items in it
                if (info.GetFiles("*.prfl", SearchOption.AllDirectories).Length > 0)
                    result.Add(folder);
            }
            // Every profile in this folder shares the first PDF returned here; with no PDF,
            // DocumentPath stays empty.
            var documents = currentContainer.GetFiles("*.pdf");
            string fileToUse = string.Empty;
            if (documents != null && documents.Length > 0)
            {
                fileToUse = documents.First().FullName;
            }
            foreach (var info in currentContainer.GetFiles("*.prfl"))
            {
                var profile = Common.Entities.Configuration.OpenProfile(info.FullName);
                // Files for which OpenProfile returns null are skipped and never appear as leaves.
                if (profile == null) continue;

                // add the file indicator
                var profileItem = new TransmissionListItem()
                {
                    DisplayName = info.Name,
                    ConfigPath = info.FullName,
                    DocumentPath = fileToUse,
                    ProfileName = profile.Name
                };

                // start listening for the selection event so we can do something with it
                profileItem.MeSelected += new EventHandler(parent.SelectedTransmission_MeSelected);

                result.Add(profileItem);
            }

            return result;
        }



        /// <summary>
        /// Both commands are read from the parent on each get, so they follow whatever the parent
        /// currently holds.
        /// </summary>
        public System.Windows.Input.ICommand AcceptTransmission
        {
            get { return _parent.AcceptTransmission; }
        }

        public System.Windows.Input.ICommand CancelTransmission
        {
            get { return _parent.CancelTransmission; }
        }
    }
}
