using System;
using System.Runtime.InteropServices;

namespace ExchangeSDK.Snippets.CSharp
{
	/// <summary>
	/// Sets the process error mode through kernel32's SetErrorMode, so that Windows shows no
	/// dialog box on critical errors. Windows only: elsewhere the call throws, and Main ignores it.
	/// </summary>
	public class ChangeErrorMode
	{
		[Flags]
		public enum ErrorModes : uint
		{
			FailCriticalErrors = 0x0001,
			NoGpFaultErrorBox = 0x0002,
			NoAlignmentFaultExcept = 0x0004,
			NoOpenFileErrorBox = 0x8000
		}

		[DllImport("kernel32.dll")]
		private static extern ErrorModes SetErrorMode(ErrorModes mode);

		public ChangeErrorMode(ErrorModes mode)
		{
			SetErrorMode(mode);
		}
	}
}
