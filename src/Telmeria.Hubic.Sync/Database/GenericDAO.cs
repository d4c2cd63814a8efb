using System;
using Telmeria.Utility;
using PetaPoco;
using System.Text.RegularExpressions;

namespace Telmeria.Hubic.Sync.Database
{
    /// <summary>
    /// GenericDAO is an object containing a single identifier (Id)
    /// for object retrieval precision.
    /// PetaPoco doesn't manage well virtual and abstract classes (leading to
    /// undesired recursions), so the Id property is defined as virtual,
    /// thus, should be explicitally redefined in inheriting classes.
    /// </summary>
    public abstract class GenericDAO
    {
        /// <summary>
        /// Gets the identifier of the synchronized item.
        /// This value <c>MUST</c> be defined for each database entity.
        /// </summary>
        [Column]
        public virtual long? Id { get; set; }

        /// <summary>
        /// A simple flag returning <code>true</code> if entity has been
        /// saved in database, <code>false</code> otherwise.
        /// </summary>
        public virtual bool IsSaved { get { return Id != null; } }

        /// <summary>
        /// Copy other instance of type `Extension<typeof(this)>' into this
        /// </summary>
        /// <param name="other">Object to copy from</param>
        /// <param name="copyId">Copy "Id" from other if set to true</param>
        public void CopyFrom(GenericDAO other, bool copyId = false)
        {
            // Property values are copied by name, so both objects must have the same runtime type.
            // A null other throws NullReferenceException here.
            if (this.GetType() != other.GetType())
                throw new ArgumentException("Bad type", "other");
            foreach (var prop in GetType().GetProperties())
            {
                // Id is skipped unless copyId is set, so by default the target keeps its own
                // database row.
                if (copyId || prop.Name != "Id")
                {
                    if (prop.CanWrite)
                        try
                        {
                            prop.SetValue(this, other.GetType().GetProperty(prop.Name).GetValue(other, null), null);
                        }
                        catch (Exception ex)
                        {
                            // A property that fails to copy is logged and skipped, and the rest
                            // are still copied.
                            Log.Main.Error(ex.ToString());
                        }
                }
            }
        }

        /// <summary>
        /// Saves the object in database
        /// </summary>
        public virtual void Save()
        {
            Telmeria.Hubic.Sync.Model.Instance.DBHandler.Update(this);
        }

        /// <summary>
        /// Matches the LIKE wildcards % and _, plus the backslash escape character itself.
        /// </summary>
        readonly static Regex _PrefixEscape = new Regex(@"[\\%_]");
        /// <summary>
        /// Helper to be used to perform LIKE 'foo%' matches on raw contents.
        /// </summary>
        protected static string LikePrefix(string content)
        {
            // Prefixes each special character with a backslash, then appends %. Example: "a_b"
            // gives "a\_b%". The SQL that uses it must declare ESCAPE '\'.
            return _PrefixEscape.Replace(content, @"\$&") + '%';
        }
    }
}
