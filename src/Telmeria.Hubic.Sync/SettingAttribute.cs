/*
 * Marks a property as a setting, with a default value, an optional name, and a persist flag that
 * defaults to true.
 */
namespace Telmeria.Hubic.Sync
{
    using System;

    [AttributeUsageAttribute(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public class SettingAttribute : Attribute
    {
        public readonly object DefaultValue;

        public readonly bool Persist;

        public string Name;

        public SettingAttribute(object defaultValue, bool persist = true)
        {
            this.DefaultValue = defaultValue;
            this.Persist = persist;
        }
    }
}
