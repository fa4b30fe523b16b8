using System;
using System.Windows.Forms;

namespace WindowsApplication1
{
    static class Program
    {
        /// <summary>
        /// The first argument, when given, is the connection string that replaces SqlHelper.connStr.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            if (args.Length > 0)
            {
                SqlHelper.connStr = args[0];
            }
            Application.EnableVisualStyles();
            Application.Run(new Form1());
        }
    }
}
