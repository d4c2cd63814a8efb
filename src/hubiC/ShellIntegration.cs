/*
 * Lets the process permit or block system sleep through SetThreadExecutionState.
 */
using System;
using System.Runtime.InteropServices;

namespace Telmeria.Hubic.Sync.WPF
{
	class ShellIntegration
	{
		[FlagsAttribute]
		public enum EXECUTION_STATE : uint
		{
			ES_AWAYMODE_REQUIRED = 0x00000040,
			ES_CONTINUOUS = 0x80000000,
			ES_DISPLAY_REQUIRED = 0x00000002,
			ES_SYSTEM_REQUIRED = 0x00000001
		}

		[DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		private static extern EXECUTION_STATE SetThreadExecutionState(EXECUTION_STATE esFlags);

		public static void AllowSleepMode(bool allow)
		{
			// ES_CONTINUOUS keeps the setting until the next call; false adds ES_SYSTEM_REQUIRED
			// to keep the system awake, true clears it.
			SetThreadExecutionState(EXECUTION_STATE.ES_CONTINUOUS | (allow ? 0 : EXECUTION_STATE.ES_SYSTEM_REQUIRED));
		}
	}
}
