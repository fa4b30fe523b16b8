// Stand-in for the SAP .NET Connector (sapnco), which no registry serves: only the members that
// src/ calls. Nothing is dialled; functions run in the SAP system stand-in of SapSystem.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace SAP.Middleware.Connector
{
    public class RfcTypeConversionException : Exception
    {
        public RfcTypeConversionException(string message) : base(message) { }
    }

    public class RfcConfigurationEventArgs : EventArgs { }

    public class RfcConfigParameters : Dictionary<string, string> { }

    public interface IDestinationConfiguration
    {
        RfcConfigParameters GetParameters(string destinationName);
        bool ChangeEventsSupported();
        event RfcDestinationManager.ConfigurationChangeHandler ConfigurationChanged;
    }

    public static class RfcDestinationManager
    {
        public delegate void ConfigurationChangeHandler(string destinationName, RfcConfigurationEventArgs args);

        private static IDestinationConfiguration registered;

        public static void RegisterDestinationConfiguration(IDestinationConfiguration config)
        {
            if (registered != null)
                throw new InvalidOperationException("A destination configuration is already registered.");
            registered = config;
        }

        public static void UnregisterDestinationConfiguration(IDestinationConfiguration config)
        {
            if (registered == config)
                registered = null;
        }

        public static RfcDestination GetDestination(string name)
        {
            if (registered == null)
                throw new InvalidOperationException("No destination configuration is registered.");
            // Apart from this null check the parameters go unused, so no logon takes place and any
            // host or credentials pass; the SAP connector uses them to reach the system.
            if (registered.GetParameters(name) == null)
                throw new ArgumentException("Destination " + name + " is not configured.");
            return new RfcDestination();
        }
    }

    public class RfcDestination
    {
        public RfcRepository Repository { get; private set; }

        internal RfcDestination()
        {
            Repository = new RfcRepository();
        }
    }

    public class RfcRepository
    {
        public IRfcFunction CreateFunction(string name)
        {
            // The metadata comes from the fixed definitions in SapSystem, not from the system's
            // repository as in the SAP connector.
            return new RfcContainer(SapSystem.Function(name), name);
        }

        public RfcStructureMetadata GetStructureMetadata(string name)
        {
            return SapSystem.Structure(name);
        }
    }

    public class RfcElementMetadata
    {
        public string Name { get; private set; }
        internal string Type;
        internal RfcStructureMetadata LineType;

        internal RfcElementMetadata(string name, string type, RfcStructureMetadata lineType = null)
        {
            Name = name;
            Type = type;
            LineType = lineType;
        }
    }

    public class RfcStructureMetadata
    {
        internal RfcElementMetadata[] Fields;

        internal RfcStructureMetadata(params RfcElementMetadata[] fields)
        {
            Fields = fields;
        }

        internal int IndexOf(string name)
        {
            int i = Array.FindIndex(Fields, f => f.Name == name);
            if (i < 0)
                throw new ArgumentException("Unknown field " + name);
            return i;
        }

        public IRfcStructure CreateStructure()
        {
            return new RfcContainer(this, null);
        }
    }

    public interface IRfcStructure
    {
        void SetValue(string name, object value);
        string GetString(string name);
    }

    public interface IRfcFunction
    {
        void SetValue(string name, object value);
        object GetValue(int index);
        IRfcTable GetTable(int index);
        IRfcTable GetTable(string name);
        void Invoke(RfcDestination destination);
    }

    public interface IRfcTable : IEnumerable<IRfcStructure>
    {
        int ElementCount { get; }
        int Count { get; }
        int RowCount { get; }
        int CurrentIndex { get; set; }
        RfcElementMetadata GetElementMetadata(int index);
        string GetString(string name);
        void Append(IRfcStructure row);
    }

    /// <summary>
    /// The fields of a structure, or the parameters of a function, converted by their type when set:
    /// CHAR takes any text, DATS a real date as yyyyMMdd, QUAN a decimal.
    /// </summary>
    internal class RfcContainer : IRfcStructure, IRfcFunction
    {
        internal readonly RfcStructureMetadata Metadata;
        internal readonly object[] Values;
        private readonly string functionName;

        internal RfcContainer(RfcStructureMetadata metadata, string functionName)
        {
            Metadata = metadata;
            this.functionName = functionName;
            Values = new object[metadata.Fields.Length];
            for (int i = 0; i < Values.Length; i++)
            {
                RfcElementMetadata field = metadata.Fields[i];
                Values[i] = field.LineType != null ? new RfcTable(field.LineType) : field.Type == "QUAN" ? (object)0m : "";
            }
        }

        public void SetValue(string name, object value)
        {
            int i = Metadata.IndexOf(name);
            string text = Convert.ToString(value, CultureInfo.InvariantCulture);
            DateTime date;
            decimal number;
            switch (Metadata.Fields[i].Type)
            {
                case "TABLE":
                    RfcTable table = (RfcTable)Values[i];
                    if (table != value)
                    {
                        table.Rows.Clear();
                        table.Rows.AddRange((RfcTable)value);
                    }
                    break;
                case "DATS":
                    if (!DateTime.TryParseExact(text, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                        throw new RfcTypeConversionException("Cannot convert '" + text + "' into DATS for field " + name);
                    Values[i] = text;
                    break;
                case "QUAN":
                    if (!decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out number))
                        throw new RfcTypeConversionException("Cannot convert '" + text + "' into QUAN for field " + name);
                    Values[i] = number;
                    break;
                default:
                    Values[i] = text ?? "";
                    break;
            }
        }

        public string GetString(string name)
        {
            return Convert.ToString(Values[Metadata.IndexOf(name)], CultureInfo.InvariantCulture);
        }

        public object GetValue(int index)
        {
            return Values[index];
        }

        public IRfcTable GetTable(int index)
        {
            return (IRfcTable)Values[index];
        }

        public IRfcTable GetTable(string name)
        {
            return GetTable(Metadata.IndexOf(name));
        }

        public void Invoke(RfcDestination destination)
        {
            // The destination argument is ignored and the call runs in-process against SapSystem;
            // in the SAP connector, Invoke runs the function in the system behind that
            // destination.
            SapSystem.Invoke(functionName, this);
        }
    }

    internal class RfcTable : IRfcTable
    {
        internal readonly RfcStructureMetadata LineType;
        internal readonly List<IRfcStructure> Rows = new List<IRfcStructure>();

        internal RfcTable(RfcStructureMetadata lineType)
        {
            LineType = lineType;
        }

        public int ElementCount { get { return LineType.Fields.Length; } }
        public int Count { get { return Rows.Count; } }
        public int RowCount { get { return Rows.Count; } }
        public int CurrentIndex { get; set; }

        public RfcElementMetadata GetElementMetadata(int index)
        {
            return LineType.Fields[index];
        }

        public string GetString(string name)
        {
            return Rows[CurrentIndex].GetString(name);
        }

        public void Append(IRfcStructure row)
        {
            Rows.Add(row);
        }

        public IEnumerator<IRfcStructure> GetEnumerator()
        {
            return Rows.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
