/*
 * Carries the rows that the CustomTables probe script reads from the data dictionary. These
 * CustomTable and CustomColumn types are separate from the Schema types of the same names.
 */
using System.Collections.Generic;

namespace Brironix.ERPAnalyser.Probe
{
    /// <summary>
    /// What the CustomTables probe script reads from the data dictionary.
    /// </summary>
    public class DatabaseAnalysisData
    {
        public List<CustomTable> CustomTables { get; set; } = new List<CustomTable>();
        public List<CustomColumn> CustomColumns { get; set; } = new List<CustomColumn>();
        public List<UDColumn> UDColumns { get; set; } = new List<UDColumn>();
    }

    public class CustomTable
    {
        public string DBTableName { get; set; }
        public bool UserDefinedTable { get; set; }
    }

    public class CustomColumn
    {
        public string DBTableName { get; set; }
        public string ColumnName { get; set; }
        public string DataType { get; set; }
        public string Description { get; set; }
    }

    /// <summary>
    /// Adds no members; the type exists only to keep UD columns in their own list.
    /// </summary>
    public class UDColumn : CustomColumn
    {
    }
}
