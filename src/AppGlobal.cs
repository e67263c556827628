/*
 * Passes the command-line arguments to the inherited Launch, with a setup object built around this
 * tool's main object.
 */
using IM3Tools_Common;

namespace ConvertIM3
{
	internal class AppGlobal : IM3Tools_Common.AppGlobal
	{
		private static void Main(string[] args)
		{
			Launch(new AppSetup(new AppMain()), args);
		}
	}
}
