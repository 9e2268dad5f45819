// Stand-in for the CodeMeter runtime and its containers (a device and host program that cannot be
// had here). Each container is a JSON file <root>/<server>/<serial number>.json, the root being
// CODEMETER_DIR, else a CodeMeter folder in the local application data; putting such a file there
// inserts a dongle. Remote context and update files hold the same JSON. It makes no licence by
// itself: entries come only from container and update files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace CodeMeter
{
    public class CmEntry
    {
        public uint FirmCode { get; set; }
        public uint ProductCode { get; set; }
        public uint FeatureMap { get; set; }
        public string Text { get; set; }
        public DateTime MaintenanceStart { get; set; }
        public DateTime MaintenanceEnd { get; set; }
    }

    public class CmBox
    {
        public string SerialNumber { get; set; }
        /// <summary>CmDongle or CmActLicense.</summary>
        public string Type { get; set; }
        public List<CmEntry> Entries { get; set; } = [];
    }

    public class CmRuntime
    {
        private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

        public string Server { get; set; } = "localhost";

        private string Folder => Path.Combine(Environment.GetEnvironmentVariable("CODEMETER_DIR")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CodeMeter"), Server);

        public static CmBox Read(string file)
        {
            return JsonSerializer.Deserialize<CmBox>(File.ReadAllText(file), Options);
        }

        public static void Write(CmBox box, string file)
        {
            File.WriteAllText(file, JsonSerializer.Serialize(box, Options));
        }

        /// <summary>The server's containers, ordered by serial number.</summary>
        public List<CmBox> CmGetBoxes()
        {
            if (!Directory.Exists(Folder))
            {
                return [];
            }
            return Directory.GetFiles(Folder, "*.json").Order(StringComparer.Ordinal).Select(Read).ToList();
        }

        /// <summary>Creates an empty CmActLicense container with a new serial number.</summary>
        public CmBox CmCreateActLicense()
        {
            Directory.CreateDirectory(Folder);
            CmBox box = new() { SerialNumber = Random.Shared.Next(1000000, 10000000).ToString(), Type = "CmActLicense" };
            Write(box, Path.Combine(Folder, box.SerialNumber + ".json"));
            return box;
        }

        /// <summary>Writes what the container holds now to a remote context file.</summary>
        public void CmGetRemoteContext(string serialNumber, string file)
        {
            Write(Read(Path.Combine(Folder, serialNumber + ".json")), file);
        }

        /// <summary>
        /// Gives the container that the update file names the update's entries. With a serial
        /// number, an update made for another container is refused.
        /// </summary>
        public CmBox CmSetRemoteUpdate(string file, string serialNumber = null)
        {
            CmBox update = Read(file);
            if (serialNumber != null && update.SerialNumber != serialNumber)
            {
                throw new InvalidOperationException($"The update is for container {update.SerialNumber}, not for container {serialNumber}.");
            }
            string target = Path.Combine(Folder, update.SerialNumber + ".json");
            if (!File.Exists(target))
            {
                throw new InvalidOperationException($"Container {update.SerialNumber} is not held by server {Server}.");
            }
            CmBox box = Read(target);
            box.Entries = update.Entries;
            Write(box, target);
            return box;
        }
    }
}
