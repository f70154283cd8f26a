using System;
using Microsoft.Win32;

namespace LansaTra.AccpacAPI
{
    /// <summary>
    /// Installation settings of the ERP, read once from the registry key
    /// HKEY_LOCAL_MACHINE\SOFTWARE\BackEnd\ERP; the product counts as installed when the key
    /// exists.
    /// </summary>
    public class AccpacConfig
    {
        private const string REGISTRY_KEY = @"SOFTWARE\BackEnd\ERP";

        /// <summary>
        /// The first GetInstance call reads the registry; every later call returns this same
        /// object.
        /// </summary>
        private static AccpacConfig instance;

        public bool IsInstalled { get; private set; }
        public int VersionMajor { get; private set; }
        public int VersionMinor { get; private set; }
        public string SharedDataPath { get; private set; }
        public bool SupportsEnhancedSecurity { get; private set; }
        public bool SupportsIncreasedPasswordComplexity { get; private set; }

        public static AccpacConfig GetInstance()
        {
            if (instance == null)
            {
                instance = new AccpacConfig();
            }
            return instance;
        }

        private AccpacConfig()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(REGISTRY_KEY))
            {
                if (key == null)
                {
                    // Without the key every property keeps its default: not installed, version
                    // 0.0, a null shared data path and both flags false.
                    return;
                }

                this.IsInstalled = true;

                // Version is "major.minor", e.g. "7.1".
                string[] version = Convert.ToString(key.GetValue("Version", String.Empty)).Split('.');
                // A missing value reads as "", which splits into one empty part, so the version
                // stays 0.0. "7" gives 7.0, and parts after the second, as in "7.1.2", are
                // ignored.
                int number;
                if (int.TryParse(version[0], out number))
                {
                    this.VersionMajor = number;
                }
                if (version.Length > 1 && int.TryParse(version[1], out number))
                {
                    this.VersionMinor = number;
                }

                this.SharedDataPath = Convert.ToString(key.GetValue("SharedData", String.Empty));
                // A missing value defaults to 0 (false); any nonzero number counts as true.
                this.SupportsEnhancedSecurity = Convert.ToInt32(key.GetValue("EnhancedSecurity", 0)) != 0;
                this.SupportsIncreasedPasswordComplexity = Convert.ToInt32(key.GetValue("IncreasedPasswordComplexity", 0)) != 0;
            }
        }
    }
}
