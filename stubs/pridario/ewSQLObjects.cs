// Stand-in for the table and field objects of the product maker's ewSQL COM schema component
// (pridario.ewSQLTables, ewSQLTable, ewSQLFields, ewSQLField), filled by the ewSQL stand-in.
using System.Collections.Generic;

namespace pridario
{
    /// <summary>Tables and views returned by ewSQL.GetTable; Item is 0-based.</summary>
    public class ewSQLTables
    {
        internal readonly List<ewSQLTable> List = new List<ewSQLTable>();
        public int Count => List.Count;
        public object Item(int index) => List[index];
    }

    /// <summary>A table or view: TableType is "TABLE" or "VIEW"; Fields is an ewSQLFields.</summary>
    public class ewSQLTable
    {
        internal readonly ewSQLFields FieldList = new ewSQLFields();
        public string Name { get; internal set; } = string.Empty;
        public string Schema { get; internal set; } = string.Empty;
        public string TableType { get; internal set; } = string.Empty;
        public object Fields => FieldList;
    }

    /// <summary>Columns of a table or view; Item is 0-based.</summary>
    public class ewSQLFields
    {
        internal readonly List<ewSQLField> List = new List<ewSQLField>();
        public int Count => List.Count;
        public object Item(int index) => List[index];
    }

    /// <summary>A column: Type is the ADO DataTypeEnum code, NativeType the database's own type name.</summary>
    public class ewSQLField
    {
        public string Name { get; internal set; } = string.Empty;
        public int Type { get; internal set; }
        public string NativeType { get; internal set; } = string.Empty;
        public int Size { get; internal set; }
        public int Precision { get; internal set; }
        public bool PrimaryKey { get; internal set; }
        public bool AutoIncrement { get; internal set; }
        public bool Nullable { get; internal set; }
        public string DefaultValue { get; internal set; } = string.Empty;
        public bool Unique { get; internal set; }
    }
}
