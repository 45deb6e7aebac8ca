/*
 * Reads and changes the IPv4 configuration of the local machine's network adapters through WMI,
 * the registry and a native helper, logging failures to the event log through EventLogHelper.
 * GetManagementObjectsForFirstPublicNic is the center. It builds a list of MAC prefixes to skip,
 * from a fixed set plus an optional data file read by AddPrivateMacFromFile. It then picks one
 * remaining adapter and returns every IP-enabled configuration object with that MAC. Update_Real
 * applies address, gateway, DNS and WINS settings to those objects and then sets the host name,
 * and Update turns its outcome into true or false. ChangeDynamicDns and GetAutoIpEnabled are
 * separate helpers with their own queries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;

//Added for enable dynamic dns
using System.Runtime.InteropServices;
using System.Reflection;

using System.IO;
using System.Diagnostics;
using Microsoft.Win32;
using EventLogManaged;

namespace RalraLor
{
    public class ManagedNetworkUtility
    {
        /// <summary>
        /// Writes newValue as RegistrationEnabled in the TCP/IP interface key of every IP-enabled
        /// adapter, found through late-bound WMI scripting calls. Returns true when the loop
        /// finishes, including when no adapter matches, and false after logging when a lookup comes
        /// back null or a scripted call throws TargetInvocationException.
        /// </summary>
        public static bool ChangeDynamicDns(int newValue)
        {
            // Binds to the root\cimv2 WMI namespace on the local machine with impersonation; the
            // result is used only through the reflection calls below.
            Object o = Marshal.BindToMoniker("winmgmts:{impersonationLevel=impersonate}!\\\\\\.\\root\\cimv2");

            if (o == null)
            {
                EventLogHelper.WriteEntry(
                    "Failed in EnableDynamicDns obtaining main management object",
                    EventLogEntryType.Error, EventId.NetworkAdapterFailure);
                return false;
            }

            try
            {
                Object[] pr = new Object[1];
                pr[0] = "Select * from Win32_NetworkAdapterConfiguration where IPEnabled=TRUE";

                // ExecQuery runs the WQL query; the returned collection is then walked through its
                // _NewEnum property, which exposes the COM enumerator as an IEnumerator.
                Object queryResult = o.GetType().InvokeMember(
                "ExecQuery", BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Instance, null, o, pr);

                if (queryResult == null)
                {
                    EventLogHelper.WriteEntry(
                    "Failed in EnableDynamicDns obtaining Enabled Network Adapters",
                    EventLogEntryType.Error, EventId.NetworkAdapterFailure);
                    return false;
                }

                System.Collections.IEnumerator enumeration = (System.Collections.IEnumerator)queryResult.GetType().InvokeMember(
                    "_NewEnum", BindingFlags.GetProperty | BindingFlags.Public | BindingFlags.Instance, null, queryResult, null);
                if (enumeration == null)
                {
                    EventLogHelper.WriteEntry(
                        "Failed in EnableDynamicDns obtaining Enumerator",
                        EventLogEntryType.Error, EventId.NetworkAdapterFailure);
                    return false;
                }

                while (enumeration.MoveNext())
                {
                    Object current = enumeration.Current;

                    // SettingID is the adapter's interface identifier, which is also the name of
                    // that adapter's subkey under the Tcpip Interfaces key built below.
                    String settingId = (String)current.GetType().InvokeMember(
                        "SettingID", BindingFlags.GetProperty | BindingFlags.Public | BindingFlags.Instance, null, current, null);

                    // Returning here leaves the adapters handled in earlier iterations with the
                    // new value already written.
                    if (settingId == null)
                    {
                        EventLogHelper.WriteEntry(
                            "Failed in EnableDynamicDns, grabbing the card SettingID",
                            EventLogEntryType.Error, EventId.NetworkAdapterFailure);
                        return false;
                    }

                    //now change the value in the registry
                    String registryPath = "SYSTEM\\CurrentControlSet\\Services\\Tcpip\\Parameters\\Interfaces\\" + settingId;

                    // Opened for writing, as SetValue needs; an int value such as 1 is stored as a
                    // DWORD named RegistrationEnabled.
                    RegistryKey instanceInterface = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(registryPath, true);

                    instanceInterface.SetValue("RegistrationEnabled", newValue);
                    instanceInterface.Close();
                }
            }
            catch (System.Reflection.TargetInvocationException ex)
            {
                EventLogHelper.WriteEntry(
                    "Failed in EnableDynamicDns, TargetInvocation exception, " + ex.ToString(),
                    EventLogEntryType.Error, EventId.NetworkAdapterFailure);
                return false;
            }
            //search for the settingID, grab the value, 
            //create the new key name, jam the value

            return true;
        }

        /// <summary>
        /// Looks up the adapter whose physical address matches macAddress and reports whether it
        /// has automatic private addressing enabled. Returns false for an empty argument, when no
        /// interfaces exist, or when the matching adapter reports the setting off. When no adapter
        /// matches, or after a caught exception, it logs and returns true.
        /// </summary>
        public static Boolean GetAutoIpEnabled(string macAddress)
        {
            string s;
			
			if((macAddress == null)||(macAddress.Length == 0))
			{
				s = "Cannot find AutoIpEnabled when the MacAddress has zero length";
                EventLogHelper.WriteEntry(s, EventLogEntryType.Error, EventId.None);
				return false;
			}

            
            try
            {
                System.Net.NetworkInformation.NetworkInterface[] adapters;

                adapters = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();

                if (adapters == null || adapters.Length < 1)
                {
                    s = "Cannot find AutoIpEnabled when no NICs are found";
                    EventLogHelper.WriteEntry(s, EventLogEntryType.Warning, EventId.None);
                    return false;
                }

                foreach (System.Net.NetworkInformation.NetworkInterface adapter in adapters)
                {
                    System.Net.NetworkInformation.PhysicalAddress nicMac =
                        adapter.GetPhysicalAddress();

                    if (null == nicMac)
                        continue;

                    // PhysicalAddress.ToString yields the hex digits with no separators, for
                    // example 001A2B3C4D5E, and the comparison is exact and case sensitive, so
                    // macAddress must be given in that same form.
                    String nicMacAddress = nicMac.ToString();
                    if (macAddress == nicMacAddress)
                    {
                        // Only adapters supporting IPv4 are checked; a matching adapter with
                        // missing IP or IPv4 properties is skipped and the scan moves on to the
                        // next one.
                        if (adapter.Supports(System.Net.NetworkInformation.NetworkInterfaceComponent.IPv4))
                        {
                            System.Net.NetworkInformation.IPInterfaceProperties interfaceProperties =
                                adapter.GetIPProperties();

                            if (null == interfaceProperties)
                                continue;

                            System.Net.NetworkInformation.IPv4InterfaceProperties ipv4properties =
                                interfaceProperties.GetIPv4Properties();

                            if (null == ipv4properties)
                                continue;

                            return ipv4properties.IsAutomaticPrivateAddressingEnabled;
                        }
                    }
                }

                // Reached when the loop ends without a usable match; the method then logs and
                // answers true.
                EventLogHelper.WriteEntry(
                    string.Format("Cannot find a NIC that has the mac address of {0}", macAddress),
                    EventLogEntryType.Error, EventId.None);
                return true;
            }
            catch (System.Net.NetworkInformation.NetworkInformationException ex)
            {
                s = String.Format("GetAutoIpEnabled failed with NetworkInformation Exception\r\n  {0}", ex.Message);
                EventLogHelper.WriteEntry(s, EventLogEntryType.Error, EventId.None);
            }
            catch (System.AccessViolationException ex)
            {
                s = String.Format("GetAutoIpEnabled failed with Access Violation Exception\r\n  {0}", ex.Message);
                EventLogHelper.WriteEntry(s, EventLogEntryType.Error, EventId.None);
            }

			//should not get here unless an exception was thrown and caught
            //trace it
            EventLogHelper.WriteEntry(
                string.Format("Cannot find a NIC that has the mac address of {0}", macAddress),
                EventLogEntryType.Error, EventId.None);
            return true;
         
          
        }

		/// <summary>
		/// Appends each non-blank line of the file, trimmed and upper-cased, to the list, so "
		/// 00:1a:2b " becomes "00:1A:2B". Returns false without touching the list when the file
		/// does not exist; read errors such as IOException propagate to the caller.
		/// </summary>
		public static Boolean AddPrivateMacFromFile(List<string>privateMacAddresses, string fileName)
		{
            if (File.Exists(fileName))
            {
                // The using block closes the reader on every path; Peek returns -1 at end of file,
                // which ends the loop.
                StreamReader sr = new StreamReader(fileName);

                using (sr)
                {

                    while (sr.Peek() >= 0)
                    {
                        string macAddress = sr.ReadLine();
                        macAddress = macAddress.Trim().ToUpper();

                        if (false == String.IsNullOrEmpty(macAddress))
                        {
                            privateMacAddresses.Add(macAddress);
                        }
                    }
                }
                return true;
            }
            else
            {
                return false;
            }
    		
		}

        /// <summary>
        /// Reads a fixed relative path under the common application data folder, so the result
        /// follows the overload above.
        /// </summary>
        public static Boolean AddPrivateMacFromFile(List<string> internalMacAddresses)
        {
            string folder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string fullPath = Path.Combine(folder, "Keysight\\Application Services\\privateMAC.txt");
            return AddPrivateMacFromFile(internalMacAddresses, fullPath);
        }

        /// <summary>
        /// Chooses one public adapter and returns every IP-enabled configuration object carrying
        /// its MAC address, or an empty list when none is found. An adapter counts as public when
        /// its MAC does not start with any listed private prefix.
        /// </summary>
        public static IList<ManagementObject> GetManagementObjectsForFirstPublicNic()
        {
            //Construct a list of the MAC addresses and prefixes of private NICs

			List<string> privateMacAddresses = new List<string>();

			// Entries are prefixes: the match below uses StartsWith, so a short entry such as
			// 00:01:83 covers every address beginning with those three groups, in the
			// colon-separated form WMI reports.
			privateMacAddresses.Add("00:30:D3:04:0F:72");
 
			privateMacAddresses.Add("00:00:00:00:00:00");
           
			privateMacAddresses.Add("00:00:00:00:00:01");
			
			privateMacAddresses.Add("00:00:00:00:00:02");
          
			privateMacAddresses.Add("00:10:18:00:00:00");
			
			privateMacAddresses.Add("00:04:43:4A:4E:4F");
			
			privateMacAddresses.Add("00:01:83");

          

		    try
            {
			// Entries from the file extend the fixed list. A missing file only skips the log line,
			// and an IOException while reading is logged as a warning, so the search goes on with
			// the entries gathered so far.
			if(AddPrivateMacFromFile(privateMacAddresses))
				{
					EventLogHelper.WriteEntry("Private MAC address file found and read.", EventLogEntryType.Information, EventId.NetworkAdapterInformation);
				}

		    }
		    catch (System.IO.IOException e ) 
		     {
		    		EventLogHelper.WriteEntry("Private MAC address file exists but an exception occured during the read. " + e.ToString(),
					EventLogEntryType.Warning, EventId.NetworkAdapterInformation );
		     } 


            IList<ManagementObject> objectList = new List<ManagementObject>();
            string ipAddress = string.Empty;
            string fallbackMac = string.Empty;
            string nonVirtualMac = string.Empty;

            ManagementObjectSearcher wmiObj;
            wmiObj = new ManagementObjectSearcher("SELECT * FROM Win32_NetworkAdapterConfiguration Where IPEnabled='true'");
            ManagementObjectCollection adapterCollection = wmiObj.Get();

            try
            {
                foreach (ManagementObject objMO in adapterCollection)
                {

                    // Upper-casing matches the upper-cased file entries, and StartsWith ignores
                    // case as well.
                    string macAddress = ((string)objMO.GetPropertyValue("MacAddress")).ToUpper();
                    bool isVirtual = false;
                    foreach (string privateMac in privateMacAddresses)
                    {
                        if (macAddress.StartsWith(privateMac, StringComparison.OrdinalIgnoreCase))
                        {
                            isVirtual = true;
                            break;
                        }
                    }

                    if (isVirtual == false)
                    {
                        fallbackMac = macAddress;

                        string[] ipAddressArray = (string[])objMO["IPAddress"];
                        if (ipAddressArray != null && ipAddressArray.Length > 0 && ipAddressArray[0] != "0.0.0.0")
                        {
                            nonVirtualMac = macAddress;
                            ipAddress = ipAddressArray[0];
                            break;
                        }
                    }
                }
            }
            catch (ManagementException mgtExc)
            {
                EventLogHelper.WriteEntry
                    (
                    "Caught Management Exception in the first iteration:\n" + mgtExc.Message + Environment.NewLine + mgtExc.StackTrace,
                    EventLogEntryType.Warning,
                    EventId.NetworkAdapterFailure
                    );
            }

            // Both values empty means every adapter was private, the query returned none, or the
            // enumeration failed, so an empty list goes back.
            if (nonVirtualMac.Length == 0 && fallbackMac.Length == 0)
            {
                EventLogHelper.WriteEntry("Did not find a public NIC of any sort", EventLogEntryType.Error, EventId.NetworkAdapterFailure);
                return objectList;
            }

            if (nonVirtualMac.Length > 0)
            {
                EventLogHelper.WriteEntry(
                    String.Format("Found a public NIC {0} with IP Addresses {1}", nonVirtualMac, ipAddress),
                    EventLogEntryType.Information,
                    EventId.NetworkAdapterInformation);
            }
            else
            {
                EventLogHelper.WriteEntry(
                    String.Format("Found a public NIC {0} but it had no IP addressses assigned.", fallbackMac),
                    EventLogEntryType.Warning,
                    EventId.NetworkAdapterInformation);
                // Without an addressed adapter, the last non-private one seen is used instead.
                nonVirtualMac = fallbackMac;
            }


            //We know which is the "public" one.
            //We'll search through for all of the network adapters that have this MAC address
            //but we won't make any decission on the IP

            wmiObj = new ManagementObjectSearcher("SELECT * FROM Win32_NetworkAdapterConfiguration Where IPEnabled='true'");
            // A fresh query is run for the second pass, and every configuration object with the
            // chosen MAC is collected rather than only the first.
            adapterCollection = wmiObj.Get();

            try
            {
                foreach (ManagementObject objMO in adapterCollection)
                {

                    string macAddress = ((string)objMO.GetPropertyValue("MacAddress")).ToUpper();
                    if (0 == String.Compare(nonVirtualMac, macAddress, StringComparison.OrdinalIgnoreCase))
                    {
                        objectList.Add(objMO);
                    }
                }
            }
            catch (ManagementException mgtExc)
            {
                EventLogHelper.WriteEntry(
                    "Caught Management Exception in the second iteration:\n" + mgtExc.Message + Environment.NewLine + mgtExc.StackTrace,
                    EventLogEntryType.Warning,
                    EventId.NetworkAdapterFailure);

            }
            if (objectList.Count == 0)
            {
                EventLogHelper.WriteEntry("Did not find a public NIC.  Management object count is zero",
                    EventLogEntryType.Error, EventId.NetworkAdapterFailure);
            }

            return objectList;
        }

        /// <summary>
        /// Native helper taking a null-terminated UTF-16 string; a return of 0 is treated as
        /// failure below.
        /// </summary>
        [DllImport("KeysightCmrDll.dll")]
        unsafe
        static extern int SetComputerNameExHelper(char * computerName);


        /// <summary>
        /// Applies the settings to every object from GetManagementObjectsForFirstPublicNic. With
        /// dhcp false, the address, subnet and gateway must all be non-null, or
        /// InvalidOperationException is thrown before that adapter is changed; it is thrown too when
        /// WMI rejects the address, subnet or gateway. A null DNS or WINS primary leaves that
        /// setting untouched.
        /// </summary>
        public static unsafe void Update_Real(
            Boolean dhcp, string ipAddress, string subnet, string gateway, string dnsServer1,
            string dnsServer2, string winsServer1, string winsServer2, string hostName)
        {

            foreach (ManagementObject o in GetManagementObjectsForFirstPublicNic())
            {
                object[] paramList;
                // Static path: one address and one subnet go to EnableStatic, then SetGateways
                // receives the gateway with a metric of 1.
                if (dhcp == false)
                {
                    if ((subnet != null) && (gateway != null) && (ipAddress != null))
                    {
                        string[] address = new string[1];
                        address[0] = ipAddress;


                        string[] subnets = new string[1];
                        subnets[0] = subnet;

                        paramList = new object[2];


                        paramList[0] = address;
                        paramList[1] = subnets;
                        // WMI returns 0, or 1 when a reboot is needed, on success; any other code is a failure.
                        uint result = (uint)o.InvokeMethod("EnableStatic", paramList);
                        if (result > 1)
                            throw new InvalidOperationException(String.Format("EnableStatic failed with return value {0}", result));

                        ushort[] costMetrics = new ushort[1];
                        // The address array and paramList are reused, so the address array now
                        // holds the gateway instead of the IP address.
                        address[0] = gateway;
                        costMetrics[0] = 1;
                        paramList[0] = address;
                        paramList[1] = costMetrics;
                        result = (uint)o.InvokeMethod("SetGateways", paramList);
                        if (result > 1)
                            throw new InvalidOperationException(String.Format("SetGateways failed with return value {0}", result));
                    }
                    else
                    {
                        throw new InvalidOperationException("The ip address, Subnet, and Gateway must be specified for static ip addresses");
                    }
                }
                else
                {
                    o.InvokeMethod("EnableDHCP", null);
                }
                // DNS: an empty dnsServer1 calls SetDNSServerSearchOrder with no argument list,
                // and any other value sends a two-entry list whose second entry is empty when
                // dnsServer2 is null.
                if (dnsServer1 != null)
                {
                    if (dnsServer1.Length == 0)
                    {
                        o.InvokeMethod("SetDNSServerSearchOrder", null);
                    }
                    else
                    {
                        string[] dnsList = new string[2];
                        dnsList[0] = dnsServer1;
                        dnsList[1] = (dnsServer2 == null) ? "" : dnsServer2;

                        paramList = new object[1];
                        paramList[0] = dnsList;
                        o.InvokeMethod("SetDNSServerSearchOrder", paramList);
                    }
                }
                // WINS follows the same rule, passing an empty string for a missing secondary
                // server.
                if (winsServer1 != null)
                {
                    paramList = new object[2];
                    paramList[0] = winsServer1;
                    paramList[1] = (winsServer2 == null) ? "" : winsServer2;
                    o.InvokeMethod("SetWINSServer", paramList);
                }
            }

            // The host name is set once, after every adapter has been updated, and only when
            // hostName is not null.
            if (hostName != null)
            {
                // The string is copied to unmanaged memory as UTF-16 with a terminating null and
                // freed straight after the call; the pointer must not be used past FreeHGlobal.
                IntPtr newNamePtr = Marshal.StringToHGlobalUni(hostName);
                int retVal = SetComputerNameExHelper((char*)newNamePtr.ToPointer());
                Marshal.FreeHGlobal(newNamePtr);

                if (retVal == 0)
                {
                    throw new System.ComponentModel.Win32Exception("SetComputerNameEx Failed to set hostname.");
                }
            }
        }

        /// <summary>
        /// Runs Update_Real and turns any exception into false, so callers get true only when every
        /// step completed without throwing.
        /// </summary>
        public static bool Update(
            Boolean dhcp, string ipAddress, string subnet, string gateway, string dnsServer1,
            string dnsServer2, string winsServer1, string winsServer2, string hostName)
        {
            try
            {
                Update_Real(dhcp, ipAddress, subnet, gateway, dnsServer1, dnsServer2, winsServer1, winsServer2, hostName);
                return true;
            }
            catch (Exception)
            {
                return false;
            }

        }
        /// <summary>
        /// Logs message as an Information entry with EventId.NetworkAdapterInformation, through the
        /// same helper the methods above use.
        /// </summary>
        public static void WriteLogEntry(string message)
        {
            EventLogHelper.WriteEntry(message, 
                                        EventLogEntryType.Information, 
                                        EventId.NetworkAdapterInformation);
        }
    }
}
