/*
 * Gathers machine details: a hashed fingerprint based on the Windows machine GUID, the computer
 * name, and readable OS, GPU and memory descriptions for reports. Each reader falls back to a
 * neutral value instead of throwing.
 */
using System;
using System.Linq;
using System.Management;
using Microsoft.Win32;

namespace ObtaFen
{
    static class Machine
    {
        public static string Id()
        {
            string mg = null;
            try
            {
                // Читаем 64-битное представление реестра явно, независимо от
                // разрядности процесса.
                using (var b = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var k = b.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    mg = k?.GetValue("MachineGuid") as string;
            }
            catch { }
            // Without a readable GUID a random one is used, so the result then differs on every
            // call; Settings stores it, which keeps it stable for that install.
            if (string.IsNullOrEmpty(mg)) mg = Guid.NewGuid().ToString();
            // The raw GUID is not returned; only the output of Hash.Sha256Hex over the prefixed
            // string leaves this method.
            return Hash.Sha256Hex(System.Text.Encoding.UTF8.GetBytes("teldalio|" + mg));
        }

        public static string Name { get { return Environment.MachineName; } }

        public static string OsName()
        {
            try
            {
                // Unlike Id, this opens the registry view that matches the process bitness.
                using (var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    string name = k?.GetValue("ProductName") as string ?? "Windows";
                    // A missing build number reads as 0; a non-numeric one throws and falls to the
                    // catch.
                    int build = Convert.ToInt32(k?.GetValue("CurrentBuildNumber") ?? "0");
                    if (build >= 22000) name = name.Replace("Windows 10", "Windows 11"); // ProductName врёт
                    // Example: with a build of 22000 or above and a ProductName of Windows 10 Pro,
                    // the result starts with Windows 11 Pro, followed by DisplayVersion and the
                    // build in parentheses.
                    return (name + " " + (k?.GetValue("DisplayVersion") ?? "") + " (" + build + ")").Trim();
                }
            }
            catch { return Environment.OSVersion.ToString(); }
        }

        public static string Gpu()
        {
            try
            {
                using (var s = new ManagementObjectSearcher("SELECT Name FROM Win32_VideoController"))
                    return string.Join(", ", s.Get().Cast<ManagementObject>().Select(o => Convert.ToString(o["Name"])));
            }
            catch { return ""; }
        }

        public static string Ram()
        {
            try
            {
                using (var s = new ManagementObjectSearcher("SELECT TotalPhysicalMemory FROM Win32_ComputerSystem"))
                    foreach (ManagementObject o in s.Get())
                    {
                        // Converts bytes to gibibytes, rounds to a whole number and uses only the
                        // first result row. Example: 17045651456 bytes gives 16.
                        double gb = Math.Round(Convert.ToDouble(o["TotalPhysicalMemory"]) / (1024.0 * 1024 * 1024));
                        return gb + " ГБ";
                    }
            }
            catch { }
            return "";
        }
    }
}
