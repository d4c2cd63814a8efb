// Stand-in for the mapping attributes of PetaPoco (a single-file micro-ORM not served by the
// package registry); written from the callers in Telmeria.Hubic.Sync and Telmeria.EvriLix, called members only.
using System;

namespace PetaPoco
{
    /// <summary>Names the table a class is stored in (default: the class name).</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public class TableNameAttribute : Attribute
    {
        public TableNameAttribute(string tableName) { Value = tableName; }

        public string Value { get; private set; }
    }

    /// <summary>Names the primary key column; an auto-increment key is left out of inserts and
    /// receives the new row id. Both spellings of the flag are accepted.</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public class PrimaryKeyAttribute : Attribute
    {
        public PrimaryKeyAttribute(string primaryKey) { Value = primaryKey; }

        public string Value { get; private set; }

        public bool autoIncrement;

        public bool AutoIncrement { get { return autoIncrement; } set { autoIncrement = value; } }
    }

    /// <summary>Only properties marked with Column are mapped.</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public class ExplicitColumnsAttribute : Attribute
    {
    }

    /// <summary>Maps a property to a column (default: the property name).</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ColumnAttribute : Attribute
    {
        public ColumnAttribute() { }

        public ColumnAttribute(string name) { Name = name; }

        public string Name { get; set; }
    }
}
