// Stand-in for WMI (System.Management), which only Windows has; Mono's own throws
// NotImplementedException. It serves the one class ChangeDNS uses, Win32_NetworkAdapterConfiguration,
// from this machine's adapters, and keeps each adapter's DNS search order where Windows keeps it: the
// registry value NameServer of the adapter's Tcpip interface key.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using Microsoft.Win32;

namespace System.Management
{
    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        public object this[string propertyName]
        {
            get { return properties.TryGetValue(propertyName, out object value) ? value : null; }
            set { properties[propertyName] = value; }
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            return new ManagementBaseObject();
        }

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            if (methodName != "SetDNSServerSearchOrder")
            {
                throw new NotImplementedException("WMI method " + methodName);
            }
            // A null search order clears the static servers, leaving DNS to DHCP.
            string[] order = (string[])inParameters["DNSServerSearchOrder"];
            var result = new ManagementBaseObject();
            // As WMI does, an entry that is not an IP address changes nothing and returns 70 (invalid IP address).
            if (order != null && !order.All(server => IPAddress.TryParse(server, out _)))
            {
                result["ReturnValue"] = 70u;
                return result;
            }
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\" + this["SettingID"],
                "NameServer", order == null ? "" : string.Join(",", order));
            result["ReturnValue"] = 0u;
            return result;
        }
    }

    public class ManagementClass
    {
        private readonly string path;

        public ManagementClass(string path)
        {
            this.path = path;
        }

        public ManagementObjectCollection GetInstances()
        {
            if (path != "Win32_NetworkAdapterConfiguration")
            {
                throw new NotImplementedException("WMI class " + path);
            }
            var instances = new List<ManagementObject>();
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                var instance = new ManagementObject();
                instance["Description"] = nic.Description;
                instance["IPEnabled"] = nic.GetIPProperties().UnicastAddresses.Any();
                instance["SettingID"] = nic.Id;
                instances.Add(instance);
            }
            return new ManagementObjectCollection(instances);
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return objects.GetEnumerator();
        }
    }

    public class InvokeMethodOptions
    {
    }
}
