/*
 * Three XAML markup extensions that turn a resource key into display text. Each looks the key up
 * in the Translations resource manager under Translations.Culture, and shows the raw key when no
 * string is found. Str returns the text as it is. Label passes it as the argument of the COLON_FMT
 * format. Fmt uses it as a format string filled from up to four optional parameters.
 */
using System;
using System.Windows.Markup;
using System.Collections.Generic;

namespace Telmeria.Hubic.Sync.WPF.View.I18nExtensions
{
    [MarkupExtensionReturnType(typeof(String))]
    class Str : MarkupExtension
    {
        [ConstructorArgument("key")]
        public string Key { get; set; }

        public Str(String key)
        {
            Key = key;
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            // The ?? fallback makes a missing key visible in the UI as the key itself, instead of
            // an empty value.
            return Translations.ResourceManager.GetString(Key, Translations.Culture) ?? Key;
        }
    }

    [MarkupExtensionReturnType(typeof(String))]
    class Label : MarkupExtension
    {
        [ConstructorArgument("key")]
        public string Key { get; set; }

        public Label(String key)
        {
            Key = key;
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            // The translated text, or the key, is the single argument of COLON_FMT, so every label
            // goes through the same format.
            return String.Format(Translations.COLON_FMT, Translations.ResourceManager.GetString(Key, Translations.Culture) ?? Key);
        }
    }

    [MarkupExtensionReturnType(typeof(String))]
    class Fmt : MarkupExtension
    {
        [ConstructorArgument("key")]
        public string Key { get; set; }
        public object p1 { get; set; }
        public object p2 { get; set; }
        public object p3 { get; set; }
        public object p4 { get; set; }

        public Fmt(String key)
        {
            Key = key;
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            // Parameters are collected only up to the first null one. With p1 set, p2 null and p3
            // set, only p1 reaches String.Format, which throws a FormatException for any
            // placeholder index past the array.
            List<object> pList = new List<object>(4);
            if (p1 != null)
            {
                pList.Add(p1);
                if (p2 != null)
                {
                    pList.Add(p2);
                    if (p3 != null)
                    {
                        pList.Add(p3);
                        if (p4 != null)
                        {
                            pList.Add(p4);
                        }
                    }
                }
            }
            return String.Format(Translations.ResourceManager.GetString(Key, Translations.Culture) ?? Key, pList.ToArray());
        }
    }
}
