/*
 * Dialog that lists licence containers as rows the user can tick. Closing it records the ID of a
 * ticked row in SelectedID and sets DialogResult to true so the caller's ShowDialog reports
 * acceptance.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;

using OBNELIN.Shared;

namespace OBNELIN.LicenceManager
{
    /// <summary>
    /// Interaction logic for SelectLicenceContainerDialog.xaml
    /// </summary>
    public partial class SelectLicenceContainerDialog : MahApps.Metro.Controls.MetroWindow
    {
        public string SelectedID { get; private set; }
        public ObservableCollection<ContainerViewModel> Containers { get; } = [];

        public SelectLicenceContainerDialog()
        {
            DataContext = this;
            InitializeComponent();
        }


        private void OnClose(object sender, RoutedEventArgs e)
        {
            if (Containers.Any(x => x.IsSelected))
            {
                // When several rows are ticked, the first one in list order wins. When none is
                // ticked, SelectedID stays null, yet the dialog still reports acceptance.
                SelectedID = Containers.FirstOrDefault(x => x.IsSelected).ID;
            }
            DialogResult = true;
            Close();
        }
        private void OnCancel(object sender, RoutedEventArgs e)
        {            
        }

        /// <summary>
        /// Row bound in the list, and IsSelected is read back in OnClose.
        /// </summary>
        public class ContainerViewModel
        {
            public string ID { get; set; }
            public string Status { get; set; }
            public LicenseType Type { get; set; }
            public bool IsSelected { get; set; }
        }
    }
}
