/*
 * Checks that Form1 and RfcManager read SAP material rows written by StandIns.Sap before each
 * test. Form1.Execute and ExecuteProd should fill the form's single DataGridView with the plant
 * 5100 rows. RfcManager.ExecRfc should return only the requested columns of the named result
 * table, filtered by its parameters. A missing function name, parameters or columns yields an
 * empty table.
 */
using SAP.Middleware.Connector;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace WindowsApplication1.Tests
{
    public class SapTests
    {
        /// <summary>
        /// Tab-separated header plus three rows: M1 and M3 are in plant 5100 and M2 is in 5200, so
        /// a 5100 filter keeps two rows.
        /// </summary>
        private const string Marc = "MATNR\tWERKS\tMAKTX\tMEINS\nM1\t5100\tBolt\tEA\nM2\t5200\tNut\tEA\nM3\t5100\tWasher\tKG\n";

        [Fact]
        public void MaterialListShowsTheRowsOfPlant5100()
        {
            StandIns.Sap(Marc);
            using (Form1 form = new Form1())
            {
                DataGridView grid = StandIns.Control<DataGridView>(form);
                form.Execute();
                DataTable shown = (DataTable)grid.DataSource;
                Assert.Equal(new[] { "MATNR", "WERKS", "MAKTX", "MEINS" }, shown.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
                Assert.Equal(new[] { "M1|5100|Bolt|EA", "M3|5100|Washer|KG" }, shown.Rows.Cast<DataRow>().Select(r => string.Join("|", r.ItemArray)));
                // Clearing the source first makes the count below prove that ExecuteProd bound its
                // own table, not that Execute's table was left in place.
                grid.DataSource = null;
                form.ExecuteProd();
                Assert.Equal(2, ((DataTable)grid.DataSource).Rows.Count);
            }
        }

        [Fact]
        public void ExecRfcGivesTheListedColumnsOfTheFunctionTable()
        {
            StandIns.Sap(Marc);
            DataTable table = new RfcManager().ExecRfc("ZRT_MM03_001", "T_LIST", new List<string> { "MAKTX", "MATNR" },
                new Dictionary<string, object> { { "T_PART_CD", "" }, { "T_PLNT", "5100" } });
            // Columns come back in the requested order, MAKTX before MATNR, not in MARC header
            // order, and the empty T_PART_CD excludes no row.
            Assert.Equal(new[] { "Bolt|M1", "Washer|M3" }, table.Rows.Cast<DataRow>().Select(r => string.Join("|", r.ItemArray)));
        }

        [Fact]
        public void ExecRfcWithoutFunctionParametersOrColumnsCallsNothing()
        {
            StandIns.Sap(Marc);
            RfcManager manager = new RfcManager();
            List<string> columns = new List<string> { "MATNR" };
            Dictionary<string, object> param = new Dictionary<string, object> { { "T_PLNT", "5100" } };
            // An empty function name, null parameters and an empty parameter dictionary each give
            // the requested columns with no rows.
            foreach (DataTable empty in new[] { manager.ExecRfc("", "T_LIST", columns, param), manager.ExecRfc("ZRT_MM03_001", "T_LIST", columns, null),
                manager.ExecRfc("ZRT_MM03_001", "T_LIST", columns, new Dictionary<string, object>()) })
            {
                Assert.Equal("MATNR", empty.Columns.Cast<DataColumn>().Single().ColumnName);
                Assert.Empty(empty.Rows);
            }
            // With no columns requested, the table has neither columns nor rows, even though a
            // plant parameter is given.
            DataTable none = manager.ExecRfc("ZRT_MM03_001", "T_LIST", new List<string>(), param);
            Assert.Empty(none.Columns);
            Assert.Empty(none.Rows);
        }
    }
}
