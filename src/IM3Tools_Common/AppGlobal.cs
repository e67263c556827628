using System;

namespace IM3Tools_Common
{
	/// <summary>
	/// Shared launcher: parses the command line, then runs the app.
	/// </summary>
	public abstract class AppGlobal
	{
		/// <summary>Runs the app; an exception ends it with its message and exit code 1.</summary>
		protected static void Launch(AppSetup _appSetup, string[] _args)
		{
			try
			{
				_appSetup.parseCommandTail(_args);
				_appSetup.AppMain.Main();
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.Message);
				Environment.Exit(1);
			}
		}
	}
}
