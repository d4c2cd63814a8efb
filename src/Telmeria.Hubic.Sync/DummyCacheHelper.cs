/*
 * Implements ICacheHelper without caching anything: Get returns the account's DummyHash whatever
 * the arguments, and Put, Delete and Clear do nothing.
 */
using Telmeria.Hubic.Interface;
using System;

namespace Telmeria.Hubic.Sync
{
    public class DummyCacheHelper : ICacheHelper
    {
        private IAccount _account;

        public DummyCacheHelper(IAccount account)
        {
            _account = account;
        }

        public IHash Get(IContainer cont, string relativePath, DateTime currentLastModified)
        {
            return _account.DummyHash;
        }

        public void Put(IContainer cont, string relativePath, DateTime lastModified, IHash hash)
        {
        }

        public void Delete(IContainer cont, string relativePath)
        {
        }

        public void Clear()
        {
        }
    }
}
