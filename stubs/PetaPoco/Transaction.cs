// Stand-in for PetaPoco's Transaction (PetaPoco is not served by the package registry); written
// from the callers in Telmeria.Hubic.Sync and Telmeria.EvriLix.
using System;

namespace PetaPoco
{
    /// <summary>
    /// One level of a possibly nested transaction: only the outermost level commits, and a level
    /// disposed without Complete() rolls the whole transaction back.
    /// </summary>
    public class Transaction : IDisposable
    {
        Database _db;

        public Transaction(Database db)
        {
            _db = db;
            _db.BeginTransaction();
        }

        public void Complete()
        {
            if (_db == null) return;
            _db.CompleteTransaction();
            _db = null;
        }

        public void Dispose()
        {
            if (_db == null) return;
            _db.AbortTransaction();
            _db = null;
        }
    }
}
