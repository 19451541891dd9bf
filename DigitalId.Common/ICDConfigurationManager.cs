/*
 * Holds one process-wide INI configuration loaded through Microsoft.Extensions.Configuration and
 * offers typed lookups over it. Init must run before any getter, since they all read the static
 * Configuration field and would throw while it is null. Load and reload failures are not thrown
 * but recorded in InvalidIniFile and ParserException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Configuration;

namespace DigitalId.Common
{
    public class ICDConfigurationManager
    {
        private static IConfiguration Configuration;
        private static IConfigurationBuilder Builder;
        private static string IniFileName;
        /// <summary>
        /// Set on each failed load or reload and cleared on success, while ParserException keeps
        /// the last error even after a later success.
        /// </summary>
        public static bool InvalidIniFile = false;
        public static Exception ParserException = null;

        public static void Init(string iniFileName)
        {
            IniFileName = iniFileName;
            InitializeConfigurationManager();
        }

        private static void InitializeConfigurationManager()
        {
            try
            {
                Builder = new ConfigurationBuilder().AddIniFile(IniFileName);
                Configuration = Builder.Build();
                InvalidIniFile = false;
            }
            catch (Exception ex)
            {
                InvalidIniFile = true;
                ParserException = ex;
            }
        }

        public static bool ReloadICDConfigurations()
        {
            try
            {
                // Configuration is assigned only after Build succeeds, so a failed reload keeps
                // serving the previously loaded values.
                Builder = new ConfigurationBuilder().AddIniFile(IniFileName);
                Configuration = Builder.Build();
                InvalidIniFile = false;
                return true;
            }
            catch (Exception ex)
            {
                InvalidIniFile = true;
                ParserException = ex;
                return false;
            }
        }

        public static string GetValue(string key)
        {
            // Keys may be colon paths such as Section:Key; a missing key returns null.
            return Configuration.GetSection(key).Value;
        }

        public static string GetValueFromSection(string section, string key)
        {
            return Configuration.GetSection(section)[key];
        }

        public static string GetValueOrDefault(string section, string key, string defaultValue)
        {
            return Configuration.GetSection(section)[key] ?? defaultValue;
        }

        public static int GetValueOrDefault(string section, string key, int defaultValue)
        {
            // A missing or unparsable value gives the default: "42" yields 42, while "abc" yields
            // the default.
            return Configuration.GetSection(section)[key] == null ? defaultValue : (!int.TryParse(Configuration.GetSection(section)[key], out var val) ? defaultValue : val);
        }


        public static bool GetValueOrDefault(string section, string key, bool defaultValue)
        {
            // bool.TryParse accepts true or false in any letter case, so a value like 1 or yes
            // falls back to the default.
            return Configuration.GetSection(section)[key] == null ? defaultValue : (!bool.TryParse(Configuration.GetSection(section)[key], out var val) ? defaultValue : val);
        }

        public static IEnumerable<string> GetArray(string key)
        {
            return Configuration.GetSection(key).GetChildren().Select(a => a.Value);
        }

        public static IEnumerable<string> GetArrayFromSection(string section, string key)
        {
            // Joins section and key with a colon and returns each child's value, so INI keys such
            // as Key:0 and Key:1 under the section form the array.
            return Configuration.GetSection(section + ":" + key).GetChildren().Select(a => a.Value);
        }

        public static IConfigurationSection GetSection(string key)
        {
            return Configuration.GetSection(key);
        }
    }
}
