using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace Tests
{
    public class CheckNetTests
    {
        const string Report = "{\"status\":\"1\",\"type\":\"Ethernet\"}";

        /// <summary>
        /// Starts CheckNet in its own mount and network namespaces, where the two ends of a veth
        /// pair are the only interfaces up besides loopback. With mapHost a private hosts file maps
        /// the code's host name to 127.0.0.1; without it the name does not resolve.
        /// </summary>
        static Process Start(bool mapHost)
        {
            string script = "mount -t sysfs sysfs /sys && ip link set lo up"
                + " && ip link add v0 type veth peer name v1 && ip link set v0 up && ip link set v1 up";
            if (mapHost)
            {
                string hosts = Path.GetTempFileName();
                File.WriteAllText(hosts, "127.0.0.1 www.baidu.com\n");
                script += " && mount --bind " + hosts + " /etc/hosts";
            }
            script += " && exec mono " + Programs.Exe("001_CheckNet", "CheckNet");
            return Programs.Start("unshare", "-mn sh -c '" + script + "'");
        }

        /// <summary>
        /// Reads the first line, adds an address to v0, then closes standard input so that
        /// CheckNet ends, and returns every line that it printed.
        /// </summary>
        static string[] LinesAroundAddressChange()
        {
            using (var checkNet = Start(true))
            {
                string first = checkNet.StandardOutput.ReadLine();
                using (var ip = Process.Start("nsenter", "-t " + checkNet.Id + " -n ip addr add 10.9.0.1/24 dev v0"))
                {
                    ip.WaitForExit();
                }
                Thread.Sleep(3000);
                checkNet.StandardInput.Close();
                string rest = checkNet.StandardOutput.ReadToEnd();
                return (first + "\n" + rest).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            }
        }

        [Fact]
        public void PrintsStatusAndTypesOfInterfacesUp()
        {
            foreach (var mapHost in new[] { true, false })
            {
                using (var checkNet = Start(mapHost))
                {
                    checkNet.StandardInput.Close();
                    Assert.Equal(mapHost ? Report : Report.Replace("\"1\"", "\"0\""), checkNet.StandardOutput.ReadToEnd().Trim());
                }
            }
        }

        [Fact]
        public void PrintsAgainOnAddressChangeOnlyWhileClientRuns()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            string client = Path.Combine(folder, "electron");
            File.Copy("/bin/sleep", client);
            using (var running = Process.Start(client, "60"))
            {
                try
                {
                    Assert.Equal(new[] { Report, Report }, LinesAroundAddressChange());
                }
                finally
                {
                    running.Kill();
                }
            }
            Assert.Equal(new[] { Report }, LinesAroundAddressChange());
        }
    }
}
