using System;

namespace Telmeria.Hubic.Interface
{
    /// <summary>
    /// Object which can be stored in an IContainer
    /// </summary>
    public interface IStorableObject
    {
        /// <summary>
        /// Container which contains this file
        /// </summary>
        IContainer IContainer { get; }

        /// <summary>
        /// Path of the object relative to the container
        /// </summary>
        string RelativePath { get; }

        /// <summary>
        /// Hash of the object, if any
        /// </summary>
        IHash Hash { get; }

        /// <summary>
        /// Length in bytes, if any
        /// </summary>
        long Size { get; }

        /// <summary>
        /// If true, the object identified will be a directory
        /// </summary>
        bool Folder { get; }

        /// <summary>
        /// MIME type of the object
        /// </summary>
        string MimeType { get; }
    }

    /// <summary>
    /// DisplayName falls back to Name when none is given, so it is never null unless Name is.
    /// </summary>
    public class ContainerDescriptor : IContainer
    {
        public ContainerDescriptor(string name, ContainerKind kind, string displayName = null)
        {
            Name = name;
            Kind = kind;
            // With no display name, a container "default" also displays as "default".
            DisplayName = displayName ?? name;
        }

        public string Name { get; set; }

        public ContainerKind Kind { get; set; }

        public string DisplayName { get; set; }
    }

    /// <summary>
    /// Folder is not stored: it is derived from MimeType, so setting MimeType later also changes
    /// Folder.
    /// </summary>
    public class StorableObjectDescriptor : IStorableObject
    {
        /// <summary>
        /// Size -1 means unknown, which IsComplete treats as incomplete.
        /// </summary>
        public StorableObjectDescriptor(IContainer container, string relativePath, bool folder = false, IHash hash = null, long size = -1, string contentType = Constant.Backend.FILE_CONTENT_TYPE)
        {
            this.IContainer = container;
            this.RelativePath = relativePath;
            this.Hash = hash;
            this.Size = size;
            // The folder flag overrides contentType, so a folder always starts with the directory
            // content type.
            this.MimeType = folder ? Constant.Backend.DIRECTORY_CONTENT_TYPE : contentType;
        }

        public IContainer IContainer { get; set; }

        public string RelativePath { get; set; }

        public IHash Hash { get; set; }

        public long Size { get; set; }

        public bool Folder { get { return this.MimeType == Constant.Backend.DIRECTORY_CONTENT_TYPE; } }

        public string MimeType { get; set; }
    }

    public static class IStorableObjectUtility
    {
        public static string GetFullPath(this IStorableObject obj)
        {
            // Container "default" with path "a/b" gives "{default}/a/b".
            return '{' + obj.IContainer.Name + "}/" + obj.RelativePath;
        }

        public static bool IsParentOf(this IStorableObject obj, IStorableObject other)
        {
            // An empty path is the container root, so it becomes the parent of every non-empty
            // path in the same container.
            string path = obj.RelativePath == "" ? "" : obj.RelativePath + '/';
            // The trailing '/' stops "a" from matching "ab/c". Containers are compared by Name
            // only.
            return obj.IContainer.Name == other.IContainer.Name
                && other.RelativePath.StartsWith(path)
                && other.RelativePath != "";
        }


        /// <summary>
        /// Complete means a hash is present, the size is known (not -1) and a MIME type is set.
        /// </summary>
        public static bool IsComplete(this IStorableObject obj)
        {
            return obj.Hash != null && obj.Size >= 0 && obj.MimeType != null;
        }
    }
}
