/*
 * Checks internet reachability by pinging a fixed host and prints a one-line JSON object holding a
 * "0"/"1" status and the comma-separated types of active non-loopback interfaces. Main runs one
 * check, then blocks on ReadLine so address-change events can trigger more checks.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;

namespace CheckNet
{
	public class NetworkingExample
	{
		static bool IsNetWorkAvailability = false;
		public static void Main()
		{
			NetworkChange.NetworkAddressChanged += new NetworkAddressChangedEventHandler(AddressChangedCallback);
			CheckNetwork();
			Console.ReadLine();
		}

		static string NetworkInterfaceType()
		{
			System.Collections.Generic.List<string> arrTypes = new System.Collections.Generic.List<string>();
			foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces().Where(x => x.OperationalStatus == OperationalStatus.Up && x.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback))
			{
				// Keeps each type name once, so two Ethernet adapters give "Ethernet" a single
				// time; if no interface qualifies, the result is an empty string.
				if (arrTypes.FindIndex(x => x == networkInterface.NetworkInterfaceType.ToString()) == -1)
				{
					arrTypes.Add(networkInterface.NetworkInterfaceType.ToString());
				}
			}
			return string.Join(",", arrTypes);
		}

		private static void AddressChangedCallback(object sender, EventArgs e)
		{
			// A rechecking runs only while a process with one of these two names exists; otherwise
			// the address change is ignored.
			if (System.Diagnostics.Process.GetProcessesByName("EvritraBaiying").Length > 0 || System.Diagnostics.Process.GetProcessesByName("electron").Length > 0)
			{
				CheckNetwork();
			}
		}

		private static void CheckNetwork()
		{
			string test_url = "www.baidu.com";
			using (System.Net.NetworkInformation.Ping ping = new System.Net.NetworkInformation.Ping())
			{
				string check = "0";
				try
				{
					var pingrst = ping.Send(test_url, 1000);
					if (pingrst.Status == IPStatus.Success)
					{
						check = "1";
					}
					else
					{
						// After a failed reply, waits, then retries up to three times a second
						// apart, stopping at the first success.
						System.Threading.Thread.Sleep(1000);
						for (int runtime = 0; check == "0" && runtime < 3; runtime++)
						{
							System.Threading.Thread.Sleep(1000);
							pingrst = ping.Send(test_url, 1000);
							if (pingrst.Status == IPStatus.Success) { check = "1"; }

						}
					}
				}
				catch (Exception)
				{
					System.Threading.Thread.Sleep(1000);
					// When Send throws, RePing runs in the increment clause after each one-second
					// sleep, so at most three retries happen.
					for (int runtime = 0; check == "0" && runtime < 3; check = RePing(), runtime++)
					{
						System.Threading.Thread.Sleep(1000);
					}
				}
				string type = NetworkInterfaceType();

				try
				{ 
					// Clear throws when output has no console, so that failure is ignored and the
					// JSON is still printed.
					System.Console.Clear();
					System.Threading.Thread.Sleep(100);
				}
				catch { }
				IsNetWorkAvailability = check == "1";
				System.Console.WriteLine(string.Format("{{\"status\":\"{0}\",\"type\":\"{1}\"}}", check, type));
			}
		}

		/// <summary>
		/// Makes one attempt with a new Ping; any exception counts as failure and yields "0".
		/// </summary>
		private static string RePing()
		{
			string test_url = "www.baidu.com";
			string check = "0";
			using (System.Net.NetworkInformation.Ping ping = new System.Net.NetworkInformation.Ping())
			{
				try
				{
					var pingrst = ping.Send(test_url, 1000);
					if (pingrst.Status == IPStatus.Success) { check = "1"; }
				}
				catch (Exception)
				{ }
			}
			return check;
		}
	}
}
