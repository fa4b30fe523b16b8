using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace WindowsApplication1.Tests
{
    public class FormTests
    {
        [Fact]
        public void StartListsTheCustomersInTheCombo()
        {
            StandIns.Sql();
            using (Form1 form = new Form1())
            {
                form.Show();
                // With no statements given to StandIns.Sql, the combo is expected to hold no
                // customer.
                Assert.Empty(StandIns.Control<ComboBox>(form).Items);
            }
            StandIns.Sql("INSERT INTO T_CUST VALUES ('C002', '대한상사')", "INSERT INTO T_CUST VALUES ('C001', 'Acme')");
            using (Form1 form = new Form1())
            {
                form.Show();
                ComboBox combo = StandIns.Control<ComboBox>(form);
                Assert.Equal(new[] { "Acme", "대한상사" }, combo.Items.Cast<object>().Select(combo.GetItemText));
                Assert.Equal("C001", combo.SelectedValue);
                Assert.Equal("C001", form.SelectCUSTCODE);
            }
        }

        [Fact]
        public void SqlHelpersWriteAndReadRowsAndReportErrors()
        {
            StandIns.Sql();
            SqlHelper.ExecuteNonQuery("INSERT INTO T_CUST VALUES (@CODE, @NAME)", new SqlParameter("@CODE", "C001"), new SqlParameter("@NAME", "Acme"));
            // Both the stored name and the filter value are given as null, yet the query is
            // expected to find C002 and the listing to show its name as empty text. A plain SQL
            // NULL never equals another, so these checks pin down how null parameters are stored
            // and compared.
            SqlHelper.ExecuteNonQuery("INSERT INTO T_CUST VALUES (@CODE, @NAME)", new SqlParameter("@CODE", "C002"),
                new SqlParameter("@NAME", SqlDbType.NVarChar) { Value = null });
            DataTable named = SqlHelper.ExecuteDataTable("SELECT CUST_CODE, CUST_NAME FROM T_CUST WHERE CUST_NAME = @NAME",
                new SqlParameter("@NAME", SqlDbType.NVarChar) { Value = null });
            Assert.Equal("C002", named.Rows.Cast<DataRow>().Single()["CUST_CODE"]);
            DataTable listed = SqlHelper.ExecuteDataTableSP("Sp_CommonCommInfoS", new SqlParameter("@Div", "5"),
                new SqlParameter("@CommClass", ""), new SqlParameter("@CommCode", ""));
            Assert.Equal(new[] { "C001|Acme", "C002|" }, listed.Rows.Cast<DataRow>().Select(r => r["StValue"] + "|" + r["StName"]));
            // The SqlException carries the server's text, so these checks look for SQLite's
            // wording and for the procedure name in TdsServer's not-found message.
            Assert.Contains("no such table", Assert.Throws<SqlException>(() => SqlHelper.ExecuteDataTable("SELECT * FROM T_NONE")).Message);
            Assert.Contains("NO_SUCH_PROC", Assert.Throws<SqlException>(() => SqlHelper.ExecuteDataTableSP("NO_SUCH_PROC")).Message);
        }

        [Fact]
        public void ScmSendsTheCustomerRowsThroughSapAndSavesThem()
        {
            StandIns.Sql("INSERT INTO T_CUST VALUES ('C001', 'Acme')", "INSERT INTO T_CUST VALUES ('C002', 'Bolt')",
                "INSERT INTO T_EMS_CUST VALUES ('C002', 'V1', 'M1', '20260101', '20260131')",
                "INSERT INTO T_EMS_CUST VALUES ('C002', 'V1', 'M2', '20260201', '20260228')",
                "INSERT INTO T_EMS_TBL VALUES ('V9', 'M9', '20250101', '20250131', '3', 'C001')");
            StandIns.Sap("MATNR", "LIFNR\tMATNR\tBUDAT\tMENGE\nV1\tM1\t20260115\t10\nV1\tM1\t20260131\t2.5\nV1\tM1\t20260201\t100\n"
                + "V1\tM2\t20260210\t7\nV2\tM2\t20260210\t50\nV1\tM2\t20260301\t1\n");
            using (Form1 form = new Form1())
            {
                form.Show();
                Assert.StartsWith("SAP데이타 처리완료.", ClickScm(form, "C002"));
                // For V1/M1 over 20260101–20260131 the sum is 10 + 2.5 = 12.5, and the 100 posted
                // on 20260201 is left out. For V1/M2 over 20260201–20260228 only the 7 counts,
                // since the 50 belongs to vendor V2 and the 1 falls after 20260228.
                Assert.Equal(new[] { "V1|M1|20260101|20260131|12.5", "V1|M2|20260201|20260228|7" }, Rows(form.dt));
                Assert.Equal(new[] { "V1|M1|20260101|20260131|12.5|C002", "V1|M2|20260201|20260228|7|C002", "V9|M9|20250101|20250131|3|C001" },
                    Rows(SqlHelper.ExecuteDataTable("SELECT * FROM T_EMS_TBL ORDER BY LIFNR, MATNR")));
            }
        }

        [Fact]
        public void ScmWithNoDateShowsTheFormatErrorAndSavesNothing()
        {
            StandIns.Sql("INSERT INTO T_CUST VALUES ('C001', 'Acme')", "INSERT INTO T_CUST VALUES ('C002', 'Bolt')",
                "INSERT INTO T_EMS_CUST VALUES ('C001', 'V1', 'M1', '2026-01-01', '20260131')",
                "INSERT INTO T_EMS_CUST VALUES ('C002', 'V1', 'M1', '20260101', '20260131')");
            StandIns.Sap("MATNR", "LIFNR\tMATNR\tBUDAT\tMENGE\nV1\tM1\t20260115\t4\n");
            using (Form1 form = new Form1())
            {
                form.Show();
                Assert.StartsWith("포멧이 잘못되었습니다.:", ClickScm(form, "C001"));
                Assert.Empty(SqlHelper.ExecuteDataTable("SELECT * FROM T_EMS_TBL").Rows);
                Assert.StartsWith("SAP데이타 처리완료.", ClickScm(form, "C002"));
                Assert.Equal(new[] { "V1|M1|20260101|20260131|4|C002" }, Rows(SqlHelper.ExecuteDataTable("SELECT * FROM T_EMS_TBL")));
            }
        }

        private static string[] Rows(DataTable table)
        {
            return table.Rows.Cast<DataRow>().Select(r => string.Join("|", r.ItemArray)).ToArray();
        }

        /// <summary>
        /// Chooses the customer as SelectionChangeCommitted does, clicks SCM and closes the message box
        /// that it opens, returning the message.
        /// </summary>
        private static string ClickScm(Form1 form, string customer)
        {
            ComboBox combo = StandIns.Control<ComboBox>(form);
            combo.SelectedValue = customer;
            // Setting SelectedValue in code does not raise SelectionChangeCommitted, which
            // WinForms raises only for a user's choice, so the protected
            // OnSelectionChangeCommitted is invoked by reflection.
            typeof(ComboBox).GetMethod("OnSelectionChangeCommitted", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(combo, new object[] { EventArgs.Empty });
            string message = null;
            // A modal message box keeps PerformClick from returning until the box closes. This
            // Windows Forms timer keeps ticking inside the box's message loop and closes it after
            // about 200 ms. If no box opens, message stays null.
            Timer closer = new Timer { Interval = 200 };
            closer.Tick += (sender, e) =>
            {
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => !(f is Form1)).ToList())
                {
                    // Mono's message box keeps its text in this field.
                    message = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
                    box.Close();
                }
            };
            closer.Start();
            StandIns.Control<Button>(form, b => b.Text == "SCM").PerformClick();
            closer.Stop();
            return message;
        }
    }
}
