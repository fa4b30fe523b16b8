using SqlServerStandIn;
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WindowsApplication1.Tests
{
    /// <summary>
    /// Points the program at the stand-ins: the SQL Server stand-in in this process with db/Web_SCM.sql,
    /// and a new SAPDATA folder holding the given tables. The pool holds one connection, so a helper that
    /// keeps its connection open makes the next call time out.
    /// </summary>
    static class StandIns
    {
        private static TdsServer server;

        public static void Sql(params string[] statements)
        {
            if (server == null)
                server = new TdsServer(0, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../db/Web_SCM.sql"));
            SqlHelper.connStr = "Data Source=tcp:127.0.0.1," + server.Port + ";Initial Catalog=Web_SCM;User ID=sa;Password=x;Max Pool Size=1;Connect Timeout=5";
            foreach (string statement in new[] { "DELETE FROM T_CUST", "DELETE FROM T_EMS_CUST", "DELETE FROM T_EMS_TBL" }.Concat(statements))
                SqlHelper.ExecuteNonQuery(statement);
        }

        public static void Sap(string marc, string mseg = "LIFNR\tMATNR\tBUDAT\tMENGE")
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "MARC.tsv"), marc);
            File.WriteAllText(Path.Combine(folder, "MSEG.tsv"), mseg);
            Environment.SetEnvironmentVariable("SAPDATA", folder);
        }

        public static T Control<T>(Form form, Func<T, bool> match = null) where T : Control
        {
            return form.Controls.OfType<T>().Single(c => match == null || match(c));
        }
    }
}
