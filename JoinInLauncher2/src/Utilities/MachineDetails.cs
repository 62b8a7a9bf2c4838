/*
 * Supplies a machine identifier and the hardware product names, each computed lazily on first use.
 * On Arm64 the id comes from the browser executable printing it. Elsewhere it is built from
 * processor, motherboard and system-drive identifiers. Product names come from WMI, and only a
 * non-empty result is cached.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;

namespace JoinInLauncher2.Utilities
{
    [ExcludeFromCodeCoverage]
    public class MachineDetails : IMachineDetails
    {
        private string? id;
        private const string BrowserExe = "joininbrowser.exe";
        private const string PrintMachineIdFlag = "--print-machine-id";
        private readonly List<string> names = [];

        public string Id
        {
            get
            {
                // Computed once per instance and then cached, so later reads do no hardware or
                // process work.
                id ??= BuildId();
                return id;
            }
        }

        private static string BuildId()
        {
            if (RuntimeInformation.OSArchitecture == Architecture.Arm64)
            {
                return GetIdFromBrowser();
            }

            return new DeviceId.DeviceIdBuilder()
                    .AddProcessorId()
                    .AddMotherboardSerialNumber()
                    .AddSystemDriveSerialNumber()
                    .ToString();
        }

        private static string GetIdFromBrowser()
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = Path.Combine(AppContext.BaseDirectory, BrowserExe),
                Arguments = PrintMachineIdFlag,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };
            using var process = new Process { StartInfo = startInfo };
            process.Start();
            // Reading all output before WaitForExit avoids a stall if the child fills the
            // redirected output pipe.
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            // Trimming removes the trailing newline the child prints, leaving only the id text.
            return output.Trim();
        }

        public IEnumerable<string> Names
        {
            get
            {
                // An empty list triggers a query, so a machine that yields no names is queried
                // again on every read.
                if (names.Count == 0)
                {
                    var computerSystemProduct = new ManagementClass("Win32_ComputerSystemProduct");

                    // GetInstances is called again below, so WMI is queried twice when instances
                    // exist.
                    if (computerSystemProduct.GetInstances().Count == 0)
                    {
                        return names;
                    }

                    var products = computerSystemProduct.GetInstances().Cast<ManagementObject>();
                    foreach (var item in products)
                    {
                        var name = item["Name"]?.ToString();
                        // Products without a Name are skipped rather than added as empty entries.
                        if (name != null)
                        {
                            names.Add(name);
                        }
                    }
                }
                return names;
            }
        }
    }
}
