/*
 * Resolves one destination and its function repository at construction. ExecRfc then calls a named
 * function with the given parameters and copies one output table into a DataTable whose string
 * columns the caller chooses. RfcParam bundles those four arguments, with its list and dictionary
 * already created.
 */
using SAP.Middleware.Connector;
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;

namespace WindowsApplication1
{
    public class RfcManager
    {
        public RfcDestination Prd { get; set; }
        public RfcRepository Repo { get; set; }

        /// <summary>
        /// Registers the configuration only around GetDestination and the repository lookup. The
        /// finally block unregisters it even when resolving throws, and the exception then leaves
        /// the constructor.
        /// </summary>
        public RfcManager()
        {
            IDestinationConfiguration saprfcini = new RfcDestinationConfig();
            RfcDestinationManager.RegisterDestinationConfiguration(saprfcini);
            try
            {
                Prd = RfcDestinationManager.GetDestination(RfcDestinationConfig.DefaultDesName);
                Repo = Prd.Repository;
            }
            finally
            {
                RfcDestinationManager.UnregisterDestinationConfiguration(saprfcini);
            }
        }

        /// <summary>
        /// No column names yields a table with no columns; columns without a function name or
        /// parameters yield columns and no rows, with no call made. With columns MATNR and LIFNR
        /// and a returned table of three rows, the result has two string columns and three rows.
        /// </summary>
        public DataTable ExecRfc(string rfcname, string tablename, List<string> columnnames, Dictionary<string, Object> param)
        {
            DataTable dt = new DataTable();

            if (columnnames != null && columnnames.Count > 0)
            {
                dt.Columns.Clear();
                foreach (string s in columnnames)
                {
                    dt.Columns.Add(s, typeof(string));
                }
                dt.AcceptChanges();

                if (!string.IsNullOrEmpty(rfcname) && param != null && param.Count > 0)
                {
                    IRfcFunction myFunc = this.Repo.CreateFunction(rfcname);

                    foreach (KeyValuePair<string, Object> item in param)
                    {
                        myFunc.SetValue(item.Key, item.Value);
                    }

                    myFunc.Invoke(Prd);

                    IRfcTable rfcTable = myFunc.GetTable(tablename);

                    if (rfcTable.Count > 0)
                    {
                        for (int row = 0; row < rfcTable.RowCount; row++)
                        {
                            // GetString reads from the row CurrentIndex points at, so the index is
                            // moved before each copy.
                            rfcTable.CurrentIndex = row;
                            DataRow newrow = dt.NewRow();
                            foreach (string s in columnnames)
                            {
                                newrow[s] = rfcTable.GetString(s);
                            }
                            dt.Rows.Add(newrow);
                        }
                    }
                }
            }

            return dt;
        }
    }

    public class RfcParam
    {
        public string RfcName { get; set; }

        public string TableName { get; set; }

        public List<string> CoulmnNames { get; set; }

        public Dictionary<string, Object> Param { get; set; }

        public RfcParam()
        {
            this.CoulmnNames = new List<string>();
            this.Param = new Dictionary<string, object>();
        }
    }
}
