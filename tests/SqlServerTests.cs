/*
 * Runs the probes against the server started by SqlServerStandIn from stubs/sqlserver/erp.json and
 * checks the report. The tests cover platform details, backups, sizes, the largest tables, custom
 * tables and columns, and the written view and procedure files. They also cover the CustomTables
 * probe script, login permissions and the pre-E10 case.
 */
using System;
using System.IO;
using System.Linq;
using Brironix.ERPAnalyser.Core;
using Brironix.ERPAnalyser.Probe;
using Brironix.ERPAnalyser.Schema;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Brironix.ERPAnalyser.Tests
{
    /// <summary>
    /// IClassFixture makes xUnit start one server for the whole class and dispose of it after the
    /// last test.
    /// </summary>
    public class SqlServerTests : IClassFixture<SqlServerStandIn>
    {
        private readonly SqlServerStandIn _standIn;

        public SqlServerTests(SqlServerStandIn standIn)
        {
            _standIn = standIn;
            // Settings are reloaded for each test, so a change such as IsPreE10 in one test does
            // not carry into the next.
            Settings.Current = standIn.LoadSettings();
        }

        [Fact]
        public void DatabaseAnalysisFillsTheReportFromTheServer()
        {
            var platform = Program.RunProbes().Environment.SoftwareAndPlatform;

            Assert.Equal("Developer Edition (64-bit)", platform.SQLEdition);
            Assert.Equal("ERPSQL01", platform.SQLServerName);
            Assert.Equal("Microsoft SQL Server 2019 (RTM)", platform.SQLVersion);
            // the newest full backup; the later log backup does not count
            Assert.Equal(new DateTime(2026, 11, 29, 23, 10, 5), platform.LastFullDBBackup);
            // Outside a pre-E10 environment, no DBSH backup date is set.
            Assert.Null(platform.LastDBSHBackup);
            Assert.Equal("ERP", platform.DatabaseName);
            Assert.Equal("SqlServer", platform.DatabaseType);
            Assert.Equal("Production", platform.Name);
            // The total is table plus index: 19707.20 + 8745.20 = 28452.40.
            Assert.Equal(19707.20m, platform.DatabaseTableSizeMB);
            Assert.Equal(8745.20m, platform.DatabaseIndexSizeMB);
            Assert.Equal(28452.40m, platform.DatabaseTotalSizeMB);
        }

        [Fact]
        public void LargestTablesAreTheTopTwentyFiveFromSmallestToLargest()
        {
            var tables = Program.RunProbes().Environment.SoftwareAndPlatform.TopLargestTables;

            Assert.Equal(25, tables.Length);
            Assert.Equal("ImportStaging", tables[0].TableName);
            Assert.Equal("GLJrnDtl", tables[24].TableName);
            // Checks the order directly: ascending by table size plus index size.
            Assert.Equal(tables.OrderBy(t => t.TableSizeMB + t.IndexSizeMB).Select(t => t.TableName), tables.Select(t => t.TableName));
            // These two tables are expected to fall outside the 25 that are kept.
            Assert.DoesNotContain(tables, t => t.TableName == "Vendor" || t.TableName == "CustomerRebate");
            var part = tables.Single(t => t.TableName == "Part");
            Assert.Equal(new object[] { "Erp", 413.75m, 120.75m, 52000 }, new object[] { part.SchemaName, part.TableSizeMB, part.IndexSizeMB, part.Rows });
        }

        [Fact]
        public void CustomTablesAreClassifiedByTheDataDictionary()
        {
            var tables = Program.RunProbes().Custom.CustomTables;

            // Order matters here, because tables[2] and tables[4] below index into this sequence.
            Assert.Equal(new[] { "CustomerRebate:BaseBrironixTable", "ImportStaging:UnknownBaseTable", "Customer_UD:UserDefined", "OrderHed_UD:UserDefined", "OrderHed:UserDefinedExtension", "Customer:UserDefinedExtension" },
                tables.Select(t => t.Name + ":" + t.TableType));
            Assert.Equal(1240, tables[0].RowCount);
            Assert.Equal(new[] { "CreditScore_c:Integer", "KeyAccount_c:Boolean" }, tables[2].Columns.Select(c => c.ColumnName + ":" + c.ColumnType));
            // Data dictionary types map to Decimal and String here, and each description is
            // carried over.
            Assert.Equal(new[] { "Number01:Decimal:Freight Weight", "ShortChar01:String:Route Code" }, tables[4].Columns.Select(c => c.ColumnName + ":" + c.ColumnType + ":" + c.Description));
            Assert.True(tables[4].Compatible);
        }

        [Fact]
        public void ViewsAndProceduresAreWrittenOutAndMeasured()
        {
            var custom = Program.RunProbes().Custom;

            var view = custom.SQLViews.Single(v => v.Name == "vw_OpenOrders");
            // Definition files go under BackupDataDirectory, in a folder named after the category,
            // as schema_name.sql.
            Assert.Equal(Path.Combine(Settings.Current.BackupDataDirectory, "SQLViews", "dbo_vw_OpenOrders.sql"), view.Definition.FilePath);
            Assert.Contains("AND d.OrderQty > 0", File.ReadAllText(view.Definition.FilePath));
            Assert.Equal(11, view.LinesOfCode);
            // 7 keyword matches (case, 3 joins, where, group by, having) * 11 lines / 25
            Assert.Equal(3, view.Complexity);
            Assert.Equal(0, custom.SQLViews.Single(v => v.Name == "vw_Customers").Complexity);
            var empty = custom.SQLViews.Single(v => v.Name == "vw_Broken");
            // A view with no readable definition still gets a FileAsset, but its path is null and
            // its line count is 0.
            Assert.Null(empty.Definition.FilePath);
            Assert.Equal(0, empty.LinesOfCode);

            var procedure = custom.SQLStoredProcedures.Single(p => p.Name == "usp_RecalcRebates");
            Assert.Equal(Path.Combine(Settings.Current.BackupDataDirectory, "SQLStoredProcedures", "Erp_usp_RecalcRebates.sql"), procedure.Definition.FilePath);
            Assert.Equal(CloudFolderCategoryType.SQLStoredProcedure, procedure.Definition.Category);
            Assert.Equal(2, procedure.LinesOfCode);
            Assert.Equal(2, custom.SQLStoredProcedures.Count);
        }

        [Fact]
        public void CustomTablesScriptReadsTheDataDictionary()
        {
            // Calls the script directly by its attribute name, not through a probe, to check the
            // raw rows it returns.
            var data = Utils.RunProbeScript<DatabaseAnalysisData>("CustomTables");

            // "Part" has a system row too, so its non-system row is left out
            Assert.Equal(new[] { "CustomerRebate:False", "Customer_UD:True", "OrderHed_UD:True" }, data.CustomTables.Select(t => t.DBTableName + ":" + t.UserDefinedTable));
            // the field listed twice keeps its shortest description
            Assert.Equal(new[] { "Amount:Amount", "RebateID:Rebate identifier", "ValidFrom:Valid from" },
                data.CustomColumns.Where(c => c.DBTableName == "CustomerRebate").Select(c => c.ColumnName + ":" + c.Description));
            // The names are sorted before comparing, because the script's order for these columns
            // is not asserted.
            Assert.Equal(new[] { "CreditScore_c", "KeyAccount_c", "Route_c" }, data.CustomColumns.Where(c => c.DBTableName.EndsWith("_UD")).Select(c => c.ColumnName).OrderBy(n => n));
            Assert.Equal(new[] { "Customer.CheckBox01", "OrderHed.Number01", "OrderHed.ShortChar01" }, data.UDColumns.Select(c => c.DBTableName + "." + c.ColumnName).OrderBy(n => n));
        }

        [Fact]
        public void PermissionDetailsAreThoseOfTheConnectionsLogin()
        {
            // The probe's constructor is not public, so CreateInstance is told to accept
            // non-public constructors.
            var probe = (DatabaseAnalysisProbe)Activator.CreateInstance(typeof(DatabaseAnalysisProbe), true);

            // Expects a JSON array with one object per row of the login details.
            Assert.Equal("[{\"LoginName\":\"analyser\",\"LoginType\":\"SQL_LOGIN\",\"DefaultDBName\":\"ERP\",\"ServerRole\":\"sysadmin\"}]", probe.GetPermissionDetailsForUser());
        }

        [Fact]
        public void TablesThatCannotBeReadStopTheAnalysis()
        {
            // Copies the sample data with an empty tables array into the output folder and serves
            // it from a second server on its own port. With that data, the test expects RunProbes
            // to throw a NullReferenceException whose message is "Unable to Retrieve DB Info.".
            var data = JObject.Parse(File.ReadAllText(Path.Combine(StandIns.Root, "stubs", "sqlserver", "erp.json")));
            data["tables"] = new JArray();
            var dataFile = Path.Combine(Directory.CreateDirectory(Settings.Current.BackupDataDirectory).FullName, "no-tables.json");
            File.WriteAllText(dataFile, data.ToString());

            using (var standIn = new SqlServerStandIn(dataFile))
            {
                // Settings now point at the second server. The next test's constructor loads
                // settings for the class fixture's server again.
                Settings.Current = standIn.LoadSettings();
                Assert.Equal("Unable to Retrieve DB Info.", Assert.Throws<NullReferenceException>(() => Program.RunProbes()).Message);
            }
        }

        [Fact]
        public void PreE10SqlServerTakesTheProgressBackupDateAsDBSHBackup()
        {
            // Set on this test's own settings object, which the next test's constructor replaces.
            Settings.Current.CurrentEnvironment.IsPreE10 = true;

            var platform = Program.RunProbes().Environment.SoftwareAndPlatform;

            Assert.Equal(new DateTime(2026, 11, 29, 23, 10, 5), platform.LastFullDBBackup);
            // The DBSH date equals the full backup date that the Progress test expects. It is read
            // through the OpenEdgeDBPath that StandIns.LoadSettings points at the Progress sample.
            Assert.Equal(new DateTime(2026, 12, 6, 23, 30, 2), platform.LastDBSHBackup);
        }
    }
}
