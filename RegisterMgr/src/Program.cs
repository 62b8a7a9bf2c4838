using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Text;
using System.Management;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Timers;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace RegisterMgr
{
    public static class Writer
    {
        public static bool Active { get; set; } = true;

        public static void WriteLine(string text)
        {
            if (Active)
            {
                Console.WriteLine(text);
            }
        }
    }

    class Program
    {
        const string ADDRESS = "https://license.example/api/v1/license_manager/associate_company/register_machine";
        static bool silent;
        const uint WM_CLOSE = 0x0010;

        [DllImport("user32.dll", EntryPoint = "FindWindow", SetLastError = true)]
        private static extern IntPtr FindWindowByCaption(IntPtr ZeroOnly, string lpWindowName);

        [DllImport("user32.Dll")]
        private static extern int PostMessage(IntPtr hWnd, UInt32 msg, int wParam, int lParam);

        static void Main(string[] args)
        {
            CheckForSilence(args);

            JObject machineDetails = GetMachineDetails();
            machineDetails["machine_id"] = GetMachineId();
            JObject payload = new JObject()
            {
                { "associate_company_identifier", "YOUR_ASSOCIATE_COMPANY_IDENTIFIER" },
                { "machine_model", machineDetails }
            };
            if (SendPayload(payload) == true)
            {
                ResetAppConfigToken();
                ShowAutoClosingMessageBox("Registration Successful\n\nThis message will close in 5 seconds", "RegisterMGR", 5000);
                return;
            }
            ShowAutoClosingMessageBox("Registration Failed\n\nThis message will close in 5 seconds", "RegisterMGR", 5000);
        }

        private static void CheckForSilence(string[] args)
        {
            foreach (string arg in args)
            {
                if (arg == "--silent")
                {
                    silent = true;
                    Writer.Active = false;
                    break;
                }
            }
        }

        private static JObject GetMachineDetails()
        {
            var searcher = new ManagementClass("Win32_ComputerSystemProduct");

            string vendor = "";
            string uuid = "";
            string name = "";
            string identifyingNumber = "";
            if (searcher.GetInstances().Count > 0)
            {
                using (var objects = searcher.GetInstances().GetEnumerator())
                    while (objects.MoveNext())
                    {
                        //declaring manageable object.
                        var manageble = (ManagementObject)objects.Current;

                        vendor = manageble["Vendor"].ToString();
                        uuid = manageble["UUID"].ToString();
                        name = manageble["Name"].ToString();
                        identifyingNumber = manageble["IdentifyingNumber"].ToString();
                        break;
                    }
            }
            JObject payload = new JObject()
            {
                { "identifying_number", identifyingNumber },
                { "machine_uuid", uuid },
                { "name", name },
                { "vendor_id", vendor },

            };

            return payload;
        }

        private static string GetMachineId()
        {
            ProcessStartInfo startInfo = new ProcessStartInfo()
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                Arguments = "--print-machine-id",
                FileName = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    "Join-In",
                    "Application",
                    "joininbrowser.exe"
                )
            };

            Process process = new Process() { StartInfo = startInfo };
            process.Start();
            string machine_id = process.StandardOutput.ReadToEnd();
            process.WaitForExit();

            return machine_id;
        }

        private static bool SendPayload(JObject payload)
        {
            try
            {
                HttpClient client = new HttpClient();

                HttpContent content;
                content = new StringContent(payload.ToString(), Encoding.UTF8, "application/json");

                var response_task = client.PostAsync(ADDRESS, content);
                if (response_task.Wait(new TimeSpan(0, 0, 15)) == false)
                {
                    Writer.WriteLine($"Timed out while trying to connect to server.");
                    return false;
                }
                JObject response = JObject.Parse(response_task.Result.Content.ReadAsStringAsync().Result);
                if (response["success"] is null || response["success"].ToString().ToLower() == "false")
                {
                    Writer.WriteLine($"Registration unsuccessful");
                    return false;
                }
                Writer.WriteLine($"Registration successful");
                return true;
            }
            catch (Exception)
            {
                Writer.WriteLine($"Registration unsuccessful");
                return false;
            }
        }

        public static void ShowAutoClosingMessageBox(string message, string caption, int time)
        {
            if (silent)
            {
                return;
            }
            System.Timers.Timer closeTimer = new System.Timers.Timer(time) { AutoReset = false };
            closeTimer.Elapsed += (sender, e) =>
            {
                IntPtr hWnd = FindWindowByCaption(IntPtr.Zero, caption);
                if (hWnd.ToInt32() != 0)
                {
                    PostMessage(hWnd, WM_CLOSE, 0, 0);
                }
            };
            closeTimer.Enabled = true;
            MessageBox.Show(message, caption);
        }

        private static void ResetAppConfigToken()
        {
            string appConfigPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "renrenia",
                "app_config.json"
                );

            string configContents = File.ReadAllText(appConfigPath);
            JObject config = JObject.Parse(configContents);
            config["token"] = "null";
            configContents = config.ToString();
            File.WriteAllText(appConfigPath, configContents);
        }
    }
}
