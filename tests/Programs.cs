using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Tests
{
    /// <summary>
    /// Runs the built programs as child processes, the way a user starts them.
    /// </summary>
    static class Programs
    {
        /// <summary>
        /// The tests run from tests/bin/Configuration/net48; each program is built under its own
        /// folder with the same configuration.
        /// </summary>
        public static string Exe(string folder, string name)
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/'));
            string root = dir.Parent.Parent.Parent.Parent.FullName;
            return Path.Combine(root, folder, "bin", dir.Parent.Name, dir.Name, name + ".exe");
        }

        public static Process Start(string file, string arguments, IDictionary<string, string> environment = null)
        {
            var info = new ProcessStartInfo(file, arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            foreach (var variable in environment ?? new Dictionary<string, string>())
            {
                info.EnvironmentVariables[variable.Key] = variable.Value;
            }
            return Process.Start(info);
        }
    }
}
