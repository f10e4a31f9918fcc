/*
 * Runs every probe against the Progress sample under stubs/progress and checks the report: the
 * backup date, paths, table sizes and totals read from the dbanalys and describe texts.
 * RunOnChangedSample edits copies of those texts to test edge cases, and DBInfoTests checks how
 * totals are derived.
 */
using System;
using System.IO;
using System.Linq;
using Brironix.ERPAnalyser.Core;
using Brironix.ERPAnalyser.Probe;
using Brironix.ERPAnalyser.Schema;
using Xunit;

namespace Brironix.ERPAnalyser.Tests
{
    public class ProgressTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test starts from freshly loaded
        /// settings and a new output folder.
        /// </summary>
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
            // This is the sum of the table sizes above: 0.00095 + 0.8107 + 2.1 + 3.9 + 17.6 +
            // 1200.0 + 2400.0 = 3624.41165. The index sizes likewise give 1.0305 + 140.2 + 1100 =
            // 1241.2305.
            Assert.Equal(3624.41165m, platform.DatabaseTableSizeMB);
            Assert.Equal(1241.2305m, platform.DatabaseIndexSizeMB);
            Assert.Equal(4865.64215m, platform.DatabaseTotalSizeMB);
            // A Progress environment yields no custom tables.
            Assert.Empty(report.Custom.CustomTables);
        }

        [Fact]
        public void DescribeWithoutABackupLineGivesNoDate()
        {
            Assert.Null(RunOnChangedSample(d => d, d => d.Replace("Last Full Backup Date", "")).Environment.SoftwareAndPlatform.LastFullDBBackup);
        }

        [Fact]
        public void ATableSeenAgainWithItsNameAloneTakesTheFiguresOnTheNextLine()
        {
            // Splits the first order line, so the name stands alone and its figures follow on the
            // next line.
            var order = RunOnChangedSample(d => d.Replace("PUB.order                                  112500", "PUB.order\n                                           112500"), d => d)
                .Environment.SoftwareAndPlatform.TopLargestTables.Single(t => t.TableName == "order");

            Assert.Equal(new object[] { 112500, 0.8107m }, new object[] { order.Rows, order.TableSizeMB });
        }

        /// <summary>
        /// Runs the probe on a copy of the sample database whose dbanalys and describe texts are changed.
        /// </summary>
        private static ReportAnalysis RunOnChangedSample(Func<string, string> dbanalys, Func<string, string> describe)
        {
            // The changed copies are written into the output folder as erp.dbanalys and
            // erp.describe, beside the erp.db path then given to OpenEdgeDBPath, so the probes
            // read these copies rather than the sample.
            var folder = Directory.CreateDirectory(Settings.Current.BackupDataDirectory).FullName;
            var sample = Path.Combine(StandIns.Root, "stubs", "progress", "erp.");
            File.WriteAllText(Path.Combine(folder, "erp.dbanalys"), dbanalys(File.ReadAllText(sample + "dbanalys")));
            File.WriteAllText(Path.Combine(folder, "erp.describe"), describe(File.ReadAllText(sample + "describe")));
            Settings.Current.CurrentEnvironment.OpenEdgeDBPath = Path.Combine(folder, "erp.db");
            return Program.RunProbes();
        }
    }

    public class DBInfoTests
    {
        [Fact]
        public void TotalsAreSummedFromTheTablesUnlessGiven()
        {
            var tables = new[] { new DBTable { TableSizeMB = 1.5m, IndexSizeMB = 0.25m }, new DBTable { TableSizeMB = 2m, IndexSizeMB = 1m } };
            var summed = new DBInfo(tables, null, null);
            // The size is changed after construction, yet the expected total is 3 + 2 = 5, not 1.5
            // + 2, so the totals follow the tables' current sizes.
            tables[0].TableSizeMB = 3m;

            Assert.Equal(new[] { 5m, 1.25m }, new[] { summed.TotalTableSizeMB, summed.TotalIndexSizeMB });
            // Null tables give totals of 0, and totals passed in, as on the next line, replace the
            // sums.
            Assert.Equal(0m, new DBInfo(null, null, null).TotalTableSizeMB);
            var fixedTotals = new DBInfo(tables, null, null, 10m, 4m);
            Assert.Equal(new[] { 10m, 4m }, new[] { fixedTotals.TotalTableSizeMB, fixedTotals.TotalIndexSizeMB });
        }
    }
}
