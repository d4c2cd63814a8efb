/*
 * Backup intervals in seconds, for example Daily = 86400; Never is -1.
 */
namespace Telmeria.Hubic.Interface.Constant
{
	public enum BackupFrequency {
		Never = -1,
		Hourly = 60 * 60,
		Daily = 60 * 60 * 24,
		Weekly = 60 * 60 * 24 * 7
	}
}
