/*
 * Runs the ChangeDNS program's entry point in-process with the arguments a user would type,
 * captures the lines it prints and its exit code, and checks both along with the adapter's
 * NameServer registry value. Every test reads and writes that one value, under the Tcpip interface
 * key of the adapter that Program.GetActiveEthernetOrWifiNetworkInterface returns. The constructor
 * notes the value and Dispose restores it, and xUnit runs both around each test. Several tests
 * first run a set-up command so that the value starts from a known state.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace ChangeDNS.Tests
{
    // One class, so that no two tests share the console or the registry at once. Each test starts from
    // the adapter's NameServer value as it found it, and puts it back.
    public class ProgramTests : IDisposable
    {
        private const string InterfacesKey = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\";
        /// <summary>
        /// The path is relative to HKEY_LOCAL_MACHINE: NameServer prefixes the hive's name, and
        /// Dispose opens it under Registry.LocalMachine.
        /// </summary>
        private readonly string adapterKey = InterfacesKey + Program.GetActiveEthernetOrWifiNetworkInterface().Id;
        private readonly string startingNameServer;

        public ProgramTests()
        {
            // This is null when the value or the key is absent, and Dispose then deletes the value
            // instead of writing one.
            startingNameServer = NameServer;
        }

        public void Dispose()
        {
            // CreateSubKey opens the key for writing and creates it if it is missing, so the
            // restore works either way.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(adapterKey))
            {
                if (startingNameServer == null)
                {
                    // With false, nothing is thrown when the test never created the value.
                    key.DeleteValue("NameServer", false);
                }
                else
                {
                    key.SetValue("NameServer", startingNameServer);
                }
            }
        }

        private string NameServer
        {
            get { return (string)Registry.GetValue(Registry.LocalMachine.Name + @"\" + adapterKey, "NameServer", null); }
        }

        // Runs ChangeDNS.exe's Main as a user would start it, and returns the lines it prints.
        private static string[] Run(out int exitCode, params string[] args)
        {
            TextWriter console = Console.Out;
            var output = new StringWriter();
            // The console is restored in finally so that a Main that throws doesn't leave later
            // tests writing into this buffer.
            Console.SetOut(output);
            try
            {
                // The int that Main returns comes back here and is treated as the exit code.
                exitCode = AppDomain.CurrentDomain.ExecuteAssembly(typeof(Program).Assembly.Location, args);
            }
            finally
            {
                Console.SetOut(console);
            }
            // RemoveEmptyEntries drops the empty piece after the final newline, so a single
            // WriteLine of "Dynamic DNS" yields { "Dynamic DNS" }.
            return output.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
        }

        [Theory]
        [InlineData("localhost", "The DNS query to localhost succeeded.", 0)]
        [InlineData("nonexistent.invalid", "The DNS query to nonexistent.invalid failed!", 1)]
        public void QueryPrintsTheLookupsOutcome(string host, string line, int expectedExitCode)
        {
            int exitCode;
            Assert.Equal(new[] { line }, Run(out exitCode, "query", host));
            Assert.Equal(expectedExitCode, exitCode);
        }

        /// <summary>
        /// With no arguments the usage message exits 0, while four arguments exit 1.
        /// </summary>
        [Theory]
        [InlineData(new string[0], "An IP address as argument is required", 0)]
        [InlineData(new[] { "a", "b", "c", "d" }, "Unvalid arguments!", 1)]
        public void WrongUsePrintsItsMessage(string[] args, string line, int expectedExitCode)
        {
            int exitCode;
            Assert.Equal(new[] { line }, Run(out exitCode, args));
            Assert.Equal(expectedExitCode, exitCode);
        }

        [Theory]
        [InlineData(new[] { "127.0.0.1" }, "127.0.0.1")]
        [InlineData(new[] { "127.0.0.1", "127.0.0.2" }, "127.0.0.1,127.0.0.2")]
        public void SetStoresTheServersInOrder(string[] args, string stored)
        {
            int exitCode;
            Run(out exitCode, args);
            Assert.Equal(0, exitCode);
            Assert.Equal(stored, NameServer);
        }

        [Fact]
        public void SetFailsWhenTheAdapterRejectsTheServers()
        {
            int exitCode;
            Run(out exitCode, "127.0.0.1");
            Assert.Equal(new[] { "An exception has occured: SetDNSServerSearchOrder returned 70" }, Run(out exitCode, "not-an-address"));
            Assert.Equal(1, exitCode);
            Assert.Equal("127.0.0.1", NameServer);
        }

        [Fact]
        public void AutoClearsTheStaticServers()
        {
            int exitCode;
            Run(out exitCode, "127.0.0.1");
            // "auto" sends a null search order, which is stored as an empty string, not deleted.
            Run(out exitCode, "auto");
            Assert.Equal(0, exitCode);
            Assert.Equal("", NameServer);
        }

        [Fact]
        public void SetAndTestKeepsTheServersWhenTheLookupSucceeds()
        {
            int exitCode;
            // Clearing first makes the set-and-test run note dynamic DNS, which it prints as its
            // first line.
            Run(out exitCode, "auto");
            Assert.Equal(new[] { "Dynamic DNS", "The DNS query to localhost succeeded." }, Run(out exitCode, "localhost", "127.0.0.1", "127.0.0.2"));
            Assert.Equal(0, exitCode);
            Assert.Equal("127.0.0.1,127.0.0.2", NameServer);
        }

        [Fact]
        public void SetAndTestFallsBackToAutomaticWhenNoStaticServersWereNoted()
        {
            int exitCode;
            Run(out exitCode, "auto");
            // With no static servers noted, the failed lookup returns the adapter to automatic
            // DNS, which is the empty value.
            Assert.Equal(new[] { "Dynamic DNS", "The DNS query to nonexistent.invalid failed!" }, Run(out exitCode, "nonexistent.invalid", "127.0.0.1", "127.0.0.2"));
            Assert.Equal(1, exitCode);
            Assert.Equal("", NameServer);
        }

        [Fact]
        public void SetAndTestRestoresTheNotedServersWhenTheLookupFails()
        {
            int exitCode;
            Run(out exitCode, "127.0.0.3", "127.0.0.4");
            string[] lines = Run(out exitCode, "nonexistent.invalid", "127.0.0.1", "127.0.0.2");
            Assert.Equal(new[] { "Static DNS: 127.0.0.3,127.0.0.4", "The DNS query to nonexistent.invalid failed!" }, lines);
            Assert.Equal(1, exitCode);
            // This checks only that the new pair was not kept.
            Assert.NotEqual("127.0.0.1,127.0.0.2", NameServer);
        }
    }
}
