using System;
using System.Text;

namespace Telmeria.Hubic.Sync.Miscellaneous
{
    public static class StringUtils
    {
        /// <summary>
        /// "  hello world " gives "Hello world.". Null, empty or blank input is returned as is. The
        /// rest of the text keeps its case.
        /// </summary>
        public static string AsSentence(this string input)
        {
            if (String.IsNullOrWhiteSpace(input)) return input;
            input = input.Trim();
            var output = new StringBuilder(input.Length);
            output.Append(Char.ToUpper(input[0]));
            output.Append(input.Substring(1));
            if (!input.EndsWith("."))
                output.Append('.');
            return output.ToString();
        }
    }
}
