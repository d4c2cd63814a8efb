using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Telmeria.Hubic.Sync.Option;
using Telmeria.Utility;

namespace Telmeria.Hubic.Sync.Miscellaneous
{
    /// <summary>
    /// General surcharge of options management behavior, entirely usable from GUI.
    /// </summary>
    public abstract class RegistryOptions : AViewModel, IResettable
    {
        #region Attributes

        private string _registryKey;
        private IDictionary<string, SettingInfo> _settings;

        #endregion


        #region Methods

        /// <summary>
        /// Applies given bounds to a value, ensuring it does not fall outside those bounds.
        /// </summary>
        /// <typeparam name="T">The bounds type.</typeparam>
        /// <param name="value">The bounded value.</param>
        /// <param name="min">The lower bound, included.</param>
        /// <param name="max">The higher bound, included.</param>
        /// <param name="comparer">An instance of the comparer to use. If unspecified, default comparer is used.</param>
        /// <returns>The value, clamped to the bounds.</returns>
        public static T Bound<T>(T value, T min, T max, IComparer<T> comparer = null)
        {
            // A null comparer falls back to the default one for T.
            comparer = comparer ?? Comparer<T>.Default;

            // If min exceeds max, min is checked first and wins, so Bound(5, 10, 0) returns 10.
            if (comparer.Compare(value, min) < 0)
                return min;

            if (comparer.Compare(value, max) > 0)
                return max;

            return value;
        }

        private static object DeserializeOption(string serialized, Type t)
        {
            if (serialized == null)
                return null;

            if (t == typeof(string))
                return serialized;

            // Types are read back through a public static Parse(string); nullable types use the
            // Parse of their underlying type, e.g. int? uses int.Parse.
            MethodInfo parse = t.GetMethod("Parse", new[] { typeof(string) });

            if (parse == null)
            {
                Type underlyingType = Nullable.GetUnderlyingType(t);

                if (underlyingType != null)
                    parse = underlyingType.GetMethod("Parse", new[] { typeof(string) });
            }

            if (parse != null)
            {
                try
                {
                    // Reflection wraps a parse failure in TargetInvocationException; it is
                    // reported as an ArgumentException naming the type.
                    return parse.Invoke(null, new[] { serialized });
                }
                catch (TargetInvocationException)
                {
                    throw new ArgumentException(string.Format("Illegal value for a {0} property.", t.Name), "serialized");
                }
            }
            else
                throw new ArgumentException(string.Format("Cannot deserialize type {0}", t.Name), "t");
        }

        #endregion


        #region Constructors

        /// <summary>
        /// Creates a options manager for a given registry path, loads and sets up options.
        /// </summary>
        /// <param name="regKey">Relative path to the registry key, like Software/MyCompany.</param>
        public RegistryOptions(string regKey)
        {
            _registryKey = regKey;
            // Two settings with the same name make ToDictionary throw here, in the constructor.
            _settings = GetSettings().ToDictionary(s => s.Name);

            // Load runs before PropertyChanged is hooked, so loading values does not write each
            // one back to the registry.
            Load();

            PropertyChanged += RegistryOptions_PropertyChanged;
        }

        #endregion


        #region Public Methods

        /// <summary>
        /// Loads settings from the registry.
        /// </summary>
        public void Load()
        {
            // With no registry key present, every setting takes its default.
            if (!Miscellaneous.Registry.Exists(_registryKey))
                LoadDefaultValues();
            else
                foreach (SettingInfo setting in _settings.Values)
                {
                    try
                    {
                        string value = Miscellaneous.Registry.Import(setting.Name, _registryKey);

                        // A missing value (null) takes the default, and a value that fails to
                        // parse is logged and replaced by the default, so one bad entry never
                        // stops the others.
                        setting.Prop.SetValue(this, DeserializeOption(value, setting.Prop.PropertyType) ?? setting.Attr.DefaultValue, null);
                    }
                    catch(KeyNotFoundException)
                    {
                        setting.Prop.SetValue(this, setting.Attr.DefaultValue, null);
                    }
                    catch(Exception ex)
                    {
                        Log.Main.Warn("Cannot load setting {0}: {1}", setting.Name, ex);
                        setting.Prop.SetValue(this, setting.Attr.DefaultValue, null);
                    }
                }
        }

        /// <summary>
        /// Loads default settings values.
        /// </summary>
        public void LoadDefaultValues()
        {
            foreach (SettingInfo setting in _settings.Values)
                setting.Prop.SetValue(this, setting.Attr.DefaultValue, null);
        }

        /// <summary>
        /// Resets all settings to their default values.
        /// </summary>
        public void Reset()
        {
            LoadDefaultValues();
        }

        /// <summary>
        /// Saves current state in the registry.
        /// </summary>
        public void Save()
        {
            foreach (SettingInfo setting in _settings.Values)
                Save(setting);
        }

        /// <summary>
        /// Gets a serialized version of a setting's value.
        /// </summary>
        /// <param name="name">The setting's name.</param>
        /// <returns>The current value for this setting, or <code>null</code> if it has not been initialized.</returns>
        public string GetSettingValue(string name)
        {
            object value = _settings[name].Prop.GetValue(this, null);
            // Serialized with ToString, which is what DeserializeOption must parse back.
            return value == null ? null : value.ToString();
        }

        /// <summary>
        /// Sets a setting's value.
        /// </summary>
        /// <param name="name">The setting's name.</param>
        /// <param name="value">The new value for this setting, serialized.</param>
        public void SetSettingValue(string name, string value)
        {
            SettingInfo setting = _settings[name];

            // An unknown name throws KeyNotFoundException; null takes the default.
            setting.Prop.SetValue(this, DeserializeOption(value, setting.Prop.PropertyType) ?? setting.Attr.DefaultValue, null);
        }

        /// <summary>
        /// Gets serialized versions of all settings' values.
        /// </summary>
        /// <returns>A map setting names -> serialized values.</returns>
        public IEnumerable<KeyValuePair<string, string>> GetSettingsValues()
        {
            // Unlike GetSettingValue, a null value is reported as an empty string.
            return GetSettings().Select(s => new KeyValuePair<string, string>(s.Name, (s.Prop.GetValue(this, null) ?? string.Empty).ToString()));
        }

        #endregion


        #region Private methods

        private class SettingInfo
        {
            public SettingAttribute Attr;
            public PropertyInfo Prop;
            /// <summary>
            /// The attribute name overrides the property name and is the registry value name.
            /// </summary>
            public string Name { get { return Attr.Name ?? Prop.Name; } }
        }

        private IEnumerable<SettingInfo> GetSettings()
        {
            foreach (PropertyInfo property in GetType().GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                object[] attrs = property.GetCustomAttributes(typeof(SettingAttribute), true);

                if (attrs.Length > 0)
                    yield return new SettingInfo { Prop = property, Attr = (SettingAttribute)attrs[0] };
            }
        }

        private SettingInfo GetSettingInfo(string propertyName)
        {
            PropertyInfo property = GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (property == null)
                return null;

            object[] attrs = property.GetCustomAttributes(typeof(SettingAttribute), true);
            if (attrs.Length == 0)
                return null;

            return new SettingInfo { Prop = property, Attr = (SettingAttribute)attrs[0] };
        }

        private void Save(SettingInfo settingInfo)
        {
            // Settings marked as not persisted are never written or deleted.
            if (!settingInfo.Attr.Persist)
                return;

            object value = settingInfo.Prop.GetValue(this, null);
            try
            {
                // A null value deletes the registry entry, which Load then reads back as the
                // default.
                if (value == null)
                {
                    Miscellaneous.Registry.Delete(settingInfo.Name, _registryKey);
                }
                else
                {
                    Miscellaneous.Registry.Export(settingInfo.Name, value.ToString(), _registryKey);
                }
            }
            catch(Exception ex)
            {
                // Registry failures are only logged, so a save never throws to the caller.
                Log.Main.Error(ex.ToString());
            }
        }

        private void RegistryOptions_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Each changed setting property is saved on its own; other property changes are only
            // logged.
            SettingInfo setting = GetSettingInfo(e.PropertyName);

            if (setting != null)
                Save(setting);
            else
                Log.Main.Debug("No setting found for property {0}. Drop it.", e.PropertyName);
        }

        #endregion
    }
}
