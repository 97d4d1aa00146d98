// Stand-in for WMI (System.Management), which only Windows has, with just the members that
// src/Arduino.cs calls. A query for Win32_PnPEntity devices is answered from a plain list of
// working devices: the file named by the environment variable PNP_ENTITIES, one device's Caption
// a line. With no variable or no file there are no devices.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        public ManagementObjectSearcher(string queryString)
        {
        }

        public ManagementObjectCollection Get()
        {
            var devices = new ManagementObjectCollection();
            string list = Environment.GetEnvironmentVariable("PNP_ENTITIES");
            if (File.Exists(list))
            {
                foreach (string line in File.ReadAllLines(list))
                {
                    string caption = line.Trim();
                    if (caption != "")
                    {
                        devices.Add(new ManagementObject(caption));
                    }
                }
            }
            return devices;
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        readonly List<ManagementObject> objects = new List<ManagementObject>();

        internal void Add(ManagementObject managementObject)
        {
            objects.Add(managementObject);
        }

        public IEnumerator GetEnumerator()
        {
            return objects.GetEnumerator();
        }
    }

    public class ManagementObject
    {
        readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        internal ManagementObject(string caption)
        {
            properties["Caption"] = caption;
        }

        public object this[string propertyName]
        {
            get { return properties[propertyName]; }
        }
    }
}
