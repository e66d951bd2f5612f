/*
 * Changes the DNS servers of one active Ethernet or Wi-Fi adapter through WMI's
 * Win32_NetworkAdapterConfiguration and reports the outcome through the process exit code. Main
 * chooses a mode from the arguments: query a host, return to automatic DNS, set one or two
 * servers, or set two servers, test them with a lookup and roll back on failure. SetDNS, UnsetDNS
 * and GetDnsAdresses each look up the adapter again, and the two WMI methods match instances to it
 * by Description. Rollback works only because GetDnsAdresses reads the old servers before SetDNS
 * changes them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Management;
using System.Net.Sockets;

namespace ChangeDNS
{
    class Program
    {
        /// <summary>
        /// Exit codes returned by Main; every failure path returns Error.
        /// </summary>
        private enum ExitCode : int
        {
            Success = 0,
            Error = 1
        }

        static int Main(string[] args)
        {
            try
            {
                // This branch prints a message but falls through to the final return, so the
                // process still exits with Success.
                if (args.Length == 0)
                {
                    Console.WriteLine("An IP address as argument is required");
                }
                else if (args[0].ToLower().Trim() == "query" && args.Length == 2)
                {
                    // The keyword is checked before the length branches, so "query example.org"
                    // only runs a lookup and never sets a server.
                    if (DNSQuery(args[1]))
                    {
                        Console.WriteLine("The DNS query to " + args[1] + " succeeded.");
                    }
                    else
                    {
                        Console.WriteLine("The DNS query to " + args[1] + " failed!");
                        return (int)ExitCode.Error;
                    }
                }
                else if (args[0].ToLower().Trim() == "auto")
                {
                    // "auto" is matched whatever the argument count.
                    UnsetDNS();
                }
                else if (args.Length == 1)
                {
                    SetDNS(new string[] { args[0] });
                }
                else if (args.Length == 2)
                {

                    SetDNS( new string[] { args[0], args[1] } );
                    
                }
                else if (args.Length == 3)
                {
                    // Here args[0] is the host to test and args[1] and args[2] are the new
                    // servers; the old IPv4 servers are captured first and come back null when DNS
                    // is dynamic or no adapter is found.
                    string[] originalDNS = GetDnsAdresses(true, false);
                    SetDNS(new string[] { args[1], args[2] });
                    if (DNSQuery(args[0]))
                    {
                        Console.WriteLine("The DNS query to " + args[0] + " succeeded.");
                    }
                    else
                    {
                        // A null or empty capture means there was no static list to restore, so
                        // the adapter goes back to automatic DNS instead.
                        if (originalDNS == null || originalDNS.Length == 0)
                        {
                            UnsetDNS();
                        }
                        else
                        {
                            SetDNS(originalDNS);
                        }
                        Console.WriteLine("The DNS query to " + args[0] + " failed!");
                        return (int)ExitCode.Error;
                    }

                }
                else
                {
                    // Reached only with four or more arguments.
                    Console.WriteLine("Unvalid arguments!");
                    return (int)ExitCode.Error;
                }

            }
            catch (Exception e)
            {
                // Exceptions thrown by SetDNS or UnsetDNS when WMI reports a failure are caught
                // here and turned into Error.
                Console.WriteLine("An exception has occured: " + e.Message);
                return (int)ExitCode.Error;
            }

            return (int)ExitCode.Success;
        }
        public static bool DNSQuery(string hostNameOrAddress)
        {
            try
            {
                IPAddress[] addresses = Dns.GetHostAddresses(hostNameOrAddress);
                // Success means at least one address came back; any exception counts as failure.
                return addresses.Length > 0;
            }
            catch
            {
                return false;
            }
        }

        public static NetworkInterface GetActiveEthernetOrWifiNetworkInterface() 
        {
            // Yields the first match in the order GetAllNetworkInterfaces returns, or null when no
            // adapter is up with an IPv4 gateway.
            return NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(a => a.OperationalStatus == OperationalStatus.Up && //To only get the active network interface card
            (a.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 || a.NetworkInterfaceType == NetworkInterfaceType.Ethernet) && //Usually wifi or Ethernet interface card
            a.GetIPProperties().GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork)); //Only return adapter with a valid gateway


        }
        public static void SetDNS(string[] dnsServers) 
        {

            NetworkInterface nic = GetActiveEthernetOrWifiNetworkInterface();
            if(nic == null)
            {
                // With no adapter nothing is changed and no error is raised, so Main still reports
                // success.
                return;
            }
            // wmi query
            var networkConfigMng = new ManagementClass("Win32_NetworkAdapterConfiguration");
            var networkConfigs = networkConfigMng.GetInstances();

            // Every IP-enabled WMI instance whose Description equals the adapter's receives the
            // new list.
            foreach (var managementObject in networkConfigs.Cast<ManagementObject>().Where(managementObject => (bool)managementObject["IPEnabled"] && managementObject["Description"].ToString().Equals(nic.Description)))
            {
                var newDNS = managementObject.GetMethodParameters("SetDNSServerSearchOrder");
                if (newDNS != null)
                {
                    // The array order becomes the resolver search order.
                    newDNS["DNSServerSearchOrder"] = dnsServers;
                    var result = managementObject.InvokeMethod("SetDNSServerSearchOrder", newDNS, null);
                    // 0 and 1 (reboot needed) mean success; any other return value means nothing was set.
                    if ((uint)result["ReturnValue"] > 1)
                    {
                        throw new Exception("SetDNSServerSearchOrder returned " + result["ReturnValue"]);
                    }
                }
            }

        }

        public static string[] GetDnsAdresses(bool ip4Wanted, bool ip6Wanted)
        {
            NetworkInterface nic = GetActiveEthernetOrWifiNetworkInterface();

            if (nic == null)
            {
                return null;
            }

            // A dynamic adapter yields null rather than its DHCP-supplied servers, which is what
            // tells Main to revert to automatic.
            if(DNSAutoOrStatic(nic.Id))
            {
                return null;
            }

            // The set drops duplicate addresses.
            var addresses = new HashSet<IPAddress>();

            if (nic.OperationalStatus == OperationalStatus.Up)
            {
                foreach (var addressInfo in nic.GetIPProperties().DnsAddresses)
                    if ((ip4Wanted && addressInfo.AddressFamily == AddressFamily.InterNetwork) || (ip6Wanted && addressInfo.AddressFamily == AddressFamily.InterNetworkV6))
                        addresses.Add(addressInfo);
            }
          
            return addresses.Select(ip => ip.ToString()).ToArray();
        }

        private static bool DNSAutoOrStatic(string NetworkAdapterGUID)
        {

            // The adapter's Tcpip interface key keeps statically set servers in NameServer;
            // GetValue returns null when the key or value is absent.
            string staticDNSserver = (string)Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\"
                + NetworkAdapterGUID, "NameServer", null);


            // True means dynamic; the mode is also printed as a side effect.
            if (string.IsNullOrEmpty(staticDNSserver))
            {
                Console.WriteLine("Dynamic DNS");
                return true;
            }
            else
            {
                Console.WriteLine("Static DNS: " + staticDNSserver);
                return false;
            }
        }

        public static void UnsetDNS()
        {
            NetworkInterface nic = GetActiveEthernetOrWifiNetworkInterface();

            if (nic == null)
            {
                return;
            }


            var networkConfigMng = new ManagementClass("Win32_NetworkAdapterConfiguration");
            var networkConfigs = networkConfigMng.GetInstances();

            foreach (var managementObject in networkConfigs.Cast<ManagementObject>().Where(managementObject => (bool)managementObject["IPEnabled"] && managementObject["Description"].ToString().Equals(nic.Description)))
            {
                var newDNS = managementObject.GetMethodParameters("SetDNSServerSearchOrder");
                if (newDNS != null)
                {
                    // A null search order removes the static list, which is how automatic DNS is
                    // restored.
                    newDNS["DNSServerSearchOrder"] = null;
                    var result = managementObject.InvokeMethod("SetDNSServerSearchOrder", newDNS, null);
                    // Uses the same success threshold as SetDNS, where 0 and 1 count as success.
                    if ((uint)result["ReturnValue"] > 1)
                    {
                        throw new Exception("SetDNSServerSearchOrder returned " + result["ReturnValue"]);
                    }
                }
            }

        }
    }
}
