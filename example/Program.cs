/*
 * Passes nine command-line arguments to ManagedNetworkUtility.Update and prints whether it
 * succeeded. It then prints the network settings of each configuration that
 * GetManagementObjectsForFirstPublicNic returns. The exit code is 0 only when Update succeeded.
 */
using System;
using System.Linq;
using System.Management;
using RalraLor;

namespace Example
{
    // Configures the first public network adapter with Update, then prints its settings.
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 9)
            {
                Console.WriteLine("usage: Example <dhcp: true|false> <ip> <subnet> <gateway> <dns1> <dns2> <wins1> <wins2> <hostName>");
                Console.WriteLine("       - stands for a null");
                return 1;
            }
            // Any argument that is exactly - becomes null, so a setting can be left out while the
            // others keep their positions. bool.Parse then accepts only true or false, in any
            // letter case, and throws on anything else.
            string[] a = args.Select(arg => arg == "-" ? null : arg).ToArray();

            bool succeeded = ManagedNetworkUtility.Update(bool.Parse(a[0]), a[1], a[2], a[3], a[4], a[5], a[6], a[7], a[8]);
            Console.WriteLine(succeeded ? "Update succeeded" : "Update failed");

            foreach (ManagementObject o in ManagedNetworkUtility.GetManagementObjectsForFirstPublicNic())
            {
                foreach (string name in new[] { "MacAddress", "IPAddress", "IPSubnet", "DefaultIPGateway",
                    "DNSServerSearchOrder", "WINSPrimaryServer", "WINSSecondaryServer" })
                {
                    object value = o[name];
                    // Array values such as IPAddress are joined with commas, and a null value
                    // prints as nothing after the colon.
                    Console.WriteLine("{0}: {1}", name, value is string[] ? string.Join(", ", (string[])value) : value);
                }
                Console.WriteLine();
            }
            return succeeded ? 0 : 1;
        }
    }
}
