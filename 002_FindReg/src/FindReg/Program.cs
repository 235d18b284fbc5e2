/*
 * Gathers manufacturer, model, product name, machine name, the current date and a serial number
 * into a Config. It writes that Config as JSON to computerconf.json under the roaming
 * application-data folder and prints it to the console. The serial comes from the WMI BIOS query
 * first, then from a fixed sequence of registry locations. The first non-empty value wins and its
 * position is stored in c; if none is found, "unknow" is stored.
 */
using System;
using System.IO;
using System.Text;
using System.Management;
using Microsoft.Win32;

namespace FindReg
{
    class Program
    {
        static void Main(string[] args)
        {
            // Must run before Config.ToString first touches Newtonsoft.Json, so an embedded copy
            // can be resolved.
            Costura.AssemblyLoader.Attach();
            string pcName = System.Environment.MachineName;
            string strAppDataPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            string strEvritraPath = strAppDataPath + @"\lenovo\baiying";
            // CreateDirectory also creates missing parent folders and does nothing if the folder
            // already exists.
            Directory.CreateDirectory(strEvritraPath);

            RegistryKey myLocalMachine = Registry.LocalMachine;

            Config config = new Config();

            RegistryKey subkey = myLocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");
            config.manufacturer = subkey.GetValue("SystemManufacturer").ToString();
            // For the matching manufacturer the model comes from SystemFamily; for any other it
            // comes from SystemProductName, so model and mtm then hold the same value.
            if (config.manufacturer.ToLower() == "evritra")
            {
                config.model = subkey.GetValue("SystemFamily").ToString();
            }
            else
            {
                config.model = subkey.GetValue("SystemProductName").ToString();
            }
            config.mtm = subkey.GetValue("SystemProductName").ToString();
            config.pcName = pcName;
            // Today's local date as eight digits in year, month, day order.
            config.expire = DateTime.Now.ToString("yyyyMMdd");

            RegistryKey softSubkey = myLocalMachine.OpenSubKey("SOFTWARE");
            // This may be null when the vendor key is absent; the ?. calls below handle that.
            RegistryKey evritraSubkey = softSubkey.OpenSubKey(@"Evritra");

            config.sn = GetPcsnString();
            // The value 0 also remains when every source fails and sn becomes "unknow".
            config.c = 0;

            if (string.IsNullOrEmpty(config.sn))
            {
                // ?. covers a missing vendor key; a present key without the value is skipped too.
                RegistryKey emSubkey = evritraSubkey?.OpenSubKey(@"EMDriverExtension\Hardware");
                if (emSubkey != null && emSubkey.GetValue("SN") != null)
                {
                    config.sn = emSubkey.GetValue("SN").ToString();
                    config.c = 1;
                }
            }
            // Each fallback runs only while sn is still null or empty. The first hit sets c to its
            // place in the order; for example, a serial found only under WOW6432Node MachineInfo
            // gives c = 3.
            if (string.IsNullOrEmpty(config.sn))
            {
                RegistryKey iMSubkey = evritraSubkey?.OpenSubKey(@"ImController\PluginData\EvritraAuthenticationPlugin\SysInfo");
                if (iMSubkey != null && iMSubkey.GetValue("Serial") != null)
                {
                    config.sn = iMSubkey.GetValue("Serial").ToString();
                    config.c = 2;
                }
            }
            if (string.IsNullOrEmpty(config.sn))
            {
                RegistryKey macSubkey = softSubkey.OpenSubKey(@"WOW6432Node\Evritra\MachineInfo");
                if (macSubkey != null && macSubkey.GetValue("SerialNumber") != null)
                {
                    config.sn = macSubkey.GetValue("SerialNumber").ToString();
                    config.c = 3;
                }
            }
            if (string.IsNullOrEmpty(config.sn))
            {
                // Reads the default user profile under HKEY_USERS instead of LocalMachine.
                RegistryKey defaultSubkey = Registry.Users.OpenSubKey(@".DEFAULT\Software\SetID");
                if (defaultSubkey != null && defaultSubkey.GetValue("xxwsid_sn") != null)
                {
                    config.sn = defaultSubkey.GetValue("xxwsid_sn").ToString();
                    config.c = 4;
                }
            }
            if (string.IsNullOrEmpty(config.sn))
            {
                RegistryKey intelSubkey = myLocalMachine.OpenSubKey(@"SOFTWARE\Intel\Setup and Configuration Software\SystemDiscovery\GeneralInfo");
                if (intelSubkey != null && intelSubkey.GetValue("MachineSerialNumber") != null)
                {
                    config.sn = intelSubkey.GetValue("MachineSerialNumber").ToString();
                    config.c = 5;
                }
            }
            if (string.IsNullOrEmpty(config.sn))
            {
                // Same key and value as the previous step, reached through the WOW6432Node path.
                RegistryKey intel2Subkey = myLocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Intel\Setup and Configuration Software\SystemDiscovery\GeneralInfo");
                if (intel2Subkey != null && intel2Subkey.GetValue("MachineSerialNumber") != null)
                {
                    config.sn = intel2Subkey.GetValue("MachineSerialNumber").ToString();
                    config.c = 6;
                }
            }

            if (string.IsNullOrEmpty(config.sn))
            {
                config.sn = "unknow";
            }

            string strConf = config.ToString();
            try
            {
                // File.Delete does not throw for a missing file. Any other failure is ignored, and
                // WriteAllText overwrites an existing file in any case.
                File.Delete(strEvritraPath + @"\computerconf.json");
            }
            catch { }
            // Encoding.UTF8 writes a byte order mark ahead of the JSON.
            File.WriteAllText(strEvritraPath + @"\computerconf.json", strConf, Encoding.UTF8);

            Console.WriteLine(config.ToString());
        }


        /// <summary>
        /// Returns the first serial without a placeholder marker, or "" if there is none. A query
        /// failure or a null SerialNumber ends the search.
        /// </summary>
        public static string GetPcsnString()
        {
            string strSerialNumber = "";
            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_BIOS");
                ManagementObjectCollection cols = searcher.Get();
                foreach (ManagementBaseObject mo in cols)
                {
                    // A null SerialNumber throws here, and the catch below returns "" because
                    // every rejected candidate is cleared before the next read.
                    strSerialNumber = mo["SerialNumber"].ToString();
                    // Contains("O.E.M") also covers the exact "To be filled by O.E.M" text, so
                    // serials such as "To be filled by O.E.M." are rejected too.
                    if (!string.IsNullOrEmpty(strSerialNumber)
                        && strSerialNumber != "To be filled by O.E.M"
                        && !strSerialNumber.Contains("O.E.M")
                        && !strSerialNumber.Contains("OEM")
                        && !strSerialNumber.Contains("Default"))
                    {
                        break;
                    }
                    // Clearing a rejected value keeps the last BIOS entry's placeholder from being
                    // returned.
                    strSerialNumber = "";
                }
            }
            catch (Exception)
            {

            }
            return strSerialNumber;
        }
    }
}
