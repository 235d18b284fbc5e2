/*
 * Runs the FindReg program under Mono against a throwaway folder that holds a registry in Mono's
 * file layout, a home directory and a firmware folder, then checks what it prints, its exit code
 * and the file it writes. Each test fills registry keys with SetKey, then calls RunFindReg, which
 * points the program at these folders through environment variables. Json builds the expected
 * output from the test's values plus the machine name and today's date.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Tests
{
    public class FindRegTests : IDisposable
    {
        const string Bios = @"LocalMachine\HARDWARE\DESCRIPTION\System\BIOS";

        // The serial's sources in the code's order after the firmware: registry key and value name.
        static readonly string[][] Fallbacks =
        {
            new[] { @"LocalMachine\SOFTWARE\Evritra\EMDriverExtension\Hardware", "SN" },
            new[] { @"LocalMachine\SOFTWARE\Evritra\ImController\PluginData\EvritraAuthenticationPlugin\SysInfo", "Serial" },
            new[] { @"LocalMachine\SOFTWARE\WOW6432Node\Evritra\MachineInfo", "SerialNumber" },
            new[] { @"Users\.DEFAULT\Software\SetID", "xxwsid_sn" },
            new[] { @"LocalMachine\SOFTWARE\Intel\Setup and Configuration Software\SystemDiscovery\GeneralInfo", "MachineSerialNumber" },
            new[] { @"LocalMachine\SOFTWARE\WOW6432Node\Intel\Setup and Configuration Software\SystemDiscovery\GeneralInfo", "MachineSerialNumber" },
        };

        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own folder, which
        /// Dispose deletes.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        string Registry => Path.Combine(folder, "registry");
        string Home => Path.Combine(folder, "home");
        string Dmi => Path.Combine(folder, "dmi");
        string ConfFile => Path.Combine(Home, ".config/lenovo/baiying/computerconf.json");

        public FindRegTests()
        {
            Directory.CreateDirectory(Home);
            // The Registry folder is left to SetKey; Dmi must exist because DMI_ID_PATH names it
            // even when no product_serial is written, and then the firmware query returns no
            // objects.
            Directory.CreateDirectory(Dmi);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// A key's folder in Mono's registry format, where the folders of subkeys are lowercase.
        /// </summary>
        string KeyFolder(string key)
        {
            // For Bios this gives Registry/LocalMachine/hardware/description/system/bios: the hive
            // keeps its case, and only the subkey path is lowercased.
            var parts = key.Split('\\');
            return Path.Combine(Registry, parts[0], string.Join("/", parts.Skip(1)).ToLowerInvariant());
        }

        void SetKey(string key, params string[] namesAndValues)
        {
            string dir = KeyFolder(key);
            Directory.CreateDirectory(dir);
            var xml = new StringBuilder("<values>\n");
            // Names and values alternate; with no pairs the file holds an empty values element,
            // which is how the serial test clears the first fallback key's value.
            for (int i = 0; i < namesAndValues.Length; i += 2)
            {
                xml.AppendFormat("<value name=\"{0}\" type=\"string\">{1}</value>\n", namesAndValues[i], namesAndValues[i + 1]);
            }
            File.WriteAllText(Path.Combine(dir, "values.xml"), xml.Append("</values>\n").ToString());
        }

        string RunFindReg(out int exitCode)
        {
            // MONO_REGISTRY_PATH points Mono's registry at the test folder, HOME moves the output
            // file, and DMI_ID_PATH is read by ManagementObjectSearcher.Get.
            var environment = new Dictionary<string, string>
            {
                { "MONO_IOMAP", "all" },
                { "MONO_REGISTRY_PATH", Registry },
                { "HOME", Home },
                { "DMI_ID_PATH", Dmi },
            };
            using (var findReg = Programs.Start("mono", Programs.Exe("002_FindReg", "FindReg"), environment))
            {
                // Output is read to the end before WaitForExit, so the child can't block on a full
                // pipe.
                string output = findReg.StandardOutput.ReadToEnd();
                findReg.WaitForExit();
                exitCode = findReg.ExitCode;
                return output.Trim();
            }
        }

        static string Json(string model, string mtm, string sn, string manufacturer, int c)
        {
            // Doubled braces are literal braces, and c is written unquoted as a number.
            return string.Format("{{\"model\":\"{0}\",\"mtm\":\"{1}\",\"sn\":\"{2}\",\"manufacturer\":\"{3}\",\"pcName\":\"{4}\",\"c\":{5},\"expire\":\"{6}\"}}",
                model, mtm, sn, manufacturer, Environment.MachineName, c, DateTime.Now.ToString("yyyyMMdd"));
        }

        [Fact]
        public void WritesAndPrintsMachineJson()
        {
            foreach (var maker in new[] { "EVRITRA", "Other Maker" })
            {
                SetKey(Bios, "SystemManufacturer", maker, "SystemFamily", "Family 5", "SystemProductName", "P-20");
                string printed = RunFindReg(out int exitCode);

                Assert.Equal(0, exitCode);
                // EVRITRA takes its model from SystemFamily and other makers from
                // SystemProductName; with no serial source sn is "unknow" and c is 0.
                Assert.Equal(Json(maker == "EVRITRA" ? "Family 5" : "P-20", "P-20", "unknow", maker, 0), printed);
                byte[] written = File.ReadAllBytes(ConfFile);
                // The file starts with a UTF-8 byte order mark, and the bytes after it match the
                // printed text.
                Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, written.Take(3));
                Assert.Equal(printed, Encoding.UTF8.GetString(written, 3, written.Length - 3));
            }
            // The JSON library came from the resource embedded in the exe.
            Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(Programs.Exe("002_FindReg", "FindReg")), "Newtonsoft.Json.dll")));
        }

        [Fact]
        public void TakesSerialFromFirstSourceThatGivesOne()
        {
            SetKey(Bios, "SystemManufacturer", "Other Maker", "SystemFamily", "Family 5", "SystemProductName", "P-20");
            File.WriteAllText(Path.Combine(Dmi, "product_serial"), " FW-0\n");
            for (int i = 0; i < Fallbacks.Length; i++)
            {
                // Key i holds "REG-(i+1)", so the key that wins pass n gives REG-n.
                SetKey(Fallbacks[i][0], Fallbacks[i][1], "REG-" + (i + 1));
            }

            // Each pass takes away the source that won the pass before: the firmware serial becomes a
            // placeholder, the first key loses its value, and the other keys go.
            for (int source = 0; source <= Fallbacks.Length + 1; source++)
            {
                if (source == 1)
                {
                    File.WriteAllText(Path.Combine(Dmi, "product_serial"), "To be filled by O.E.M.\n");
                }
                else if (source == 2)
                {
                    SetKey(Fallbacks[0][0]);
                }
                else if (source > 2)
                {
                    // For example, pass 3 deletes Fallbacks[1], whose REG-2 won pass 2.
                    Directory.Delete(KeyFolder(Fallbacks[source - 2][0]), true);
                }
                // Pass 0 expects the trimmed "FW-0" with c 0, pass 1 REG-1 with c 1, and the last
                // pass, with every source gone, "unknow" with c 0.
                string sn = source == 0 ? "FW-0" : source <= Fallbacks.Length ? "REG-" + source : "unknow";
                int c = source <= Fallbacks.Length ? source : 0;
                Assert.Equal(Json("P-20", "P-20", sn, "Other Maker", c), RunFindReg(out _));
            }
        }

        [Fact]
        public void MissingBiosValueEndsWithoutFile()
        {
            SetKey(Bios, "SystemManufacturer", "Other Maker", "SystemFamily", "Family 5");

            string printed = RunFindReg(out int exitCode);

            // Without SystemProductName the program fails before printing anything or writing the
            // file.
            Assert.NotEqual(0, exitCode);
            Assert.Equal("", printed);
            Assert.False(File.Exists(ConfFile));
        }
    }
}
