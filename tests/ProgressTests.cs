using System;
using System.IO;
using System.Linq;
using Brironix.ERPAnalyser.Core;
using Brironix.ERPAnalyser.Probe;
using Xunit;

namespace Brironix.ERPAnalyser.Tests
{
    public class ProgressTests
    {
        public ProgressTests()
        {
            Settings.Current = StandIns.LoadSettings("progress");
        }

        [Fact]
        public void DatabaseAnalysisReadsDbanalysAndDescribe()
        {
            var report = Program.RunProbes();
            var platform = report.Environment.SoftwareAndPlatform;

            Assert.Equal(new DateTime(2026, 12, 6, 23, 30, 2), platform.LastFullDBBackup);
            Assert.Equal("/data/erp/code,/data/erp/code/custom,/usr/dlc/tty", platform.ProPath);
            Assert.Equal("/data/erp/config/erp.pf", platform.Configurationfile);
            Assert.Equal("Progress", platform.DatabaseType);
            // B, K, M and G sizes; a name alone on its line; "order" seen again in a later area is updated
            Assert.Equal(new[] { "sys-config 12 0.00095 0", "order 112500 0.8107 0", "customer-shipping-instructions 5120 2.1 0", "customer 18250 3.9 1.0305", "invoice 79000 17.6 0", "orderline 412000 1200.0 140.2", "order-history 2450000 2400.0 1100" },
                platform.TopLargestTables.Select(t => $"{t.TableName} {t.Rows} {t.TableSizeMB} {t.IndexSizeMB:0.####}"));
            Assert.Equal(3624.41165m, platform.DatabaseTableSizeMB);
            Assert.Equal(1241.2305m, platform.DatabaseIndexSizeMB);
            Assert.Equal(4865.64215m, platform.DatabaseTotalSizeMB);
            Assert.Empty(report.Custom.CustomTables);
        }

        [Fact]
        public void DescribeWithoutABackupLineGivesNoDate()
        {
            var folder = Directory.CreateDirectory(Settings.Current.BackupDataDirectory).FullName;
            File.Copy(Path.Combine(StandIns.Root, "stubs", "progress", "erp.dbanalys"), Path.Combine(folder, "erp.dbanalys"));
            File.WriteAllLines(Path.Combine(folder, "erp.describe"), File.ReadAllLines(Path.Combine(StandIns.Root, "stubs", "progress", "erp.describe")).Where(l => !l.Contains("Last Full Backup Date")));
            Settings.Current.CurrentEnvironment.OpenEdgeDBPath = Path.Combine(folder, "erp.db");

            Assert.Null(Program.RunProbes().Environment.SoftwareAndPlatform.LastFullDBBackup);
        }
    }

    public class DBInfoTests
    {
        [Fact]
        public void TotalsAreSummedFromTheTablesUnlessGiven()
        {
            var tables = new[] { new DBTable { TableSizeMB = 1.5m, IndexSizeMB = 0.25m }, new DBTable { TableSizeMB = 2m, IndexSizeMB = 1m } };
            var summed = new DBInfo(tables, null, null);
            tables[0].TableSizeMB = 3m;

            Assert.Equal(new[] { 5m, 1.25m }, new[] { summed.TotalTableSizeMB, summed.TotalIndexSizeMB });
            Assert.Equal(0m, new DBInfo(null, null, null).TotalTableSizeMB);
            var fixedTotals = new DBInfo(tables, null, null, 10m, 4m);
            Assert.Equal(new[] { 10m, 4m }, new[] { fixedTotals.TotalTableSizeMB, fixedTotals.TotalIndexSizeMB });
        }
    }
}
