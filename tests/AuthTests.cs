/*
 * xUnit tests for SeriesAuth's trial counter and key checks, and for the program's licence
 * command-line switches. xUnit creates a new instance for each test, so the constructor runs
 * before every test and the trial starts at 3. RunSwitch invokes the assembly's entry point
 * directly and reads the file that switch is expected to write next to the test binaries.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace PureCleaner.Tests
{
    /// <summary>
    /// Trial counter, activation and the licence command-line switches. The licence file lies in
    /// the test run's own HOME (tests/run.sh); each test starts without one.
    /// </summary>
    public class AuthTests
    {
        public AuthTests()
        {
            if (File.Exists(SeriesAuth.LicenseFile)) File.Delete(SeriesAuth.LicenseFile);
        }

        private static string RunSwitch(string output, params string[] args)
        {
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, output);
            // Deleting the file first keeps a leftover from an earlier run from passing the test;
            // if the switch writes nothing, ReadAllText throws and the test fails.
            if (File.Exists(file)) File.Delete(file);
            // The object array wraps args as the single string[] argument of the entry point.
            typeof(MainForm).Assembly.EntryPoint.Invoke(null, new object[] { args });
            return File.ReadAllText(file);
        }

        [Fact]
        public void ThreeFreeCleansThenTheTrialRefuses()
        {
            Assert.Equal(3, SeriesAuth.GetTrialRemaining());
            int left;
            // Each consume succeeds and reports what is left: 2, then 1, then 0. A fourth call is
            // refused and the count stays at 0.
            for (int expected = 2; expected >= 0; expected--)
            {
                Assert.True(SeriesAuth.ConsumeTrial(out left));
                Assert.Equal(expected, left);
            }
            Assert.False(SeriesAuth.ConsumeTrial(out left));
            Assert.Equal(0, SeriesAuth.GetTrialRemaining());
        }

        [Fact]
        public void UnsignedKeysAreRefused()
        {
            // Covers prefixed keys, a bare code and an empty string; none may activate or create
            // the licence file.
            foreach (string key in new[] { "XG-QWxhZGRpbjpvcGVuIHNlc2FtZQ", "LG-YWJjAHh5eg", "ABC-123", "" })
            {
                bool ok;
                SeriesAuth.Activate(key, out ok);
                Assert.False(ok);
            }
            string machine; SeriesAuth.LicenseInfo info;
            Assert.False(SeriesAuth.CheckActivated(out machine, out info));
            Assert.False(File.Exists(SeriesAuth.LicenseFile));
        }

        [Fact]
        public void SelfTestWritesFourOkLines()
        {
            string text = RunSwitch("auth_selftest.txt", "--authselftest");
            // Counts lines ending in =OK with either a Unix or a Windows line ending.
            Assert.Equal(4, Regex.Matches(text, "=OK\r?\n").Count);
            Assert.DoesNotContain("FAIL", text);
        }

        [Fact]
        public void MachineDumpWritesTheMachineCode()
        {
            string text = RunSwitch("machinedump.txt", "--machinedump");
            // Allows an optional BOM, then exactly three groups of four upper-case hex digits with
            // nothing after them, so the text must end with GetMachineCode's own result.
            Assert.Matches("^\uFEFF?MACHINE_CODE=[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}$", text);
            Assert.EndsWith(SeriesAuth.GetMachineCode(), text);
        }

        [Fact]
        public void ActivationSimulationRefusesABadCode()
        {
            string text = RunSwitch("auth_sim.txt", "--authsim", "XG-QWxhZGRpbjpvcGVuIHNlc2FtZQ");
            Assert.Contains("SIM-CODE-LEN=29", text);
            Assert.Contains("SIM-ACTIVATE=False", text);
            Assert.Contains("SIM-CHECK-ACTIVATED=False", text);
            // A refused activation leaves the trial count untouched at 3.
            Assert.Contains("SIM-TRIAL-AFTER-ACTIVATE=3", text);
        }
    }
}
