namespace Telmeria.Hubic.Sync.Miscellaneous
{
    using System;

    /// <summary>
    /// Marks a method as a command reachable through Command.Execute by its path segments.
    /// </summary>
    [AttributeUsageAttribute(AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
    public class CommandActionAttribute : Attribute
    {
        /// <summary>
        /// Textual description of the method.
        /// </summary>
        public string Description;

        /// <summary>
        /// Path of the action, to use with Command.Execute.
        /// </summary>
        public string[] Path;

        /// <summary>
        /// Marks method as action with given path (to use in Command.Execute).
        /// </summary>
        public CommandActionAttribute(params string[] path)
        {
            // Calling with no arguments gives an empty path array, not null.
            this.Path = path;
        }
    }
}
