/*
 * Builds a DatabaseAnalysisData from the metadata tables in three passes: custom tables of type
 * "DB" with their fields, user-defined tables ending in _UD with their fields, and system fields
 * whose names follow a fixed numbered pattern. Each query is run once with ToList, and the
 * in-memory rows then feed the projections. The table lists from the first two passes are joined,
 * custom before user-defined, and so are their column lists.
 */
using System;
using System.Collections.Generic;
using System.Data.Linq;
using System.Linq;
using Brironix.ERPAnalyser.Core;

namespace Brironix.ERPAnalyser.Probe
{
    [ProbeScript ("CustomTables")]
    public class CustomTablesScript : ProbeScript <DatabaseAnalysisData>
    {
        public override DatabaseAnalysisData Run()
        {
            var dataTables = Db.GetTable <ZDataTable>();
            var dataFields = Db.GetTable <ZDataField>();

            // Keeps non-system tables of type "DB" whose name is not shared by any system-flagged
            // table, so a name that appears as both system and non-system is dropped. Because this
            // is an inner join, a table with no fields yields no row and so no table entry.
            var customTableData = from table in dataTables
                join field in dataFields on table.DataTableID equals field.DataTableID
                where table.TableType == "DB"
                where table.SystemFlag == false
                where !( from tab in dataTables where tab.SystemFlag select tab.DBTableName ).Contains( table.DBTableName )
                select new { Table = table, Field = field };
            var customTableRows = customTableData.ToList();

            var customTables = customTableRows
                    .Select( data => data.Table.DBTableName )
                    .Distinct()
                    .Select( tableName => new CustomTable { DBTableName = tableName, UserDefinedTable = false } )
                    .ToList();

            // One column can appear in several rows. Sorting by table, column and description
            // length before DistinctBy keeps, for each table and column pair, the row with the
            // shortest description. For example, the descriptions "Qty" and "Quantity" for one
            // column leave "Qty".
            var customTableColumns = customTableRows
                    .Select( data => new CustomColumn
                    {
                        DBTableName = data.Field.DBTableName,
                        ColumnName = data.Field.DBFieldName,
                        DataType = data.Field.DataType,
                        Description = data.Field.Description
                    } )
                    .OrderBy( column => column.DBTableName )
                    .ThenBy( column => column.ColumnName )
                    .ThenBy( column => column.Description.Length )
                    .DistinctBy( column => new { column.DBTableName, column.ColumnName } )
                    .ToList();


            // Has the same shape as the custom query but is limited to type "UD" tables whose name
            // ends in _UD, and it leaves out the three field names listed here.
            var udTableData = from table in dataTables
                            from field in dataFields
                            where table.DataTableID == field.DataTableID
                            where table.TableType == "UD" && table.DBTableName.EndsWith("_UD")
                            where table.SystemFlag == false
                            where field.DBFieldName != "SysRowID" && field.DBFieldName != "ForeignSysRowID"
                            where field.DBFieldName != "UD_SysRevID"
                              select new { Table = table, Field = field };
           
            var udTableRows = udTableData.ToList();

            var udTables = udTableRows
                    .Select( data => data.Table.DBTableName )
                    .Distinct()
                    .Select( tableName => new CustomTable { DBTableName = tableName, UserDefinedTable = true } )
                    .ToList();

            // Unlike the custom columns these are not deduplicated, so repeated rows give repeated
            // columns.
            var udTableColumns = udTableRows
                    .Select( data => new CustomColumn
                    {
                        DBTableName = data.Field.DBTableName,
                        ColumnName = data.Field.DBFieldName,
                        DataType = data.Field.DataType,
                        Description = data.Field.Description
                    } )
                    .ToList();
            

            // Picks system-flagged fields with a non-empty label whose name is one of the
            // generated UDColumnNames.
            IEnumerable<ZDataField> udFieldData = from field in dataFields
                                      where field.UDFieldLabel != ""
                                      where field.SystemFlag == true
                                      where this.UDColumnNames.Contains(field.DBFieldName)
                               select field;
            udFieldData = udFieldData.ToList();


            // The field's label, not its Description, becomes the column description here.
            var udColumns = udFieldData
                    .Select(field => new UDColumn
                    {
                        DBTableName = field.DBTableName,
                        ColumnName = field.DBFieldName,
                        DataType = field.DataType,
                        Description = field.UDFieldLabel
                    }).ToList();

            return new DatabaseAnalysisData
            {
                CustomTables = customTables.Concat(udTables).ToList(),
                CustomColumns = customTableColumns.Concat(udTableColumns).ToList(),
                UDColumns = udColumns
            };
        }

        /// <summary>
        /// Holds 100 names, five prefixes each followed by 1 to 20 padded to two digits: "Number"
        /// with 1 gives "Number01", and "Date" with 20 gives "Date20".
        /// </summary>
        private List<string> UDColumnNames { get; } 
            = new string[] { "Number", "ShortChar", "Character", "Date", "CheckBox" }
                .SelectMany( type => Enumerable.Range( 1, 20 ).Select( n => type + n.ToString().PadLeft( 2, '0' ) ) )
                .ToList();

    }
}
