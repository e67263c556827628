using System.IO;
using System.Text.RegularExpressions;

namespace IM3Tools_Common
{
	/// <summary>
	/// Base of an app's main object; holds the parameters that the setup parses.
	/// </summary>
	public abstract class AppMain
	{
		public enum FileFormat { NONE, IM3, XML }
		public enum XPathDataFormat { NONE, DAT, XML }

		public static string InFileSpec;
		public static string OutDir;
		public static string OutFileSpec;
		public static string XPathExpression;
		public static string InjectFileSpec;
		public static FileFormat InputFileFormat;
		public static FileFormat OutputFileFormat;
		public static XPathDataFormat FragFileFormat;
		/// <summary>/t: D values of more bytes are left out of the XML form; int.MaxValue means no /t.</summary>
		public static int MaxXmlDataLength = int.MaxValue;

		public abstract void Main();

		/// <summary>Collapses each run of directory separators into one, but at the start of the path.</summary>
		protected static string stripDoubledDirectorySeparator(string _path)
		{
			string separators = "[" + Regex.Escape(new string(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar })) + "]";
			return Regex.Replace(_path, "(?<=.)(" + separators + ")" + separators + "+", "$1");
		}
	}
}
