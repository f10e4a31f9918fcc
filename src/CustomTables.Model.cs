/*
 * Maps two metadata tables, Ice.ZDataTable and Ice.ZDataField, to classes that LINQ to SQL can
 * query, and ZDataField rows link to their ZDataTable through DataTableID. Each property marked
 * [Column] takes its column name from the property name, so renaming a property changes the column
 * it reads.
 */
using System.Data.Linq.Mapping;

namespace Brironix.ERPAnalyser.Probe
{
    [Table (Name = "Ice.ZDataTable" )]
    public class ZDataTable
    {
        [Column]
        public string DataTableID { get; set; }

        [Column]
        public string DBTableName { get; set; }

        [Column]
        public string TableType { get; set; }

        [Column]
        public bool SystemFlag { get; set; }
    }

    [Table (Name = "Ice.ZDataField" )]
    public class ZDataField
    {
        [Column]
        public string DataTableID { get; set; }

        [Column]
        public string DBTableName { get; set; }

        [Column]
        public string DBFieldName { get; set; }

        [Column]
        public string DataType { get; set; }

        [Column]
        public string UDFieldLabel { get; set; }

        [Column]
        public string Description { get; set; }

        [Column]
        public bool SystemFlag { get; set; }
    }
}
