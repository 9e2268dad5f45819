/*
 * Main window that shows the licences found for one product and lets the user create a licence
 * request, apply an update file, return a licence or refresh the view. The constructor builds the
 * licence manager, optionally points it at a server taken from the first command-line argument,
 * queries licences, and only then sets DataContext and calls InitializeComponent, so the first
 * binding pass sees queried values. Licence and SerialNumber raise PropertyChanged so that a
 * refresh updates the view, and LicencesItems is refilled in place. Returning a licence first
 * picks a container, asking the user only when there are several, and passes OpenLicenseFileDialog
 * to the manager as the file-picking callback.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Windows;

using slf4net;

using Microsoft.Win32;

using OBNELIN.Shared;
using OBNELIN.Marker.Common.GUI;

namespace OBNELIN.LicenceManager
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : MahApps.Metro.Controls.MetroWindow, System.ComponentModel.INotifyPropertyChanged
    {
        private readonly LicenseManager _licenceManager;
        private string _licence;
        private string _serialNumber;
        private ILogger _logger;

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        public string Licence
        {
            get { return _licence; }
            set { _licence = value; OnPropertyChanged(); }
        }
        public string SerialNumber {
            get { return _serialNumber; }
            set { _serialNumber = value; OnPropertyChanged(); }
        }
        public string Version { get; }
        /// <summary>
        /// Each entry pairs a serial number with rows of (item text, maintenance date range) for
        /// that serial.
        /// </summary>
        public ObservableCollection<Tuple<string, List<Tuple<string, string>>>> LicencesItems { get; } = [];

        public MainWindow()
        {
            _logger = LoggerFactory.GetLogger("LicenseLogger");
            _licenceManager = new LicenseManager(_logger);

            // Index 0 is the program path, so args[1] is the first user argument; any further
            // arguments are ignored.
            string[] args = Environment.GetCommandLineArgs();
            if (args.Length > 1)
            {
                _licenceManager.SetLicenseServer(args[1]);
            }

            QueryLicenses();

            Version = Assembly.GetAssembly(typeof(MainWindow)).GetName().Version.ToString(3);

            DataContext = this;
            InitializeComponent();
        }

        private void QueryLicenses()
        {
            IEnumerable<ProductItem> items = _licenceManager.GetProductItems(LicenseProduct.MARKER);

            foreach(string sn in items.Select(x => x.SerialNumber).Distinct())
            {
                _logger.Info(string.Format("Serial number: {0}, Features: {1}", sn, string.Join(", ", items.Where(x => x.SerialNumber == sn).Select(x => x.Feature))));
            }

            // The label prefers GUI over SDK, then falls back to the first item's text, and
            // becomes "None" when nothing is found.
            if (items.Any(x => x.Feature == LicenseFeature.GUI))
            {
                Licence = "RAYGUIDE GUI";
            }
            else if (items.Any(x => x.Feature == LicenseFeature.SDK))
            {
                Licence = "RAYGUIDE SDK";
            }
            else if (items.Any())
            {
                Licence = items.First().Text;
            }
            else
            {
                Licence = "None";
            }
            SerialNumber = (items.FirstOrDefault(x => x.Feature == LicenseFeature.GUI) ?? items.FirstOrDefault(x => x.Feature == LicenseFeature.SDK) ?? items.FirstOrDefault())?.SerialNumber;
            Licence += string.Format("\t({0})", SerialNumber);

            // Clearing first keeps a refresh from duplicating serial groups.
            LicencesItems.Clear();
            foreach (string sn in items.Select(x => x.SerialNumber).Distinct())
            {
                List<Tuple<string, string>> list = [];
                // Items whose text is "None" are left out, so a serial can still appear with an
                // empty list.
                foreach (ProductItem item in items.Where(x => x.SerialNumber == sn && x.Text != "None"))
                {
                    // The "d" format gives short dates in the current culture.
                    list.Add(Tuple.Create(item.Text, $"{item.MaintenanceStart:d} - {item.MaintenanceEnd:d}"));
                }
                LicencesItems.Add(Tuple.Create(sn, list));
            }
        }

        private void OnRequestLicence(object sender, RoutedEventArgs e)
        {
            // A null path means the picker was cancelled.
            string path = FolderPicker.Show("Save license request", owner: this);
            if (path == null)
            {
                return;
            }

            string requestFile = _licenceManager.GenerateLicenseRequest(path);

            MessageBox.Show("Successfully generated license request: " + requestFile, "Success", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void OnActivateLicence(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new()
            {
                Title = "Open Wibu Remote Context File",
                Filter = "Wibu Remote Update File (*.WibuCmRaU)|*.WibuCmRaU",
                DefaultExt = "WibuCmRaU"
            };

            // ShowDialog returns a nullable bool, and both false and null count as cancel.
            if (!dialog.ShowDialog().GetValueOrDefault())
            {
                return;
            }

            string result = _licenceManager.ActivateLicense(dialog.FileName);
            MessageBox.Show("Successfully updated license: " + result, "Success", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        private void OnReturnLicence(object sender, RoutedEventArgs e)
        {
            // Each tuple is (ID, status, type), as unpacked into the dialog rows below.
            ISet<(string, string, LicenseType)> containers = _licenceManager.GetContainters();
            if (!containers.Any())
            {
                MessageBox.Show("Insert dongle or generate a license request to generate a container.", "No container found.", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string cid;
            // With exactly one container it is used without asking the user.
            if (containers.Count == 1)
            {
                cid = containers.First().Item1;
                // The manager calls OpenLicenseFileDialog itself when it needs a file.
                _licenceManager.ReturnLicense(cid, OpenLicenseFileDialog);
                return;
            }
            else
            {
                SelectLicenceContainerDialog dialog = new();
                // Rows are ordered by licence type, then by container ID.
                foreach ((string, string, LicenseType) container in containers.OrderBy(x => x.Item3).ThenBy(x => x.Item1))
                {
                    dialog.Containers.Add(new() { ID = container.Item1, Status = container.Item2, Type = container.Item3 });
                }
                bool? accept = dialog.ShowDialog();

                if (!accept.GetValueOrDefault())
                {
                    return;
                }

                // The dialog can be accepted with no row ticked, which leaves SelectedID null.
                if (dialog.SelectedID == null)
                {
                    MessageBox.Show("A container to host the license has to be selected.", "No container selected.", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                cid = dialog.SelectedID;
                _licenceManager.ReturnLicense(cid, OpenLicenseFileDialog);
            }
        }

        private void OnRefresh(object sender, RoutedEventArgs e)
        {
            QueryLicenses();
        }

        /// <summary>
        /// CallerMemberName fills in the calling property's name, for example "Licence" from its
        /// setter.
        /// </summary>
        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        private string OpenLicenseFileDialog()
        {
            OpenFileDialog dialog = new() {
                Title = "Open Wibu Remote Context File",
                Filter = "Wibu Remote Update File (*.WibuCmRaU)|*.WibuCmRaU",
                DefaultExt = "WibuCmRaU"
            };

            if (!dialog.ShowDialog().GetValueOrDefault())
            {
                // Cancelling yields an empty string rather than null.
                return string.Empty;
            }

            return dialog.FileName;
        }
    }
}
