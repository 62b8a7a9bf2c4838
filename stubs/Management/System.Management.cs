// Stand-in for WMI through System.Management (Mono's throws NotImplementedException and WMI is the OS's):
// the members RegisterMgr uses, compiled in place of the framework's assembly in non-Windows builds.
// Win32_ComputerSystemProduct is read from the firmware's DMI table in /sys/class/dmi/id.
using System;
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
    public class ManagementClass
    {
        private const string DmiFolder = "/sys/class/dmi/id";

        // Property of Win32_ComputerSystemProduct, DMI file it is read from.
        private static readonly string[,] ComputerSystemProduct =
        {
            { "Vendor", "sys_vendor" },
            { "UUID", "product_uuid" },
            { "Name", "product_name" },
            { "IdentifyingNumber", "product_serial" },
        };

        private readonly string path;

        public ManagementClass(string path)
        {
            this.path = path;
        }

        /// <summary>One instance of Win32_ComputerSystemProduct when every DMI file it needs can be read, else none.</summary>
        public ManagementObjectCollection GetInstances()
        {
            var instances = new List<ManagementObject>();
            if (path == "Win32_ComputerSystemProduct")
            {
                var properties = new Dictionary<string, object>();
                try
                {
                    for (int i = 0; i < ComputerSystemProduct.GetLength(0); i++)
                        properties[ComputerSystemProduct[i, 0]] = File.ReadAllText(Path.Combine(DmiFolder, ComputerSystemProduct[i, 1])).Trim();
                    instances.Add(new ManagementObject(properties));
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                }
            }
            return new ManagementObjectCollection(instances);
        }
    }

    public class ManagementObject
    {
        private readonly Dictionary<string, object> properties;

        internal ManagementObject(Dictionary<string, object> properties)
        {
            this.properties = properties;
        }

        public object this[string propertyName] => properties[propertyName];
    }

    public class ManagementObjectCollection
    {
        private readonly List<ManagementObject> instances;

        internal ManagementObjectCollection(List<ManagementObject> instances)
        {
            this.instances = instances;
        }

        public int Count => instances.Count;

        public ManagementObjectEnumerator GetEnumerator() => new ManagementObjectEnumerator(instances.GetEnumerator());
    }

    public class ManagementObjectEnumerator : IDisposable
    {
        private List<ManagementObject>.Enumerator enumerator;

        internal ManagementObjectEnumerator(List<ManagementObject>.Enumerator enumerator)
        {
            this.enumerator = enumerator;
        }

        public ManagementObject Current => enumerator.Current;

        public bool MoveNext() => enumerator.MoveNext();

        public void Dispose() => enumerator.Dispose();
    }
}
