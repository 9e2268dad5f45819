using System;

namespace OBNELIN.Shared
{
    /// <summary>
    /// The value is the product code of the product's entries.
    /// </summary>
    public enum LicenseProduct : uint
    {
        MARKER = 1
    }

    /// <summary>
    /// An entry's feature map.
    /// </summary>
    public enum LicenseFeature : uint
    {
        None,
        GUI,
        SDK
    }

    public enum LicenseType
    {
        CmDongle,
        CmActLicense
    }

    public class ProductItem
    {
        public string SerialNumber { get; set; }
        public LicenseFeature Feature { get; set; }
        public string Text { get; set; }
        public DateTime MaintenanceStart { get; set; }
        public DateTime MaintenanceEnd { get; set; }
    }
}
