using Telmeria.Hubic.Interface;

namespace Telmeria.Hubic.Sync
{
    /// <summary>
    /// A container over the local file system whose properties cannot change.
    /// </summary>
    public class FrozenLocalContainer : IContainer
    {
        #region Properties

        /// <summary>
        /// Gets its name.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Gets its local path.
        /// </summary>
        public string LocalPath { get; private set; }

        /// <summary>
        /// Gets its type.
        /// </summary>
        public ContainerKind Kind { get; private set; }

        /// <summary>
        /// Gets a user-friendly display name.
        /// </summary>
        public string DisplayName { get; private set; }

        #endregion


        #region Constructors

        /// <summary>
        /// Creates a container over local file system whose properties cannot change.
        /// </summary>
        /// <param name="name">Its name.</param>
        /// <param name="localPath">Its local path.</param>
        /// <param name="kind">Its type.</param>
        /// <param name="displayName">Its optional display name.</param>
        public FrozenLocalContainer(string name, string localPath, ContainerKind kind, string displayName = null)
        {
            Name = name;
            LocalPath = localPath;
            Kind = kind;
            // With no display name given, the name is shown instead, so DisplayName is never null
            // unless name is.
            DisplayName = displayName ?? name;
        }

        #endregion
    }
}
