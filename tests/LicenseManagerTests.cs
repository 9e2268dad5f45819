/*
 * Tests LicenseManager against containers kept as JSON files under a temporary folder, checking
 * returned items, container status and log text. Construction must run in order: the folder is set
 * as CODEMETER_DIR, the "LicenseLogger" NLog rule is sent to an in-memory target, and the slf4net
 * resolver is installed before the manager's logger is fetched. Insert and Update write container
 * and update files that the tests then hand to the manager. Dispose deletes the folder with
 * everything the test wrote.
 */
using System;
using System.IO;
using System.Linq;

using CodeMeter;
using NLog;
using NLog.Targets;
using OBNELIN.Shared;
using slf4net;
using slf4net.NLog;
using Xunit;

namespace OBNELIN.Tests
{
    /// <summary>
    /// Each test runs on a fresh CODEMETER_DIR, through the NLog logger factory as the app joins them.
    /// </summary>
    public class LicenseManagerTests : IDisposable
    {
        private readonly string _root = Directory.CreateTempSubdirectory().FullName;
        private readonly MemoryTarget _log = new() { Layout = "${message}" };
        private readonly LicenseManager _manager;

        private class Resolver : IFactoryResolver
        {
            public ILoggerFactory GetFactory() => new NLogLoggerFactory();
        }

        public LicenseManagerTests()
        {
            // The runtime reads CODEMETER_DIR each time it builds its folder path, so setting it
            // here moves every later manager call into this test's folder; the variable is
            // process-wide.
            Environment.SetEnvironmentVariable("CODEMETER_DIR", _root);
            // The layout is just the message, so assertions on _log.Logs compare exact text such
            // as "License request: " plus the path.
            LogManager.Setup().LoadConfiguration(c => c.ForLogger("LicenseLogger").WriteTo(_log));
            // Must precede GetLogger below, which calls through the resolver and fails while none
            // is set.
            LoggerFactory.SetFactoryResolver(new Resolver());
            _manager = new LicenseManager(LoggerFactory.GetLogger("LicenseLogger"));
        }

        public void Dispose() => Directory.Delete(_root, true);

        /// <summary>
        /// Defaults to the manager's firm code and the MARKER product code, so an entry counts as a
        /// product entry unless firm or product is overridden, as with firm 5 or product 9.
        /// </summary>
        private static CmEntry Entry(uint feature, string text, uint firm = LicenseManager.FirmCode, uint product = (uint)LicenseProduct.MARKER)
            => new() { FirmCode = firm, ProductCode = product, FeatureMap = feature, Text = text, MaintenanceStart = new(2026, 1, 1), MaintenanceEnd = new(2027, 1, 1) };

        private void Insert(string sn, string type, params CmEntry[] entries)
        {
            Directory.CreateDirectory(Path.Combine(_root, "localhost"));
            // The folder is "localhost" because that is the runtime's default server, and the name
            // must be the serial number plus .json, since updates find their container by that
            // name.
            CmRuntime.Write(new() { SerialNumber = sn, Type = type, Entries = [.. entries] }, Path.Combine(_root, "localhost", sn + ".json"));
        }

        private string Update(string sn, params CmEntry[] entries)
        {
            // Written in the root, outside any server folder, so it never shows up as a container.
            string file = Path.Combine(_root, sn + ".WibuCmRaU");
            CmRuntime.Write(new() { SerialNumber = sn, Entries = [.. entries] }, file);
            return file;
        }

        [Fact]
        public void QueryKeepsOnlyTheProductsEntriesAndGivesNoneForAnEmptyContainer()
        {
            // Only the first entry of 3-1 matches both codes, giving one GUI item; 3-2 has none,
            // giving the "None" item. Ordinal order puts 3-1 first.
            Insert("3-1", "CmDongle", Entry(1, "GUI"), Entry(2, "Other firm", firm: 5), Entry(2, "Other product", product: 9));
            Insert("3-2", "CmDongle", Entry(2, "Other firm", firm: 5));

            var items = _manager.GetProductItems(LicenseProduct.MARKER).ToList();

            Assert.Equal(2, items.Count);
            Assert.Equal(("3-1", LicenseFeature.GUI, "GUI", new DateTime(2027, 1, 1)), (items[0].SerialNumber, items[0].Feature, items[0].Text, items[0].MaintenanceEnd));
            Assert.Equal(("3-2", LicenseFeature.None, "None"), (items[1].SerialNumber, items[1].Feature, items[1].Text));
        }

        [Fact]
        public void RequestCreatesTheSoftwareContainerThenReusesIt()
        {
            Insert("3-1", "CmDongle");

            string first = _manager.GenerateLicenseRequest(_root);
            string second = _manager.GenerateLicenseRequest(_root);

            // The second call finds the CmActLicense container created by the first, so the serial
            // number and path repeat, and the count is that container plus the dongle.
            Assert.Equal(first, second);
            var box = CmRuntime.Read(first);
            Assert.Equal(Path.Combine(_root, box.SerialNumber + ".WibuCmRaC"), first);
            Assert.Equal("CmActLicense", box.Type);
            Assert.Equal(2, _manager.GetContainters().Count);
            Assert.Contains("License request: " + first, _log.Logs);
        }

        [Fact]
        public void ActivationAppliesAnUpdateMadeFromTheRequest()
        {
            var context = CmRuntime.Read(_manager.GenerateLicenseRequest(_root));

            string sn = _manager.ActivateLicense(Update(context.SerialNumber, Entry(2, "SDK")));

            Assert.Equal(context.SerialNumber, sn);
            var item = Assert.Single(_manager.GetProductItems(LicenseProduct.MARKER));
            Assert.Equal((sn, LicenseFeature.SDK), (item.SerialNumber, item.Feature));
        }

        [Fact]
        public void ContainersCarryStatusAndType()
        {
            // Status looks only at the firm code: the product-9 entry still counts as activated,
            // the firm-5 entry does not.
            Insert("3-1", "CmDongle", Entry(1, "GUI", product: 9));
            Insert("130-2", "CmActLicense", Entry(1, "GUI", firm: 5));

            var containers = _manager.GetContainters();

            Assert.Equal(2, containers.Count);
            Assert.Contains(("3-1", "Activated", LicenseType.CmDongle), containers);
            Assert.Contains(("130-2", "Not activated", LicenseType.CmActLicense), containers);
        }

        [Fact]
        public void ReturnIsCancelledRefusedForAnotherContainerOrApplied()
        {
            Insert("3-1", "CmDongle", Entry(1, "GUI"));
            Insert("3-2", "CmDongle", Entry(1, "GUI"));
            string update = Update("3-1");

            _manager.ReturnLicense("3-1", () => string.Empty);
            // The update names 3-1, so returning it for 3-2 throws before any container changes.
            var refused = Assert.Throws<InvalidOperationException>(() => _manager.ReturnLicense("3-2", () => update));
            Assert.Contains("3-1", refused.Message);
            Assert.Contains("3-2", refused.Message);
            Assert.All(_manager.GetContainters(), x => Assert.Equal("Activated", x.Item2));

            // This update has no entries, so 3-1 loses all of them and becomes "Not activated".
            _manager.ReturnLicense("3-1", () => update);
            Assert.Contains(("3-1", "Not activated", LicenseType.CmDongle), _manager.GetContainters());
            Assert.Contains(("3-2", "Activated", LicenseType.CmDongle), _manager.GetContainters());
        }

        [Fact]
        public void ASecondServerShowsItsOwnContainers()
        {
            Insert("3-1", "CmDongle", Entry(1, "GUI"));
            Directory.CreateDirectory(Path.Combine(_root, "server2"));
            CmRuntime.Write(new() { SerialNumber = "3-9", Type = "CmDongle" }, Path.Combine(_root, "server2", "3-9.json"));

            _manager.SetLicenseServer("server2");

            // Only server2's folder is read after the switch, and its empty 3-9 yields the single
            // "None" item.
            Assert.Equal(["3-9"], _manager.GetProductItems(LicenseProduct.MARKER).Select(x => x.SerialNumber));
        }

        [Fact]
        public void AnUpdateForAnUnknownContainerIsRefused()
        {
            var refused = Assert.Throws<InvalidOperationException>(() => _manager.ActivateLicense(Update("3-7", Entry(1, "GUI"))));

            Assert.Contains("3-7", refused.Message);
            // No container 3-7 exists, so the update throws and nothing is created.
            Assert.Empty(_manager.GetContainters());
        }
    }
}
