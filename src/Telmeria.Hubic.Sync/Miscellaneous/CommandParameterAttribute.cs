namespace Telmeria.Hubic.Sync.Miscellaneous
{
    using System;

    /// <summary>
    /// Describes one command method parameter; a parameter without this attribute can use Default.
    /// </summary>
    [AttributeUsageAttribute(AttributeTargets.Parameter, AllowMultiple = false)]
    public class CommandParameterAttribute : Attribute
    {
        /// <summary>
        /// Interpretation of this parameter (usually positional).
        /// </summary>
        public ParamKind Kind = ParamKind.Positional;

        /// <summary>
        /// Textual description of the parameter.
        /// </summary>
        public string Description;

        /// <summary>
        /// Shared fallback instance: positional, with an empty description; its fields are
        /// writable, so changing them affects every user.
        /// </summary>
        public static readonly CommandParameterAttribute Default = new CommandParameterAttribute
        {
            Kind = ParamKind.Positional,
            Description = string.Empty,
        };
    }
}
