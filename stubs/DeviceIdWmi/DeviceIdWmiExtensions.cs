// Stands in for the three Windows components of DeviceId (AddProcessorId, AddMotherboardSerialNumber,
// AddSystemDriveSerialNumber), whose package is not served: each adds a component read from WMI
// through System.Management; DeviceId 6.11.0's builder does the rest.
using System;
using System.Linq;
using System.Management;
using DeviceId.Components;

namespace DeviceId
{
    public static class DeviceIdWmiExtensions
    {
        public static DeviceIdBuilder AddProcessorId(this DeviceIdBuilder builder)
            => builder.AddComponent("ProcessorId", new DeviceIdComponent(() => Query("SELECT ProcessorId FROM Win32_Processor", "ProcessorId")));

        public static DeviceIdBuilder AddMotherboardSerialNumber(this DeviceIdBuilder builder)
            => builder.AddComponent("MotherboardSerialNumber", new DeviceIdComponent(() => Query("SELECT SerialNumber FROM Win32_BaseBoard", "SerialNumber")));

        public static DeviceIdBuilder AddSystemDriveSerialNumber(this DeviceIdBuilder builder)
            => builder.AddComponent("SystemDriveSerialNumber", new DeviceIdComponent(GetSystemDriveSerialNumber));

        private static string GetSystemDriveSerialNumber()
        {
            // The system drive's letter leads from its logical disk through its partition to the physical disk.
            var drive = Environment.GetFolderPath(Environment.SpecialFolder.System).Substring(0, 2);
            foreach (var partition in Objects($"ASSOCIATORS OF {{Win32_LogicalDisk.DeviceID='{drive}'}} WHERE AssocClass = Win32_LogicalDiskToPartition"))
            {
                var disk = Query($"ASSOCIATORS OF {{Win32_DiskPartition.DeviceID='{partition["DeviceID"]}'}} WHERE AssocClass = Win32_DiskDriveToDiskPartition", "SerialNumber");
                if (disk.Length > 0)
                {
                    return disk;
                }
            }
            return "";
        }

        private static string Query(string query, string property)
            => string.Join(",", Objects(query).Select(item => item[property]?.ToString()?.Trim()).Where(value => !string.IsNullOrEmpty(value)));

        private static ManagementBaseObject[] Objects(string query)
        {
            using var searcher = new ManagementObjectSearcher(query);
            return searcher.Get().Cast<ManagementBaseObject>().ToArray();
        }
    }
}
