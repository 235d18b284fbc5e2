// A stand-in for the framework's System.Management, whose Mono build throws
// NotImplementedException. It holds only what FindReg calls and answers only the firmware query
// "SELECT * FROM Win32_BIOS", from the firmware table as Linux shows it: /sys/class/dmi/id, or the
// folder that the environment variable DMI_ID_PATH names.
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
    public class ManagementObjectSearcher
    {
        private readonly string queryString;

        public ManagementObjectSearcher(string queryString)
        {
            this.queryString = queryString;
        }

        /// <summary>
        /// One object whose SerialNumber is the trimmed text of product_serial, or none when that
        /// file is absent.
        /// </summary>
        public ManagementObjectCollection Get()
        {
            if (queryString != "SELECT * FROM Win32_BIOS")
            {
                throw new NotSupportedException("Only the firmware query is answered: " + queryString);
            }
            string folder = Environment.GetEnvironmentVariable("DMI_ID_PATH") ?? "/sys/class/dmi/id";
            string serialFile = Path.Combine(folder, "product_serial");
            var objects = new List<ManagementBaseObject>();
            if (File.Exists(serialFile))
            {
                var properties = new Dictionary<string, object> { { "SerialNumber", File.ReadAllText(serialFile).Trim() } };
                objects.Add(new ManagementBaseObject(properties));
            }
            return new ManagementObjectCollection(objects);
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementBaseObject> objects;

        internal ManagementObjectCollection(List<ManagementBaseObject> objects)
        {
            this.objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return objects.GetEnumerator();
        }
    }

    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> properties;

        internal ManagementBaseObject(Dictionary<string, object> properties)
        {
            this.properties = properties;
        }

        public object this[string propertyName]
        {
            get { return properties[propertyName]; }
        }
    }
}
