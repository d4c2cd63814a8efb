/*
 * Declares the mapper contracts for filling table info, mapping a property to a column, and
 * getting converters to and from database values; IMapper2 adds a converter lookup by destination
 * type.
 */
using System;
using System.Reflection;

namespace PetaPoco
{
    public interface IMapper
    {
        void GetTableInfo(Type t, TableInfo ti);

        /// <summary>
        /// The column name and result flag are passed by ref, so an implementation can change both
        /// as well as return a bool.
        /// </summary>
        bool MapPropertyToColumn(PropertyInfo pi, ref string columnName, ref bool resultColumn);

        Func<object, object> GetFromDbConverter(PropertyInfo pi, Type SourceType);

        Func<object, object> GetToDbConverter(Type SourceType);
    }

    public interface IMapper2 : IMapper
    {
        Func<object, object> GetFromDbConverter(Type DestType, Type SourceType);
    }
}
