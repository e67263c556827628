using System;

namespace IM3Tools_Common
{
	/// <summary>
	/// Helpers shared by the IM3 tools.
	/// </summary>
	public static class IM3Common
	{
		/// <summary>Writes the formatted line to the console.</summary>
		public static void CDPrint(string _format, params object[] _args)
		{
			Console.WriteLine(_format, _args);
		}
	}
}
