/*
 * Describes a table with its row count, data and index sizes in megabytes, and a custom flag.
 */
namespace Brironix.ERPAnalyser.Probe
{
    public class DBTable : DBObjectInfo
    {
        public int Records { get; set; }
        public decimal TableSizeMB { get; set; }
        public decimal IndexSizeMB { get; set; }
        public bool Custom { get; set; }
        /// <summary>
        /// Computed on each read, so 10 MB of data plus 2.5 MB of index gives 12.5.
        /// </summary>
        public decimal TotalSizeMB => TableSizeMB + IndexSizeMB;

        public int LinesOfCode { get; set; }
        public string DefinitionFile { get; set; }
    }
}
