using System;
using System.IO;
using System.Reflection;

namespace IM3Tools_Common
{
	/// <summary>
	/// Base of an app's command-line parser; keeps the app's main object for the launcher.
	/// </summary>
	public abstract class AppSetup
	{
		/// <summary>Run by the launcher after parsing.</summary>
		internal AppMain AppMain { get; }

		protected AppSetup()
		{
		}

		protected AppSetup(AppMain _appMain)
		{
			AppMain = _appMain;
		}

		/// <summary>Sets AppMain's parameters from the command line.</summary>
		public abstract void parseCommandTail(string[] _args);

		/// <summary>Writes the message, if any, and the usage text, then ends the program.</summary>
		protected void abortApp(string _msg, int _exitCode)
		{
			if (_msg != null)
				Console.WriteLine(_msg);
			// The usage text ships beside the program as <entry assembly name>Usage.txt.
			string usageFileSpec = Path.Combine(AppContext.BaseDirectory, Assembly.GetEntryAssembly().GetName().Name + "Usage.txt");
			Console.Write(File.ReadAllText(usageFileSpec));
			Environment.Exit(_exitCode);
		}
	}
}
