using System;

namespace Telmeria.Hubic.Interface
{
    /// <summary>
    /// Helper class to speed-up a change comparison by saving previous path information in cache
    /// </summary>
    public interface ICacheHelper
    {
        /// <summary>
        /// Get previous hash of an object
        /// </summary>
        /// <param name="cont">Owner container</param>
        /// <param name="relativePath">Object identifier</param>
        /// <param name="currentLastModified">Last modification date, used to check whether we can compare the change or not</param>
        /// <returns>Hash value, sent back to caller if last modification times are equal. Null if not, which means that the object has changed since last time.</returns>
        IHash Get(IContainer cont, string relativePath, DateTime currentLastModified);

        /// <summary>
        /// Insert informations about the last known version of an object
        /// </summary>
        /// <param name="cont">Owner container</param>
        /// <param name="relativePath">Object identifier</param>
        /// <param name="lastModified">Last modification time</param>
        /// <param name="hash">Hash value</param>
        void Put(IContainer cont, string relativePath, DateTime lastModified, IHash hash);

        /// <summary>
        /// Remove the reference to an object after a deletion.
        /// </summary>
        void Delete(IContainer cont, string relativePath);

        /// <summary>
        /// Remove all informations in the cache backend. Should be used only on a full cleanup.
        /// </summary>
        void Clear();
    }
}
