/*
 * Describes a custom table for the report, with its type, row count and columns.
 * ConvertStringToColumnType turns a data dictionary type name into one of the coarse column types
 * used here.
 */
using System.Collections.Generic;

namespace Brironix.ERPAnalyser.Schema
{
    /// <summary>
    /// The SQL Server test expects CustomerRebate as BaseBrironixTable, ImportStaging as
    /// UnknownBaseTable, the _UD tables as UserDefined, and OrderHed and Customer as
    /// UserDefinedExtension.
    /// </summary>
    public enum CustomTableType
    {
        BaseBrironixTable,
        UnknownBaseTable,
        UserDefined,
        UserDefinedExtension
    }

    public enum CustomColumnType
    {
        Unknown,
        String,
        Integer,
        Decimal,
        Date,
        Boolean
    }

    public class CustomTable
    {
        public string SchemaName { get; set; }
        public string Name { get; set; }
        public int RowCount { get; set; }
        public CustomTableType TableType { get; set; }
        public bool Compatible { get; set; }
        public List<CustomColumn> Columns { get; set; } = new List<CustomColumn>();
    }

    public class CustomColumn
    {
        public string ColumnName { get; set; }
        public CustomColumnType ColumnType { get; set; }
        public string Description { get; set; }

        /// <summary>
        /// Maps a data dictionary type name, ignoring case, to its column type; other names give
        /// Unknown.
        /// </summary>
        public static CustomColumnType ConvertStringToColumnType(string dataType)
        {
            // A null type becomes null here and falls to Unknown. Case is folded first, so
            // "NVarChar" becomes "nvarchar" and gives String.
            switch (dataType?.ToLowerInvariant())
            {
                case "nvarchar":
                case "varchar":
                case "nchar":
                case "char":
                // Names such as character, and logical below, share a case with the SQL type
                // names, so either naming maps to the same type.
                case "character":
                    return CustomColumnType.String;
                case "int":
                case "integer":
                case "bigint":
                case "smallint":
                case "tinyint":
                    return CustomColumnType.Integer;
                case "decimal":
                case "numeric":
                case "float":
                    return CustomColumnType.Decimal;
                case "date":
                case "datetime":
                    return CustomColumnType.Date;
                case "bit":
                case "logical":
                    return CustomColumnType.Boolean;
                default:
                    return CustomColumnType.Unknown;
            }
        }
    }
}
