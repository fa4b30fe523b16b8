// Plain stand-in for the SAP system behind the connector stand-in: the functions ZRT_MM03_001 and
// ZRT_MB51_001, computed at each Invoke from tab-separated tables (first line: field names) in the
// folder named by the environment variable SAPDATA (default: sapdata). A missing file is an empty table.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace SAP.Middleware.Connector
{
    internal static class SapSystem
    {
        private static readonly RfcStructureMetadata Mb51Line = new RfcStructureMetadata(Field("LIFNR"), Field("MATNR"),
            Field("SDATE", "DATS"), Field("EDATE", "DATS"), Field("MENGE", "QUAN"));
        private static readonly RfcStructureMetadata MarcLine = new RfcStructureMetadata(Field("MATNR"), Field("WERKS"),
            Field("MAKTX"), Field("MEINS"));

        private static RfcElementMetadata Field(string name, string type = "CHAR", RfcStructureMetadata lineType = null)
        {
            return new RfcElementMetadata(name, type, lineType);
        }

        internal static RfcStructureMetadata Structure(string name)
        {
            // Only this structure is known; the SAP connector's repository reads the metadata of
            // any structure from the system.
            if (name == "ZRT_MB51_001S")
                return Mb51Line;
            throw new ArgumentException("Structure " + name + " does not exist.");
        }

        internal static RfcStructureMetadata Function(string name)
        {
            // The metadata is built anew on each call from fixed field lists, not fetched from the
            // system.
            if (name == "ZRT_MM03_001")
                return new RfcStructureMetadata(Field("E_COUNT", "QUAN"), Field("E_MESSAGE"), Field("T_PART_CD"),
                    Field("T_PLNT"), Field("T_LIST", "TABLE", MarcLine));
            if (name == "ZRT_MB51_001")
                return new RfcStructureMetadata(Field("T_DATA", "TABLE", Mb51Line));
            throw new ArgumentException("Function " + name + " does not exist.");
        }

        internal static void Invoke(string name, RfcContainer function)
        {
            if (name == "ZRT_MM03_001")
            {
                // The MARC rows of plant T_PLNT, and of material T_PART_CD when it is given.
                string part = function.GetString("T_PART_CD"), plant = function.GetString("T_PLNT");
                RfcTable list = (RfcTable)function.GetTable("T_LIST");
                list.Rows.Clear();
                foreach (Dictionary<string, string> row in Read("MARC"))
                {
                    if (row["WERKS"] != plant || (part != "" && row["MATNR"] != part))
                        continue;
                    IRfcStructure line = MarcLine.CreateStructure();
                    foreach (RfcElementMetadata field in MarcLine.Fields)
                        line.SetValue(field.Name, row[field.Name]);
                    list.Append(line);
                }
                function.SetValue("E_COUNT", list.Count);
                function.SetValue("E_MESSAGE", list.Count + " rows found.");
                return;
            }
            // ZRT_MB51_001: MENGE of each row is the sum of the goods movements of its vendor and
            // material posted from SDATE to EDATE.
            List<Dictionary<string, string>> movements = Read("MSEG");
            foreach (IRfcStructure line in function.GetTable("T_DATA"))
            {
                decimal sum = movements.Where(m => m["LIFNR"] == line.GetString("LIFNR") && m["MATNR"] == line.GetString("MATNR")
                        && string.CompareOrdinal(m["BUDAT"], line.GetString("SDATE")) >= 0
                        && string.CompareOrdinal(m["BUDAT"], line.GetString("EDATE")) <= 0)
                    .Sum(m => decimal.Parse(m["MENGE"], CultureInfo.InvariantCulture));
                line.SetValue("MENGE", sum);
            }
        }

        private static List<Dictionary<string, string>> Read(string table)
        {
            string path = Path.Combine(Environment.GetEnvironmentVariable("SAPDATA") ?? "sapdata", table + ".tsv");
            List<Dictionary<string, string>> rows = new List<Dictionary<string, string>>();
            if (!File.Exists(path))
                return rows;
            string[] lines = File.ReadAllLines(path).Where(l => l != "").ToArray();
            string[] names = lines.Length > 0 ? lines[0].Split('\t') : new string[0];
            foreach (string line in lines.Skip(1))
            {
                string[] cells = line.Split('\t');
                rows.Add(Enumerable.Range(0, names.Length).ToDictionary(j => names[j], j => j < cells.Length ? cells[j] : ""));
            }
            return rows;
        }
    }
}
