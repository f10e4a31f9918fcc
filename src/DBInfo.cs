/*
 * Holds the tables, views and stored procedures found for a database, with total table and index
 * sizes in megabytes. Depending on the constructor used, these totals are either summed from the
 * tables or fixed at construction.
 */
namespace Brironix.ERPAnalyser.Probe
{
    using System.Linq;

    public class DBInfo 
    {

        public DBTable[] Tables { get; private set; }

        public DBView[] Views { get; private set; }

        public DBStoredProcedureInfo[] StoredProcedures { get; private set; }

        private bool _calcTotalTableSizeMB;
        private decimal _totalTableSizeMB;
        /// <summary>
        /// When computed, the sum is taken again on each read, so later changes to table sizes show
        /// up. Tables of 1.5 and 2.25 give 3.75, and a null Tables gives zero.
        /// </summary>
        public decimal TotalTableSizeMB => _calcTotalTableSizeMB 
            ? Tables?.Sum(t => t.TableSizeMB) ?? decimal.Zero 
            : _totalTableSizeMB;

        private bool _calcTotalIndexSizeMB;
        private decimal _totalIndexSizeMB;
        public decimal TotalIndexSizeMB => _calcTotalIndexSizeMB
            ? Tables?.Sum(t => t.IndexSizeMB) ?? decimal.Zero
            : _totalIndexSizeMB;

        public DBInfo( DBTable[] tables, DBView[] views, DBStoredProcedureInfo[] storedProcedures)
        {
            Tables = tables;
            Views = views;
            StoredProcedures = storedProcedures;

            _calcTotalTableSizeMB = true;
            _calcTotalIndexSizeMB = true;
        }

        /// <summary>
        /// The totals given here are returned as they are, even if they differ from the sum over
        /// Tables.
        /// </summary>
        public DBInfo( DBTable[] tables, DBView[] views, DBStoredProcedureInfo[] storedProcedures,
                decimal totalTableSizeMB, decimal totalIndexSizeMB )
        {
            Tables = tables;
            Views = views;
            StoredProcedures = storedProcedures;

            _calcTotalTableSizeMB = false;
            _calcTotalIndexSizeMB = false;

            _totalTableSizeMB = totalTableSizeMB;
            _totalIndexSizeMB = totalIndexSizeMB;
        }
    }
}
