/*
 * Maps one row of the PetaPoco "Objects" table, whose auto-increment ObjectId key identifies a
 * container name and object name pair.
 */
using PetaPoco;

namespace EvriLix.Swift.ObjectOperations
{
    [PetaPoco.TableName("Objects"), PrimaryKey("ObjectId", autoIncrement = true)]
    class BackupObjectRecord
    {
        [PetaPoco.Column]
        public long ObjectId { get; set; }

        [PetaPoco.Column]
        public string ContainerName { get; set; }

        [PetaPoco.Column]
        public string ObjectName { get; set; }
    }
}
