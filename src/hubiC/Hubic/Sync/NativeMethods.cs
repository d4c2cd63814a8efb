using System;
using System.Runtime.InteropServices;
using System.Runtime.Remoting.Messaging;
using System.Security;
using System.Windows.Interop;

namespace Telmeria.Hubic.Sync
{
	[SuppressUnmanagedCodeSecurity]
	internal static class NativeMethods
	{
		/// <summary>Delegate for MessageHandling</summary>
		///
		/// <param name="uMsg">Windows message ID</param>
		/// <param name="wParam">WParam of message</param>
		/// <param name="lParam">LParam of message</param>
		/// <param name="handled">Whether or not the message was handled by the delegate</param>
		///
		/// <returns>
		/// If the message has been handled by the callee, additional processing in the calling code may be skipped.
		///
		/// Depending on context, this may lead to a different return value being returned to the caller.
		/// </returns>
		public delegate IntPtr MessageHandler(WM uMsg, IntPtr wParam, IntPtr lParam, out bool handled);

		#region CommandLineToArgvW

		/// <summary>P/Invoke CommandLineToArgvW, see: http://msdn.microsoft.com/en-us/library/bb776391(v=vs.85).aspx</summary>
		///
		/// <param name="cmdLine">
		/// The <Desc cref="cmdLine" /> parameter is a pointer to a null-terminated Unicode string that contains the full
		/// command line. If the command line is empty, the called function returns the path to the current executable
		/// module.
		/// </param>
		/// <param name="numArgs">Number of arguments</param>
		///
		/// <returns>
		/// If the function succeeds, the return value is an array of string pointers. This array consists of the full path
		/// to the executable module followed by one element for each argument. Each element is a pointer to a
		/// null-terminated Unicode string.
		///
		/// The shell allocates the memory for the array and does not free it.
		///
		/// Use the LocalFree function to free the memory when you have finished using it.
		///
		/// If the function fails, the return value is NULL.
		/// </returns>
		[DllImport("shell32.dll", EntryPoint = "CommandLineToArgvW", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern IntPtr _CommandLineToArgvW(
			[MarshalAs(UnmanagedType.LPWStr)] string cmdLine,
			out int numArgs);

		/// <summary>P/Invoke LocalFree, see: http://msdn.microsoft.com/en-us/library/windows/desktop/aa366730(v=VS.85).aspx</summary>
		///
		/// <param name="hMem">Handle to local memory object</param>
		///
		/// <returns>
		/// If the function succeeds, the return value is NULL.
		/// If the function fails, the return value is a handle to the local memory object. To get extended error
		/// information, call GetLastError.
		/// </returns>
		[DllImport("kernel32.dll", EntryPoint = "LocalFree", SetLastError = true)]
		private static extern IntPtr _LocalFree(IntPtr hMem);

		/// <summary>Wrapper for P/Invokes AND Marshaling</summary>
		///
		/// <param name="cmdLine">Passed to p/invoke</param>
		///
		/// <returns>Array of strings</returns>
		public static string[] CommandLineToArgvW(string cmdLine)
		{
			IntPtr argv = IntPtr.Zero;
			try
			{
				int numArgs = 0;

				argv = _CommandLineToArgvW(cmdLine, out numArgs);
				if (argv == IntPtr.Zero)
				{
					throw new System.ComponentModel.Win32Exception();
				}
				var result = new string[numArgs];

				for (int i = 0; i < numArgs; i++)
				{
					IntPtr currArg = Marshal.ReadIntPtr(argv, i * Marshal.SizeOf(typeof(IntPtr)));
					result[i] = Marshal.PtrToStringUni(currArg);
				}

				return result;
			}
			finally
			{
				_LocalFree(argv);
			}
		}
		#endregion
	}
}
