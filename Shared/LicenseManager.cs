using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using slf4net;

using CodeMeter;

namespace OBNELIN.Shared
{
    /// <summary>
    /// Reads, requests, activates and returns the licences in the CodeMeter containers of the
    /// licence server.
    /// </summary>
    public class LicenseManager
    {
        public const uint FirmCode = 100001;

        private readonly ILogger _logger;
        private readonly CmRuntime _runtime = new();

        public LicenseManager(ILogger logger)
        {
            _logger = logger;
        }

        public void SetLicenseServer(string server)
        {
            _runtime.Server = server;
            _logger.Info("License server: " + server);
        }

        /// <summary>
        /// One item per entry of the product, with its container's serial number; a container
        /// without such an entry gives one item with the text "None".
        /// </summary>
        public IEnumerable<ProductItem> GetProductItems(LicenseProduct product)
        {
            List<ProductItem> items = [];
            foreach (CmBox box in _runtime.CmGetBoxes())
            {
                List<ProductItem> entries = box.Entries
                    .Where(x => x.FirmCode == FirmCode && x.ProductCode == (uint)product)
                    .Select(x => new ProductItem
                    {
                        SerialNumber = box.SerialNumber,
                        Feature = (LicenseFeature)x.FeatureMap,
                        Text = x.Text,
                        MaintenanceStart = x.MaintenanceStart,
                        MaintenanceEnd = x.MaintenanceEnd
                    }).ToList();
                items.AddRange(entries.Count > 0 ? entries : [new() { SerialNumber = box.SerialNumber, Feature = LicenseFeature.None, Text = "None" }]);
            }
            return items;
        }

        /// <summary>
        /// Writes the remote context of the first software container, created when there is none,
        /// to the folder, and returns the file's path.
        /// </summary>
        public string GenerateLicenseRequest(string path)
        {
            CmBox box = _runtime.CmGetBoxes().FirstOrDefault(x => x.Type == nameof(LicenseType.CmActLicense)) ?? _runtime.CmCreateActLicense();
            string file = Path.Combine(path, box.SerialNumber + ".WibuCmRaC");
            _runtime.CmGetRemoteContext(box.SerialNumber, file);
            _logger.Info("License request: " + file);
            return file;
        }

        /// <summary>
        /// Applies the update file and returns the serial number of the updated container.
        /// </summary>
        public string ActivateLicense(string file)
        {
            string sn = _runtime.CmSetRemoteUpdate(file).SerialNumber;
            _logger.Info(string.Format("License activated: {0} from {1}", sn, file));
            return sn;
        }

        public ISet<(string, string, LicenseType)> GetContainters()
        {
            return _runtime.CmGetBoxes()
                .Select(x => (x.SerialNumber, x.Entries.Any(e => e.FirmCode == FirmCode) ? "Activated" : "Not activated", Enum.Parse<LicenseType>(x.Type)))
                .ToHashSet();
        }

        /// <summary>
        /// Applies the update that selectUpdateFile names to container cid alone; an empty file
        /// name means cancelled.
        /// </summary>
        public void ReturnLicense(string cid, Func<string> selectUpdateFile)
        {
            string file = selectUpdateFile();
            if (string.IsNullOrEmpty(file))
            {
                return;
            }
            _runtime.CmSetRemoteUpdate(file, cid);
            _logger.Info(string.Format("License returned: {0} from {1}", cid, file));
        }
    }
}
