/*
 * Static helpers run SQL against the one database named in a shared connection string. Each call
 * opens its own connection and command, and both are disposed before it returns, so no connection
 * state is kept between calls. The query methods first replace null parameter values with empty
 * strings, then attach the parameters and run text or stored-procedure commands. Results come back
 * as a DataTable, and the bulk-copy helper pushes a whole DataTable into a server table.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data;

namespace WindowsApplication1
{
    public class SqlHelper
    {
        /// <summary>
        /// Read by every method here on every call, so a new value takes effect on the next call.
        /// </summary>
        public static string connStr = "Data Source=scm.example; Initial Catalog=Web_SCM;User ID=sa;Password=<password>";

        //non query
        public static void ExecuteNonQuery(string sql, params SqlParameter[] parameters)
        {
            using (System.Data.SqlClient.SqlConnection conn = new SqlConnection(connStr))
            {
                try
                {
                    conn.Open();
                }
                catch (Exception e)
                {
                    throw e;
                }

                using (System.Data.SqlClient.SqlCommand comm = conn.CreateCommand())
                {
                    try
                    {
                        comm.CommandText = sql;
                        // The timeout is in seconds, so 6000 allows a statement up to 100 minutes
                        // before it is cancelled.
                        comm.CommandTimeout = 6000;

                        foreach (System.Data.SqlClient.SqlParameter parameter in parameters)
                        {
                            // Only string-typed nulls become empty strings here. A null Int32
                            // parameter, for example, is left as it is.
                            if (parameter.Value == null && parameter.DbType == DbType.String)
                            {
                                parameter.Value = "";
                            }
                        }

                        comm.Parameters.AddRange(parameters);
                        comm.ExecuteNonQuery();

                        // An SqlParameter can belong to only one parameter collection at a time.
                        // Clearing them lets callers pass the same parameter objects to a later
                        // call.
                        comm.Parameters.Clear();
                    }
                    catch (Exception e)
                    {
                        throw e;
                    }
                }
            }
        }

        //datatable

        public static System.Data.DataTable ExecuteDataTable(string sql, params SqlParameter[] parameters)
        {
            using (System.Data.SqlClient.SqlConnection conn = new SqlConnection(connStr))
            {
                try
                {
                    conn.Open();
                }
                catch (Exception e)
                {
                    throw e;
                }

                using (System.Data.SqlClient.SqlCommand comm = conn.CreateCommand())
                {
                    try
                    {
                        comm.CommandType = CommandType.Text;
                        comm.CommandTimeout = 6000;
                        comm.CommandText = sql;

                        foreach (System.Data.SqlClient.SqlParameter parameter in parameters)
                        {
                            // Unlike the other methods, this replaces a null of any DbType with an
                            // empty string.
                            if (parameter.Value == null)
                            { 
                                parameter.Value = "";
                            }
                        }

                        comm.Parameters.AddRange(parameters);

                        DataSet ds = new DataSet();
                        // The connection is already open, so Fill leaves it open, and the using
                        // block closes it.
                        SqlDataAdapter da = new SqlDataAdapter(comm);

                        da.Fill(ds);

                        // Returns the last result set. A batch with three SELECTs yields
                        // Tables[2]. A batch that returns no rows set leaves Count at 0, and the
                        // index of -1 throws.
                        return ds.Tables[ds.Tables.Count - 1];
                    }
                    catch (Exception e)
                    {
                        throw e;
                    }
                }
            }
        }

        //datatable_spname
        public static System.Data.DataTable ExecuteDataTableSP(string sql, params SqlParameter[] parameters)
        {
            using (System.Data.SqlClient.SqlConnection conn = new SqlConnection(connStr))
            {
                try
                {
                    conn.Open();
                }
                catch (Exception e)
                {
                    throw e;
                }

                using (System.Data.SqlClient.SqlCommand comm = conn.CreateCommand())
                {
                    try
                    {
                        // With StoredProcedure, the sql argument must be a procedure name, not a
                        // statement.
                        comm.CommandType = CommandType.StoredProcedure;
                        comm.CommandTimeout = 6000;
                        comm.CommandText = sql;

                        foreach (System.Data.SqlClient.SqlParameter parameter in parameters)
                        {
                            if (parameter.Value == null &&  parameter.DbType == DbType.String)
                            {
                                parameter.Value = "";
                            }
                        }

                        comm.Parameters.AddRange(parameters);

                        DataTable dt = new DataTable();
                        SqlDataAdapter da = new SqlDataAdapter(comm);

                        // Filling a single DataTable keeps only the first result set the procedure
                        // returns.
                        da.Fill(dt);

                        return dt;
                    }
                    catch (Exception e)
                    {
                        throw e;
                    }
                }
            }
        }       
       


        public static void DataTableSqlBulkCopy(System.Data.DataTable dt, string tableName)
        {
            // No BatchSize is set, so all rows go in one batch inside one internal transaction. A
            // failure part way rolls back every row.
            using (SqlBulkCopy sqlBC = new SqlBulkCopy(connStr, SqlBulkCopyOptions.UseInternalTransaction))
            {
                sqlBC.DestinationTableName = tableName;
                // No column mappings are set, so source columns map to destination columns by
                // position.
                sqlBC.WriteToServer(dt);
            }
        }
    }
}
