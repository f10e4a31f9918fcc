using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Linq;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using Brironix.ERPAnalyser.Probe;
using Newtonsoft.Json;

namespace Brironix.ERPAnalyser.Core
{
    public static class Utils
    {
        /// <summary>
        /// Runs the embedded script and returns the text of all its result rows joined, as SQL
        /// Server splits FOR XML output over several rows.
        /// </summary>
        public static string ExecuteSQLScript(string connectionString, string scriptName)
        {
            return string.Concat(ExecuteSQLScriptIntoTable(connectionString, scriptName).Rows.Cast<DataRow>().Select(row => row[0]));
        }

        public static DataTable ExecuteSQLScriptIntoTable(string connectionString, string scriptName)
        {
            return QueryIntoTable(connectionString, ReadScript(scriptName));
        }

        /// <summary>
        /// Returns the query's rows as a JSON array of objects.
        /// </summary>
        public static string ExecuteSQLQuery(string connectionString, string query)
        {
            return JsonConvert.SerializeObject(QueryIntoTable(connectionString, query));
        }

        private static DataTable QueryIntoTable(string connectionString, string query)
        {
            var table = new DataTable();
            using (var connection = new SqlConnection(connectionString))
            using (var command = new SqlCommand(query, connection))
            {
                connection.Open();
                using (var reader = command.ExecuteReader())
                    table.Load(reader);
            }

            return table;
        }

        private static string ReadScript(string scriptName)
        {
            using (var stream = typeof(Utils).Assembly.GetManifestResourceStream(scriptName))
            {
                if (stream == null)
                    throw new ArgumentException($"No SQL script named {scriptName}.");
                using (var reader = new StreamReader(stream))
                    return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Runs the ProbeScript class named by its [ProbeScript] attribute on the current
        /// environment's database. Where the script cannot run, the failure is logged and an empty
        /// result returned, so the rest of the analysis still completes.
        /// </summary>
        public static T RunProbeScript<T>(string name) where T : new()
        {
            var scriptType = typeof(Utils).Assembly.GetTypes().Single(t => typeof(ProbeScript<T>).IsAssignableFrom(t) && t.GetCustomAttribute<ProbeScriptAttribute>()?.Name == name);
            try
            {
                using (var db = new DataContext(Settings.Current.CurrentEnvironment.SQLDefaultConnectionString))
                {
                    var script = (ProbeScript<T>)Activator.CreateInstance(scriptType);
                    script.Db = db;
                    return script.Run();
                }
            }
            catch (Exception ex)
            {
                Logger.LogInformation($"RunProbeScript({name}) Exception : ", ex);
                return new T();
            }
        }

        /// <summary>
        /// The DBTableName of every data dictionary table whose SystemFlag is set.
        /// </summary>
        public static List<string> GetSystemTables()
        {
            using (var db = new DataContext(Settings.Current.CurrentEnvironment.SQLDefaultConnectionString))
            {
                return db.GetTable<ZDataTable>().Where(t => t.SystemFlag).Select(t => t.DBTableName).ToList();
            }
        }

        /// <summary>
        /// Keeps the exception's stack trace when it is thrown again.
        /// </summary>
        public static void PreserveStackTrace(Exception ex)
        {
            typeof(Exception).GetMethod("InternalPreserveStackTrace", BindingFlags.Instance | BindingFlags.NonPublic)?.Invoke(ex, null);
        }

        public static string MakeValidFileName(string name)
        {
            return string.Join("_", name.Split(Path.GetInvalidFileNameChars()));
        }

        /// <summary>
        /// Counts the lines of a text; a final line break does not start another line.
        /// </summary>
        public static int CountLines(string text)
        {
            return text.TrimEnd('\r', '\n').Split('\n').Length;
        }
    }
}
