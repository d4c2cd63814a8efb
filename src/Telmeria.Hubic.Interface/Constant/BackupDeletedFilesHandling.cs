/*
 * Backup policy for deleted files; the implicit values are 0 to 3.
 */
namespace Telmeria.Hubic.Interface.Constant
{
	public enum BackupDeletedFilesHandling {
		Keep,
		Delete,
		Undecided,
		Deciding
	}
}
