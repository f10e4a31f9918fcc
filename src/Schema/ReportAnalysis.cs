/*
 * Holds the report tree that every probe writes into. Each nested object starts filled, so probes
 * can set fields without first creating their parents. The whole tree is serialized as JSON at the
 * end.
 */
using System;
using System.Collections.Generic;

namespace Brironix.ERPAnalyser.Schema
{
    /// <summary>
    /// The report that the probes fill; the start writes it out as JSON.
    /// </summary>
    public class ReportAnalysis
    {
        public EnvironmentAnalysis Environment { get; set; } = new EnvironmentAnalysis();
        public CustomAnalysis Custom { get; set; } = new CustomAnalysis();
    }

    public class EnvironmentAnalysis
    {
        public SoftwareAndPlatform SoftwareAndPlatform { get; set; } = new SoftwareAndPlatform();
    }

    public class SoftwareAndPlatform
    {
        public string Name { get; set; }
        public string DatabaseName { get; set; }
        public string DatabaseType { get; set; }
        public bool Unicode { get; set; }
        public string SQLEdition { get; set; }
        public string SQLServerName { get; set; }
        public string SQLVersion { get; set; }
        /// <summary>
        /// Stays null when no backup date is found; the Progress test removes the backup line from
        /// the sample and expects null.
        /// </summary>
        public DateTime? LastFullDBBackup { get; set; }
        public DateTime? LastDBSHBackup { get; set; }
        public string ProPath { get; set; }
        public string Configurationfile { get; set; }
        /// <summary>
        /// The Progress test expects the total to be table plus index, for example 3624.41165 +
        /// 1241.2305 = 4865.64215.
        /// </summary>
        public decimal DatabaseTableSizeMB { get; set; }
        public decimal DatabaseIndexSizeMB { get; set; }
        public decimal DatabaseTotalSizeMB { get; set; }
        /// <summary>
        /// Null until a probe sets it. The SQL Server test expects 25 entries, ordered from
        /// smallest to largest by table size plus index size.
        /// </summary>
        public DatabaseTable[] TopLargestTables { get; set; }
    }

    public class DatabaseTable
    {
        public string SchemaName { get; set; }
        public string TableName { get; set; }
        public decimal TableSizeMB { get; set; }
        public decimal IndexSizeMB { get; set; }
        public int Rows { get; set; }
    }

    public class CustomAnalysis
    {
        public List<CustomTable> CustomTables { get; set; } = new List<CustomTable>();
        public List<SQLView> SQLViews { get; set; } = new List<SQLView>();
        public List<SQLStoredProcedure> SQLStoredProcedures { get; set; } = new List<SQLStoredProcedure>();
    }
}
