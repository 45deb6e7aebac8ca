/*
 * Tests which adapter configurations ManagedNetworkUtility picks and how Update rewrites them.
 * WMI_REPOSITORY points at a temporary file whose lines the System.Management classes read as
 * instances and rewrite in place. xUnit builds a new instance for each test, so each test gets its
 * own file, created empty by GetTempFileName and deleted in Dispose. Each test writes the file
 * first, then calls the library and compares the returned Index values or the lines written back.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace RalraLor.Tests
{
    // Runs the library against the WMI stand-in, on a repository that each test writes.
    public class FirstPublicNicTests : IDisposable
    {
        /// <summary>
        /// The trailing space separates the class name from the first Name=value property on each
        /// line.
        /// </summary>
        private const string Config = "Win32_NetworkAdapterConfiguration ";
        private const string BuiltInPrivate = Config + "Index=1 MACAddress=00:01:83:AA:BB:CC IPEnabled=TRUE IPAddress=192.168.5.5";
        private const string Unaddressed = Config + "Index=3 MACAddress=02:00:00:00:00:0C IPEnabled=TRUE IPAddress=0.0.0.0";
        /// <summary>
        /// This is the adapter the tests expect to be chosen. Its DHCPEnabled and IPSubnet are
        /// already present, so Update overwrites them where they stand.
        /// </summary>
        private const string Public = Config + "Index=4 MACAddress=02:00:00:00:00:0D IPEnabled=TRUE DHCPEnabled=TRUE IPAddress=10.0.0.7 IPSubnet=255.0.0.0";

        private readonly string repository = Path.GetTempFileName();

        public FirstPublicNicTests()
        {
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", repository);
        }

        public void Dispose()
        {
            File.Delete(repository);
        }

        /// <summary>
        /// Index is kept as a plain string, because only the listed array properties and
        /// GatewayCostMetric are parsed into arrays, so the cast holds.
        /// </summary>
        private string[] Indexes()
        {
            return ManagedNetworkUtility.GetManagementObjectsForFirstPublicNic().Select(o => (string)o["Index"]).ToArray();
        }

        [Fact]
        public void ReturnsEveryConfigurationOfTheFirstAddressedPublicAdapter()
        {
            File.WriteAllLines(repository, new[] {
                Config + "Index=0 MACAddress=02:00:00:00:00:0F IPEnabled=FALSE IPAddress=10.9.9.9",
                BuiltInPrivate,
                Config + "Index=2 MACAddress=02:00:00:00:00:0B IPEnabled=TRUE IPAddress=172.16.0.2",
                Unaddressed,
                Public,
                Config + "Index=5 MACAddress=02:00:00:00:00:0d IPEnabled=true",
            });
            // The private file gives the MAC in lower case, yet index 2 is still skipped, and
            // index 5 comes back beside 4. So MACs are compared without regard to case, and every
            // configuration sharing the chosen adapter's MAC is returned.
            ManagedNetworkUtilityTests.WithPrivateMacFile("02:00:00:00:00:0b\n",
                () => Assert.Equal(new[] { "4", "5" }, Indexes()));
        }

        [Fact]
        public void FallsBackToAPublicAdapterWithoutAddressOrFindsNone()
        {
            File.WriteAllLines(repository, new[] { BuiltInPrivate, Unaddressed });
            Assert.Equal(new[] { "3" }, Indexes());

            File.WriteAllLines(repository, new[] { BuiltInPrivate });
            Assert.Empty(Indexes());
        }

        [Fact]
        public void LogsManagementExceptionsOfEitherPassAsWarnings()
        {
            // GetPropertyValue throws ManagementException "Not found: MacAddress" for this line.
            // The other lines spell MACAddress, which the property lookup matches regardless of
            // case.
            const string withoutMac = Config + "Index=6 IPEnabled=TRUE";
            string[] found = null;

            File.WriteAllLines(repository, new[] { Public, withoutMac });
            // When the failing line follows the public one, index 4 is still returned and the
            // failure in the second pass is only logged as a warning.
            EventLogEntry[] entries = ManagedNetworkUtilityTests.NewEntries(() => found = Indexes());
            Assert.Equal(new[] { "4" }, found);
            Assert.Contains(entries, e => e.EntryType == EventLogEntryType.Warning
                && e.Message.Contains("Caught Management Exception in the second iteration:\nNot found: MacAddress"));

            // With the failing line first, the first pass yields nothing, even though the public
            // line follows.
            File.WriteAllLines(repository, new[] { withoutMac, Public });
            entries = ManagedNetworkUtilityTests.NewEntries(() => found = Indexes());
            Assert.Empty(found);
            Assert.Contains(entries, e => e.EntryType == EventLogEntryType.Warning
                && e.Message.Contains("Caught Management Exception in the first iteration:\nNot found: MacAddress"));
        }

        [Fact]
        public void UpdateSetsStaticAddressingOnThePublicAdapterOnly()
        {
            File.WriteAllLines(repository, new[] { BuiltInPrivate, Public });
            Assert.True(ManagedNetworkUtility.Update(false, "10.1.2.3", "255.255.0.0", "10.1.0.1",
                "10.1.0.53", "10.1.0.54", "10.1.0.60", "10.1.0.61", null));
            // The earlier properties stay in place, with DHCPEnabled now the lower-case false that
            // EnableStatic writes. After them come the gateway with a cost metric of 1, both DNS
            // servers joined by a comma, and both WINS servers, while the BuiltInPrivate line is
            // untouched.
            Assert.Equal(new[] { BuiltInPrivate,
                Config + "Index=4 MACAddress=02:00:00:00:00:0D IPEnabled=TRUE DHCPEnabled=false IPAddress=10.1.2.3 IPSubnet=255.255.0.0"
                    + " DefaultIPGateway=10.1.0.1 GatewayCostMetric=1 DNSServerSearchOrder=10.1.0.53,10.1.0.54"
                    + " WINSPrimaryServer=10.1.0.60 WINSSecondaryServer=10.1.0.61" }, File.ReadAllLines(repository));
        }

        [Fact]
        public void UpdateEnablesDhcpAndClearsDns()
        {
            File.WriteAllLines(repository, new[] { Config + "Index=4 MACAddress=02:00:00:00:00:0D IPEnabled=TRUE DHCPEnabled=FALSE DNSServerSearchOrder=10.0.0.1" });
            // An empty first DNS server leaves DNSServerSearchOrder null, which is written back as
            // an empty value.
            Assert.True(ManagedNetworkUtility.Update(true, null, null, null, "", null, null, null, null));
            Assert.Equal(new[] { Config + "Index=4 MACAddress=02:00:00:00:00:0D IPEnabled=TRUE DHCPEnabled=true DNSServerSearchOrder=" },
                File.ReadAllLines(repository));
        }

        [Fact]
        public void UpdateWithoutAGatewayOrWithARejectedSettingFails()
        {
            File.WriteAllLines(repository, new[] { Public });
            Assert.False(ManagedNetworkUtility.Update(false, "10.1.2.3", "255.255.0.0", null, null, null, null, null, null));
            Assert.False(ManagedNetworkUtility.Update(false, "10.1.2.3", "255.0.255.0", "10.1.0.1", null, null, null, null, null));
            Assert.Equal(new[] { Public }, File.ReadAllLines(repository));
            // 300 exceeds an octet, so SetGateways returns 71 and no DefaultIPGateway reaches the
            // file; only that is checked here.
            Assert.False(ManagedNetworkUtility.Update(false, "10.1.2.3", "255.255.0.0", "10.1.0.300", null, null, null, null, null));
            Assert.DoesNotContain("DefaultIPGateway", File.ReadAllText(repository));
        }

        [Fact]
        public void UpdateSetsAValidComputerName()
        {
            string nameFile = Path.GetTempFileName();
            // COMPUTERNAME_FILE names the file that the host name is written to, which is read
            // back below.
            Environment.SetEnvironmentVariable("COMPUTERNAME_FILE", nameFile);
            // An empty repository offers no adapter, yet Update with DHCP and a valid name still
            // returns true.
            File.WriteAllLines(repository, new string[0]);

            Assert.True(ManagedNetworkUtility.Update(true, null, null, null, null, null, null, null, "lab-host-7"));
            Assert.Equal("lab-host-7\n", File.ReadAllText(nameFile));
            // A name containing a space and ! is rejected: Update returns false and the file keeps
            // the earlier name.
            Assert.False(ManagedNetworkUtility.Update(true, null, null, null, null, null, null, null, "bad name!"));
            Assert.Equal("lab-host-7\n", File.ReadAllText(nameFile));
            File.Delete(nameFile);
        }
    }
}
