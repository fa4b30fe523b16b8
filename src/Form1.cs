/*
 * Loads customer codes from a SQL stored procedure into a combo box. On the SCM button it reads
 * that customer's rows from SQL, sends them to a remote RFC function and shows the returned table
 * in the grid, then bulk-copies it into a SQL table and calls the procedure again in a second
 * mode. Every RFC path registers the nested MyBackendConfig, resolves a destination by name and
 * unregisters it in a finally block. SelectCUSTCODE carries the chosen code from the load and
 * combo handlers to the button handler.
 */
using SAP.Middleware.Connector;
using System;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;


namespace WindowsApplication1
{
    public class Form1 : Form
    {
        /// <summary>
        /// Destination resolved by the most recent RFC call; each path overwrites it before use.
        /// </summary>
        public RfcDestination prd;
        private DataGridView dataGridView1;
        private Timer timer1;
        private Label label1;
        private Button button2;
        private ComboBox cboCUST_CODE;
        private Label txtCUST_CODE;
        private string MATNR = String.Empty;
        /// <summary>
        /// Table from the last SCM click, bound to the grid and bulk-copied; the Execute methods
        /// and Form1_Load declare their own local dt instead.
        /// </summary>
        public DataTable dt = new DataTable();
        /// <summary>
        /// Customer code passed to the stored procedure; stays empty until Form1_Load finds rows or
        /// the user commits a combo selection.
        /// </summary>
        public string SelectCUSTCODE = "";
        private IContainer components = null;

        public Form1()
        {
            InitializeComponent();
        }

        public void Execute()
        {
            // The destination manager resolves names through registered configurations, so
            // registration must come before GetDestination; the unregister sits in finally so it
            // runs even when the call throws.
            IDestinationConfiguration saprfcini = new MyBackendConfig();
            RfcDestinationManager.RegisterDestinationConfiguration(saprfcini);
            try
            {
                prd = RfcDestinationManager.GetDestination("PA0_001");
                Execute(prd);
            }
            finally
            {
                RfcDestinationManager.UnregisterDestinationConfiguration(saprfcini);
            }
        }

        /// <summary>
        /// Calls the material function with an empty part code and plant 5100, then binds the table
        /// read from its fifth parameter to the grid.
        /// </summary>
        public void Execute(RfcDestination prd)
        {
            RfcRepository repo = prd.Repository;
            IRfcFunction myFunc = repo.CreateFunction("ZRT_MM03_001");


            myFunc.SetValue("T_PART_CD", "");
       
            myFunc.SetValue("T_PLNT", "5100");
            myFunc.Invoke(prd);


            // Parameters are read by their position in the function's metadata, so these values
            // follow that order, not any parameter name.
            object en = myFunc.GetValue(0);
            object ex = myFunc.GetValue(1);

            IRfcTable rfcTable = myFunc.GetTable(4);
            // Shadows the form field, so this result is not what the SCM button bulk-copies.
            DataTable dt = GetDataTableFromRFCTable(rfcTable);



            dataGridView1.DataSource = dt;
     
        }

        /// <summary>
        /// Same call as Execute but through destination PA0_000, the first branch of
        /// MyBackendConfig.GetParameters.
        /// </summary>
        public void ExecuteProd()
        {
            IDestinationConfiguration saprfcini = new MyBackendConfig();
            RfcDestinationManager.RegisterDestinationConfiguration(saprfcini);
            try
            {
                prd = RfcDestinationManager.GetDestination("PA0_000");
                ExecuteProd(prd);
            }
            finally
            {
                RfcDestinationManager.UnregisterDestinationConfiguration(saprfcini);
            }
        }

        public void ExecuteProd(RfcDestination prd)
        {
            RfcRepository repo = prd.Repository;
            IRfcFunction myFunc = repo.CreateFunction("ZRT_MM03_001");


            myFunc.SetValue("T_PART_CD", "");

            myFunc.SetValue("T_PLNT", "5100");
            myFunc.Invoke(prd);


            object en = myFunc.GetValue(0);
            object ex = myFunc.GetValue(1);

            IRfcTable rfcTable = myFunc.GetTable(4);
            DataTable dt = GetDataTableFromRFCTable(rfcTable);



            dataGridView1.DataSource = dt;

        }

        /// <summary>
        /// Builds one column per field from the row metadata, then copies each row with GetString,
        /// so every column holds strings whatever the RFC type. A table with fields LIFNR and MATNR
        /// and three rows gives two string columns and three rows; a table with no rows still
        /// yields the columns.
        /// </summary>
        public DataTable GetDataTableFromRFCTable(IRfcTable myrfcTable)
        {
            //RFCTable To DataTable
            DataTable table = new DataTable();

            int i = 0;
            for (i = 0; i <= myrfcTable.ElementCount - 1; i++)
            {
                RfcElementMetadata metadata = myrfcTable.GetElementMetadata(i);
                table.Columns.Add(metadata.Name);
            }

            foreach (IRfcStructure row in myrfcTable)
            {
                DataRow datarow = table.NewRow();
                for (i = 0; i <= myrfcTable.ElementCount - 1; i++)
                {
                    RfcElementMetadata metadata = myrfcTable.GetElementMetadata(i);
                    datarow[metadata.Name] = row.GetString(metadata.Name);
                }
                table.Rows.Add(datarow);
            }
            return table;


        }



        private void button1_Click(object sender, EventArgs e)
        {
            Execute();
        }

        private void timer1_Tick(object sender, EventArgs e)
        {
        }

        private void button2_Click(object sender, EventArgs e)
        {
            timer1.Enabled = false;
        }

        private void button3_Click(object sender, EventArgs e)
        {
            Execute();
        }

        private void btnProd_Click(object sender, EventArgs e)
        {
      
        }

        /// <summary>
        /// Reads the rows for SelectCUSTCODE and passes them to ZRT_MB51_001 through its T_DATA
        /// table. It then shows, stores and post-processes the returned table, in that order.
        /// </summary>
        private void button2_Click_1(object sender, EventArgs e)
        {
            // DIV 1 returns the LIFNR, MATNR, SDATE and EDATE rows for the chosen customer; with no
            // customers in the combo box, SelectCUSTCODE is still the empty string.
            DataTable dt1 =  SqlHelper.ExecuteDataTableSP("NEW_SP_upd_T_EMS_TBL_CUST", new SqlParameter("DIV", "1")
                            , new SqlParameter("@CUST_CODE", SelectCUSTCODE));

            IDestinationConfiguration saprfcini = new MyBackendConfig();
            RfcDestinationManager.RegisterDestinationConfiguration(saprfcini);
            try
            {
                prd = RfcDestinationManager.GetDestination("PA0_000");
   
                RfcRepository repo = prd.Repository;
                IRfcFunction myFunc = repo.CreateFunction("ZRT_MB51_001");
                RfcStructureMetadata rowMetadata = prd.Repository.GetStructureMetadata("ZRT_MB51_001S");

                IRfcTable tData = myFunc.GetTable("T_DATA");

                // The function is invoked once per source row, right after that row is appended;
                // when the procedure returns no rows, no call is made at all.
                for (int i = 0; i < dt1.Rows.Count; i++)
                {
                    IRfcStructure varStructure = rowMetadata.CreateStructure();
                    // ToString turns a database null into an empty string; a value the RFC field
                    // cannot take may end in the catch below.
                    varStructure.SetValue("LIFNR", dt1.Rows[i]["LIFNR"].ToString());
                    varStructure.SetValue("MATNR", dt1.Rows[i]["MATNR"].ToString());
                    varStructure.SetValue("SDATE", dt1.Rows[i]["SDATE"].ToString());
                    varStructure.SetValue("EDATE", dt1.Rows[i]["EDATE"].ToString());
                    tData.Append(varStructure);
                    myFunc.SetValue("T_DATA", tData);
                    myFunc.Invoke(prd);
                }

                IRfcTable returnedTData = myFunc.GetTable("T_DATA");
                dt = GetDataTableFromRFCTable(returnedTData);

                dataGridView1.DataSource = dt;

                SqlHelper.DataTableSqlBulkCopy(dt, "T_EMS_TBL");

                // Mode 2 runs only after the bulk copy returns; its result table is discarded.
                SqlHelper.ExecuteDataTableSP("NEW_SP_upd_T_EMS_TBL_CUST", new SqlParameter("DIV", "2")
                   , new SqlParameter("@CUST_CODE", SelectCUSTCODE));

                MessageBox.Show("SAP데이타 처리완료.");
            }
            catch (RfcTypeConversionException ex)
            {

                MessageBox.Show("포멧이 잘못되었습니다.:" + ex.ToString());
            }
            finally
            {
                // The configuration is unregistered whatever happens, so the next click can
                // register it again.
                RfcDestinationManager.UnregisterDestinationConfiguration(saprfcini);
            }



        }

        /// <summary>
        /// Mode 5 of the common-info procedure supplies the list, with StName shown and StValue as
        /// the code. Reading SelectedValue after binding seeds SelectCUSTCODE with the first row's
        /// code, so a click without touching the combo uses that customer.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
            DataTable dt = SqlHelper.ExecuteDataTableSP("Sp_CommonCommInfoS",
            new SqlParameter("@Div", "5"),
            new SqlParameter("@CommClass", ""),
                    new SqlParameter("@CommCode", ""));

            if (dt.Rows.Count > 0)
            {
                cboCUST_CODE.DataSource = dt;
                cboCUST_CODE.DisplayMember = "StName";
                cboCUST_CODE.ValueMember = "StValue";
                SelectCUSTCODE = cboCUST_CODE.SelectedValue.ToString();
            }
        }

        /// <summary>
        /// SelectionChangeCommitted fires only for user changes, not for the data binding in
        /// Form1_Load, which is why that handler sets the field itself.
        /// </summary>
        private void cboCUST_CODE_SelectionChangeCommitted(object sender, EventArgs e)
        {
            if(cboCUST_CODE.SelectedValue != null)
            {
                SelectCUSTCODE = cboCUST_CODE.SelectedValue.ToString();
            }
        }

        /// <summary>
        /// components is the container timer1 was created with, so disposing it also releases the
        /// timer.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new Container();
            DataGridViewCellStyle dataGridViewCellStyle1 = new DataGridViewCellStyle();
            this.dataGridView1 = new DataGridView();
            this.timer1 = new Timer(this.components);
            this.label1 = new Label();
            this.button2 = new Button();
            this.cboCUST_CODE = new ComboBox();
            this.txtCUST_CODE = new Label();
            ((ISupportInitialize)(this.dataGridView1)).BeginInit();
            this.SuspendLayout();
            // 
            // dataGridView1
            // 
            this.dataGridView1.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom)
            | AnchorStyles.Left)
            | AnchorStyles.Right)));
            this.dataGridView1.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            dataGridViewCellStyle1.Alignment = DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle1.BackColor = SystemColors.Window;
            dataGridViewCellStyle1.Font = new Font("굴림", 10F);
            dataGridViewCellStyle1.ForeColor = SystemColors.ControlText;
            dataGridViewCellStyle1.SelectionBackColor = SystemColors.Highlight;
            dataGridViewCellStyle1.SelectionForeColor = SystemColors.HighlightText;
            dataGridViewCellStyle1.WrapMode = DataGridViewTriState.False;
            this.dataGridView1.DefaultCellStyle = dataGridViewCellStyle1;
            this.dataGridView1.Location = new Point(14, 51);
            this.dataGridView1.Margin = new Padding(4, 3, 4, 3);
            this.dataGridView1.Name = "dataGridView1";
            this.dataGridView1.RowTemplate.Height = 23;
            this.dataGridView1.Size = new Size(808, 278);
            this.dataGridView1.TabIndex = 1;
            // 
            // timer1
            // 
            this.timer1.Interval = 1000;
            this.timer1.Tick += new EventHandler(this.timer1_Tick);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new Point(799, 23);
            this.label1.Margin = new Padding(4, 0, 4, 0);
            this.label1.Name = "label1";
            this.label1.Size = new Size(11, 12);
            this.label1.TabIndex = 2;
            this.label1.Text = "1";
            // 
            // button2
            // 
            this.button2.Font = new Font("굴림", 14.25F, FontStyle.Bold);
            this.button2.Location = new Point(562, 10);
            this.button2.Margin = new Padding(4, 3, 4, 3);
            this.button2.Name = "button2";
            this.button2.Size = new Size(119, 33);
            this.button2.TabIndex = 4;
            this.button2.Text = "SCM";
            this.button2.UseVisualStyleBackColor = true;
            this.button2.Click += new EventHandler(this.button2_Click_1);
            // 
            // cboCUST_CODE
            // 
            this.cboCUST_CODE.Font = new Font("굴림", 14.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(129)));
            this.cboCUST_CODE.FormattingEnabled = true;
            this.cboCUST_CODE.Location = new Point(217, 12);
            this.cboCUST_CODE.Name = "cboCUST_CODE";
            this.cboCUST_CODE.Size = new Size(325, 27);
            this.cboCUST_CODE.TabIndex = 5;
            this.cboCUST_CODE.SelectionChangeCommitted += new EventHandler(this.cboCUST_CODE_SelectionChangeCommitted);
            // 
            // txtCUST_CODE
            // 
            this.txtCUST_CODE.AutoSize = true;
            this.txtCUST_CODE.Font = new Font("굴림", 14.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(129)));
            this.txtCUST_CODE.Location = new Point(12, 16);
            this.txtCUST_CODE.Name = "txtCUST_CODE";
            this.txtCUST_CODE.Size = new Size(199, 19);
            this.txtCUST_CODE.TabIndex = 6;
            this.txtCUST_CODE.Text = "거래처코드-거래처명";
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new SizeF(7F, 12F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(836, 342);
            this.Controls.Add(this.txtCUST_CODE);
            this.Controls.Add(this.cboCUST_CODE);
            this.Controls.Add(this.button2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.dataGridView1);
            this.Margin = new Padding(4, 3, 4, 3);
            this.Name = "Form1";
            this.Text = "Form1";
            this.Load += new EventHandler(this.Form1_Load);
            ((ISupportInitialize)(this.dataGridView1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }


        /// <summary>
        /// RFC 함수 호출 환경 설정
        /// </summary>
        public class MyBackendConfig : IDestinationConfiguration
        {
            /// <summary>
            /// Returns one parameter set per known destination name and null for any other name.
            /// The two sets differ in host, client and language and share the pool and code page
            /// settings.
            /// </summary>
            public RfcConfigParameters GetParameters(String destinationName)
            {
                if ("PA0_000".Equals(destinationName))
                {
                    RfcConfigParameters parms = new RfcConfigParameters();
                    parms.Add("ASHOST", "203.0.113.10"); //해당 서버가 설치되어있는 IP 입력
                    parms.Add("SYSNR", "00"); 
                    parms.Add("USER", "<SAP_USER>"); //사용자 계정
                    parms.Add("PASSWD", "<SAP_PASSWORD>"); //사용자 암호
                    parms.Add("CLIENT", "110");
                    parms.Add("LANG", "ko");
                    parms.Add("POOL_SIZE", "5");
                    parms.Add("MAX_POOL_SIZE", "10");
                    parms.Add("IDLE_TIMEOUT", "60");
                    parms.Add("CODEPAGE", "8500");
                    return parms;
                }
                if ("PA0_001".Equals(destinationName))
                {
                    RfcConfigParameters parms = new RfcConfigParameters();
                    parms.Add("ASHOST", "203.0.113.20"); //해당 서버가 설치되어있는 IP 입력
                    parms.Add("SYSNR", "00");
                    parms.Add("USER", "<SAP_USER>"); //사용자 계정
                    parms.Add("PASSWD", "<SAP_PASSWORD>"); //사용자 암호
                    parms.Add("CLIENT", "500");
                    parms.Add("LANG", "EN");
                    parms.Add("POOL_SIZE", "5");
                    parms.Add("MAX_POOL_SIZE", "10");
                    parms.Add("IDLE_TIMEOUT", "60");
                    parms.Add("CODEPAGE", "8500");
                    return parms;
                }
                else
                {
                    return null;
                }
            }

            /// <summary>
            /// False tells the destination manager that this configuration raises no change events,
            /// so the manager does not subscribe to the event below.
            /// </summary>
            public bool ChangeEventsSupported()
            {
                return false;
            }

            public event RfcDestinationManager.ConfigurationChangeHandler ConfigurationChanged;
        }
    }
}
