/*
 * Decides whether any usable network adapter is up, and which kinds are in use: wired or other,
 * wireless, or a mobile broadband modem. CheckAdapterStatus first collects every interface that is
 * up and is neither loopback nor tunnel. It then drops those that a WMI adapter query does not
 * return, and sets the three Using flags from the interfaces that remain. The Windows major
 * version read in the constructor decides how interfaces are keyed and matched: by Id on version 6
 * and above, by Name below it. The collecting and filtering steps must use the same key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Net.NetworkInformation;
using System.Management;
using System.Runtime.InteropServices;
using JalvaRia.Common;

namespace JalvaRia.SyncDrive.Domain.DomainModel
{
    /// <summary>
    /// checks if network connection is available
    /// </summary>
    internal class NetworkHardwareCheck
    {
        /// <summary>
        /// Interface type value treated as a mobile broadband modem; it is compared as an integer
        /// because it has no named NetworkInterfaceType member.
        /// </summary>
        private const int USBMODEM_ADAPTER = 243;
        /// <summary>
        /// Filled once in the constructor; only dwMajorVersion is read afterwards.
        /// </summary>
        private Imports.OSVERSIONINFOEX _osInfoEx;

        public bool UsingWireless { get; private set; }
        public bool UsingEthernet { get; private set; }
        public bool UsingUSBModem { get; private set; }

        public NetworkHardwareCheck()
        {
            _osInfoEx = new Imports.OSVERSIONINFOEX();
            // GetVersionEx requires the structure size to be set before the call.
            _osInfoEx.dwOSVersionInfoSize = Marshal.SizeOf(typeof(Imports.OSVERSIONINFOEX));

            if (!Imports.GetVersionEx(ref _osInfoEx))
            {
                _osInfoEx.dwMajorVersion = 6; // off Windows: as on Vista and later, not the XP modem rule
            }
        }

        /// <summary>
        /// Returns true when any adapter kind remains after filtering; below major version 6 it
        /// always returns true because the modem flag is forced on.
        /// </summary>
        public bool CheckAdapterStatus()
        {
            Log.LogInformation(" ");

            // Quick way to test if a network adapter is available on the system.
            bool isNetworkAvailable = NetworkInterface.GetIsNetworkAvailable();
            string msg = string.Format("Network info: Is Network available: {0}", isNetworkAvailable.ToString());
            Log.LogInformation(msg);

            // Testing code used to examine hardware in more depth.
            Dictionary<string, NetworkInterface> ActiveInterfaces = new Dictionary<string, NetworkInterface>();
            // The order matters, because the filter removes entries from the dictionary built by
            // the first call and relies on the same keys.
            GetActiveNetworkInterfaces(ref ActiveInterfaces);
            FilterVirtualEthernetInterfaces(ref ActiveInterfaces);

            bool lanPppoeVpn = false;
            bool wireless = false;
            bool modemBroadband = false;

            foreach (KeyValuePair<string, NetworkInterface> kv in ActiveInterfaces)
            {
                // Mono has no mobile-broadband type: off Windows a modem is known by its kernel name (wwan0, ...)
                NetworkInterfaceType type = !OSDetails.IsWindows && kv.Value.Name.StartsWith("wwan") ? (NetworkInterfaceType)USBMODEM_ADAPTER : kv.Value.NetworkInterfaceType;
                // Ethernet marks wired and Wireless80211 marks wireless, and the modem type value
                // marks modem. Any other type, for example PPP, counts as wired.
                switch (type)
                {
                    case (NetworkInterfaceType.Ethernet):
                        lanPppoeVpn = true;
                        break;
                    case (NetworkInterfaceType.Wireless80211):
                        wireless = true;
                        break;
                    default:
                        if ((int)type == USBMODEM_ADAPTER)
                            modemBroadband = true;
                        else
                            lanPppoeVpn = true;
                        break;
                }
            }

            UsingEthernet = lanPppoeVpn;
            Log.LogInformation("UsingEthernet: " + UsingEthernet.ToString());

            UsingWireless = wireless;
            Log.LogInformation("UsingWireless: " + UsingWireless.ToString());

            // On version 6 and above, the modem flag is set only when nothing wired or wireless is
            // up; for example, a Wi-Fi adapter plus a modem gives UsingWireless true and
            // UsingUSBModem false.
            if (_osInfoEx.dwMajorVersion >= 6)  //Windows Vista and higher
            {
                if (UsingEthernet || UsingWireless)
                    UsingUSBModem = false;
                else
                    UsingUSBModem = modemBroadband;
            }
            else //Windows XP
            {
                UsingUSBModem = true;
            }
            
            Log.LogInformation("Behave as if USB Modem is in use: " + UsingUSBModem.ToString());

            Log.LogInformation(" ");

            // A non-short-circuit OR of booleans, so the result is the same as with ||.
            return (UsingEthernet | UsingWireless | UsingUSBModem);
        }

        private void FilterVirtualEthernetInterfaces(ref Dictionary<string, NetworkInterface> ActiveInterfaces)
        {
            ManagementObjectSearcher searcher = null;
            ManagementObjectCollection ManagementObjects = null;

            // Keeps adapters whose manufacturer is not Microsoft, whose NetConnectionStatus equals
            // 2 and whose PNPDeviceID does not begin with ROOT\.
            string strWin32QueryText = string.Format(@"SELECT * 
                                  FROM   Win32_NetworkAdapter
                                  WHERE Manufacturer != 'Microsoft'
                                  AND NetConnectionStatus = 2
                                  AND NOT PNPDeviceID LIKE 'ROOT\\%'");

            searcher = new ManagementObjectSearcher(strWin32QueryText);

            // If the query or the matching throws, the error is logged and the dictionary keeps
            // every interface from the first step, unfiltered.
            try
            {
                ManagementObjects = searcher.Get();
                DumpMOSCollection(ref ManagementObjects);

                if (_osInfoEx.dwMajorVersion >= 6)  //Windows Vista and higher
                    FilterVirtualEthernetInterfacesOSMajorVersionSixOrMore(ref ManagementObjects, ref ActiveInterfaces);
				else //Windows XP
                    FilterVirtualEthernetInterfacesOSMajorVersionFive(ref ManagementObjects, ref ActiveInterfaces);

            }
            catch (Exception ex)
            {
                Log.LogError("Exception retrieving MOS collection. Virtual adapters not filtered.", ex);
            }
            // Disposed whether or not the query succeeded; ManagementObjects is still null if Get
            // threw.
            if (ManagementObjects != null)
                ManagementObjects.Dispose();
            searcher.Dispose();

            Log.LogInformation("All active Adapter Interfaces (excluding virtual adapters):");
            DumpAdapters(ref ActiveInterfaces);
        }

        private void FilterVirtualEthernetInterfacesOSMajorVersionSixOrMore(ref ManagementObjectCollection mosCollection, ref Dictionary<string, NetworkInterface> ActiveInterfaces)
        {
            // Indexes the WMI rows by their GUID property. A duplicate or missing GUID throws, and
            // the caller catches it, which leaves the interfaces unfiltered.
            IDictionary<string, ManagementObject> moDictionary = mosCollection.Cast<ManagementObject>().ToDictionary(mo => mo.Properties["GUID"].Value.ToString(), mo => mo);

            List<string> RemoveKeys = new List<string>();
            foreach (KeyValuePair<string, NetworkInterface> kv in ActiveInterfaces)
            {
                // ID == GUID
                if (!moDictionary.ContainsKey(kv.Value.Id))
                    RemoveKeys.Add(kv.Value.Id);
            }

            // Keys are gathered first and removed afterwards, because a Dictionary cannot be
            // modified while it is being enumerated.
            foreach (string k in RemoveKeys)
            {
                ActiveInterfaces.Remove(k);
            }
        }

        /// <summary>
        /// The counterpart for versions below 6, keyed by name; the NetConnectionID of each WMI row
        /// must equal the interface Name that serves as its key.
        /// </summary>
        private void FilterVirtualEthernetInterfacesOSMajorVersionFive(ref ManagementObjectCollection mosCollection, ref Dictionary<string, NetworkInterface> ActiveInterfaces)
        {
            // mosCollection Property NetConnectionID corresponds to 
            // ActiveInterface property Name and ActiveInterface Key are the same as NetConnectionID
            
            IDictionary<string, ManagementObject> moDictionary = mosCollection.Cast<ManagementObject>().ToDictionary(mo => mo.Properties["NetConnectionID"].Value.ToString(), mo => mo);

            List<string> RemoveKeys = new List<string>();
            foreach (KeyValuePair<string, NetworkInterface> kv in ActiveInterfaces)
            {
                // Name == Key == NetConnectionID
                if (!moDictionary.ContainsKey(kv.Value.Name))
                    RemoveKeys.Add(kv.Value.Name);
            }

            foreach (string k in RemoveKeys)
            {
                ActiveInterfaces.Remove(k);
            }
        }

        public void GetActiveNetworkInterfaces(ref Dictionary<string, NetworkInterface> ActiveInterfaces)
        {
            // Cleared first, so the dictionary passed in is refilled from scratch on every check.
            ActiveInterfaces.Clear();
            // Get list of network interfaces.
            NetworkInterface[] NetworkInterfaces = NetworkInterface.GetAllNetworkInterfaces();

            // With no interfaces, the dictionary stays empty, so CheckAdapterStatus reports no
            // adapter unless the version rule forces the modem flag.
            if (NetworkInterfaces == null || NetworkInterfaces.Length < 1)
            {
                System.Console.WriteLine("  No network interfaces found.");
                return;
            }

            foreach (NetworkInterface ni in NetworkInterfaces)
            {
                if (ni.NetworkInterfaceType != NetworkInterfaceType.Loopback && ni.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                {
                    // Only interfaces that report Up are kept. The key is Id on version 6 and
                    // above and Name below it, and a duplicate key makes Add throw.
                    if (ni.OperationalStatus == OperationalStatus.Up)
                    {
                        // Can't just use NetworkInterface.Name as unique ID below 
                        // as it's possible (on Windows 7) to have mulitple adapters with the same name (causing crash when using a dictionary)
                        // however, Win 8 couldn't handle GUID - for Win Vista and Win 7:
                        if (_osInfoEx.dwMajorVersion >= 6)  //Windows Vista and higher
                            ActiveInterfaces.Add(ni.Id, ni);
						else //Windows XP
                            ActiveInterfaces.Add(ni.Name, ni);
                    }
                }
            }

            Log.LogInformation("All active Adapter Interfaces (excluding loopback and tunnel):");
            DumpAdapters(ref ActiveInterfaces);
        }

        /// <summary>
        /// Logs each interface's name, description and status, or &lt;None&gt; when the dictionary
        /// is empty.
        /// </summary>
        private void DumpAdapters(ref Dictionary<string, NetworkInterface> ActiveInterfaces)
        {
            if (ActiveInterfaces.Count > 0)
            {
                foreach (KeyValuePair<string, NetworkInterface> kv in ActiveInterfaces)
                {
                    string msg = string.Format("Network info:   {0} ({1}) is {2}", kv.Value.Name, kv.Value.Description, kv.Value.OperationalStatus);
                    Log.LogInformation(msg);
                }
            }
            else
            {
                Log.LogInformation("<None>");
            }

            Log.LogInformation(" ");
        }

        private void DumpMOSCollection(ref ManagementObjectCollection mosCollection)
        {
            // Rows are sorted by their Index property before every property is written to the
            // console, with N/A shown for null values.
            IList<ManagementObject> moList = mosCollection.Cast<ManagementObject>().OrderBy(p => Convert.ToUInt32(p.Properties["Index"].Value)).ToList();

            foreach (ManagementObject adapterObject in moList)
            {
                Console.WriteLine("\n======================================================================");
                foreach (PropertyData property in adapterObject.Properties)
                {
                    Console.WriteLine(property.Name + ": " + (property.Value ?? "N/A"));
                }
                Console.WriteLine("======================================================================\n");
            }
        }
    }
}
