using System;
using System.IO;
using System.Reflection;
using LansaTra.AccpacAPI;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LansaTra.AccpacAPI.Tests
{
    /// <summary>
    /// Points Mono's registry and the a4wapi stand-in at temporary folders, and writes the ERP's
    /// registry key for a test. Tests run one at a time: they share the registry, the environment
    /// and AccpacConfig's one instance.
    /// </summary>
    internal static class TestEnvironment
    {
        private const string ErpKey = @"SOFTWARE\BackEnd\ERP";

        private static readonly string Root = Path.Combine(Path.GetTempPath(), "accpacapi-tests-" + Guid.NewGuid().ToString("N"));

        static TestEnvironment()
        {
            // Mono reads this before its first registry use.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
        }

        /// <summary>
        /// Writes the ERP key and gives the stand-in a new, empty data folder, which it returns.
        /// </summary>
        public static string Install(string version, bool enhancedSecurity = true, bool increasedComplexity = false)
        {
            string data = Path.Combine(Root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(data);
            Environment.SetEnvironmentVariable("A4WAPI_DATA", data);
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(ErpKey))
            {
                key.SetValue("Version", version);
                key.SetValue("SharedData", data);
                key.SetValue("EnhancedSecurity", enhancedSecurity ? 1 : 0, RegistryValueKind.DWord);
                key.SetValue("IncreasedPasswordComplexity", increasedComplexity ? 1 : 0, RegistryValueKind.DWord);
            }
            ReadConfigAgain();
            return data;
        }

        public static void Uninstall()
        {
            Registry.LocalMachine.DeleteSubKeyTree(ErpKey, false);
            ReadConfigAgain();
        }

        public static void WriteSystemDSN(string name, string server)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\ODBC\ODBC.INI\" + name))
            {
                key.SetValue("Server", server);
            }
        }

        /// <summary>
        /// Writes the stand-in's users file of the current data folder, a line a user.
        /// </summary>
        public static void WriteUsers(params string[] lines)
        {
            File.WriteAllLines(Path.Combine(Environment.GetEnvironmentVariable("A4WAPI_DATA"), "users"), lines);
        }

        // AccpacConfig reads the registry once; a test that changes the key drops that reading.
        private static void ReadConfigAgain()
        {
            typeof(AccpacConfig).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }
    }
}
