/*
 * Holds the analyser's settings as JSON-bound properties. One process-wide instance in
 * Settings.Current is read by the probes and helpers and replaced by the tests before each run.
 */
using System.IO;
using Newtonsoft.Json;

namespace Brironix.ERPAnalyser.Core
{
    public enum AppServerDBType
    {
        Progress,
        Sql2000,
        SqlServer
    }

    /// <summary>
    /// The analyser's settings, read by the start from a JSON file into Current.
    /// </summary>
    public class Settings
    {
        public static Settings Current { get; set; }

        public string BackupDataDirectory { get; set; }

        /// <summary>
        /// Starts filled, so a JSON file without a CurrentEnvironment key still yields an object to
        /// read.
        /// </summary>
        public EnvironmentSettings CurrentEnvironment { get; set; } = new EnvironmentSettings();

        public static Settings Load(string fileName)
        {
            return JsonConvert.DeserializeObject<Settings>(File.ReadAllText(fileName));
        }
    }

    public class EnvironmentSettings
    {
        /// <summary>
        /// Newtonsoft reads an enum value from either its number or its name.
        /// </summary>
        public AppServerDBType DBType { get; set; }
        public string SQLDefaultConnectionString { get; set; }
        public string DatabaseName { get; set; }
        public string EnvironmentName { get; set; }
        public bool IsPreE10 { get; set; }
        public string ProPath { get; set; }
        public string ProPFPath { get; set; }
        public string OpenEdgeDBPath { get; set; }
    }
}
