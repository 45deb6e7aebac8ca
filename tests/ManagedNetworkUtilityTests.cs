/*
 * Tests the helpers of ManagedNetworkUtility that read private MAC addresses, look up automatic
 * private addressing and write to the Application event log. It also supplies two helpers that
 * FirstPublicNicTests uses. WithPrivateMacFile puts a private MAC file at the fixed path for the
 * length of one action and removes it afterwards. NewEntries returns only the log entries that an
 * action adds. Both rely on tests running one at a time, which the assembly attribute sets.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using Xunit;

// The tests share the environment, fixed files and the event log.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RalraLor.Tests
{
    public class ManagedNetworkUtilityTests
    {
        [Fact]
        public void AddPrivateMacFromFileReadsTrimmedUpperCasedMacs()
        {
            string file = Path.GetTempFileName();
            // Surrounding spaces and the blank line are dropped, and the two MACs are upper-cased,
            // then appended after the entry already in the list.
            File.WriteAllText(file, "  00:1a:2b:3c:4d:5e \n\naa:bb:cc:dd:ee:ff\n");
            var list = new List<string> { "00:01:83" };

            Assert.True(ManagedNetworkUtility.AddPrivateMacFromFile(list, file));
            Assert.Equal(new[] { "00:01:83", "00:1A:2B:3C:4D:5E", "AA:BB:CC:DD:EE:FF" }, list);

            File.Delete(file);
            // Once the file is gone, the call returns false and adds nothing, so the list keeps
            // its three entries.
            Assert.False(ManagedNetworkUtility.AddPrivateMacFromFile(list, file));
            Assert.Equal(3, list.Count);
        }

        [Fact]
        public void AddPrivateMacFromFileReadsTheFixedFile()
        {
            WithPrivateMacFile("02:00:00:00:00:07\n", () =>
            {
                var list = new List<string>();
                Assert.True(ManagedNetworkUtility.AddPrivateMacFromFile(list));
                Assert.Equal(new[] { "02:00:00:00:00:07" }, list);
            });
        }

        // Runs body with the fixed private MAC file, under the common application data folder, in place.
        internal static void WithPrivateMacFile(string text, Action body)
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Keysight");
            // Cleanup depends on this flag. A folder that existed before loses only the written
            // file, while one created here is removed with its whole tree, even if body throws.
            bool existed = Directory.Exists(folder);
            Directory.CreateDirectory(Path.Combine(folder, "Application Services"));
            File.WriteAllText(Path.Combine(folder, "Application Services", "privateMAC.txt"), text);
            try
            {
                body();
            }
            finally
            {
                if (existed)
                    File.Delete(Path.Combine(folder, "Application Services", "privateMAC.txt"));
                else
                    Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void GetAutoIpEnabledLooksUpTheAdapterByMac()
        {
            // An empty MAC gives false, while a well-formed MAC that matches no adapter gives
            // true.
            Assert.False(ManagedNetworkUtility.GetAutoIpEnabled(""));
            Assert.True(ManagedNetworkUtility.GetAutoIpEnabled("0123456789AB"));

            // First throws when no adapter has both a physical address and IPv4 support, so the
            // machine running the test needs one.
            NetworkInterface adapter = NetworkInterface.GetAllNetworkInterfaces().First(
                a => a.GetPhysicalAddress().ToString().Length > 0 && a.Supports(NetworkInterfaceComponent.IPv4));
            Assert.Equal(adapter.GetIPProperties().GetIPv4Properties().IsAutomaticPrivateAddressingEnabled,
                ManagedNetworkUtility.GetAutoIpEnabled(adapter.GetPhysicalAddress().ToString()));
        }

        [Fact]
        public void WriteLogEntryWritesTimeVersionAndMessage()
        {
            string message = "test entry " + Guid.NewGuid();
            // Allows one second of slack below the call; the logged time must fall between this
            // and the moment after the write.
            DateTime before = DateTime.Now.AddSeconds(-1);
            EventLogEntry[] entries = NewEntries(() => ManagedNetworkUtility.WriteLogEntry(message));
            Assert.Single(entries);
            Assert.Equal(EventLogEntryType.Information, entries[0].EntryType);

            Version version = typeof(ManagedNetworkUtility).Assembly.GetName().Version;
            // Splitting on the version text leaves the time before it and, after it, two newlines
            // followed by the message. Exactly two parts means the version text occurs once.
            string[] parts = entries[0].Message.Split(new[] { string.Format(" (version = {0})", version) }, StringSplitOptions.None);
            Assert.Equal(2, parts.Length);
            Assert.InRange(DateTime.Parse(parts[0]), before, DateTime.Now);
            Assert.Equal(Environment.NewLine + Environment.NewLine + message, parts[1]);
        }

        // The entries that action writes to the event log.
        internal static EventLogEntry[] NewEntries(Action action)
        {
            var log = new EventLog("Application");
            // The entries added by action are those past the count taken here, which holds only
            // while nothing else writes to the log in between.
            int count = log.Entries.Count;
            action();
            return log.Entries.Cast<EventLogEntry>().Skip(count).ToArray();
        }
    }
}
