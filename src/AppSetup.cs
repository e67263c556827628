/*
 * Parses the command line into static settings on the shared AppMain. The first argument is the
 * input file and the second is the output format. The remaining arguments are options, each
 * followed by its value. Finally it derives the fragment format from /x and /i and rejects option
 * combinations that don't fit the chosen output. Errors call abortApp with code 3; a help switch
 * calls it with code 0.
 */
using System;
using System.IO;
using CommonMain = IM3Tools_Common.AppMain;

namespace ConvertIM3
{
	internal class AppSetup : IM3Tools_Common.AppSetup
	{
		private AppSetup()
		{
		}

		public AppSetup(AppMain _appMain) : base(_appMain)
		{
		}
		
		public override void parseCommandTail(string[] _args)
		{
			// Both the input file and the output format are required.
			if (_args.Length < 2)
				abortApp(null, 3);
			CommonMain.InFileSpec = _args[0];
			//determine the specified output file format
			switch (_args[1].ToUpper())
			{
				case "IM3": CommonMain.OutputFileFormat = CommonMain.FileFormat.IM3; break;
				case "XML": CommonMain.OutputFileFormat = CommonMain.FileFormat.XML; break;
				// DAT sets the fragment format instead of OutputFileFormat.
				case "DAT": CommonMain.FragFileFormat   = CommonMain.XPathDataFormat.DAT; break;
				default:	abortApp("Invalid parameter: " + _args[1], 3);  break;
			}
			//parse the remaining command options
			string value = null;
			for (int i = 2; i < _args.Length; i++)
			{
				string arg = _args[i];
				// value holds the option name taken from the previous argument, so this argument
				// becomes its value; for example "/o out" sets OutDir to "out".
				switch (value)
				{
				case "o":
					CommonMain.OutDir = arg;
					value = null;
					break;
				case "t":
					// Rejects a non-numeric or negative length.
					if (!int.TryParse(arg, out CommonMain.MaxXmlDataLength)
						|| CommonMain.MaxXmlDataLength < 0)
						abortApp(string.Format("Invalid value {0} for /t", arg), 3);
					value = null;
					break;
				case "x":
					CommonMain.XPathExpression = arg;
					value = null;
					break;
				case "i":
					CommonMain.InjectFileSpec = arg;
					value = null;
					break;
				case null:
					// Everything after the switch character becomes value, so an unknown name such
					// as "/q" is only rejected when its value arrives and hits the default case. A
					// lone "/" is invalid.
					if (arg[0] == '/' || arg[0] == '-')
					{
						if (arg.Length >= 2)
						{
							if (arg[1].Equals('?'))
								abortApp(null, 0);
							else
								value = arg.Substring(1);
							continue;
						}
					}
					abortApp("Invalid parameter: " + arg, 3);
					break;
				default:
					abortApp("Invalid parameter: " + arg, 3);
					break;
				}
			}
			// A trailing option was given no value.
			if (value != null)
			{
				abortApp(string.Format("Missing value for parameter: -{0}", value), 3);
			}

			//when /x is used without /i, output to XML becomes an XPath target
			if (!string.IsNullOrWhiteSpace(CommonMain.XPathExpression))
			{
				if (string.IsNullOrWhiteSpace(CommonMain.InjectFileSpec))
				{
					// /x with XML output and no /i means XPath extraction, so there is no
					// whole-document output.
					if (CommonMain.OutputFileFormat.Equals(CommonMain.FileFormat.XML))
					{
						CommonMain.FragFileFormat   = CommonMain.XPathDataFormat.XML;
						CommonMain.OutputFileFormat = CommonMain.FileFormat.NONE;
					}
				}
				else
				{
					//determine data format of injected fragment file, if any
					switch (Path.GetExtension(CommonMain.InjectFileSpec).ToLower())
					{
					case ".dat":	CommonMain.FragFileFormat = CommonMain.XPathDataFormat.DAT; break;
					case ".xml":	CommonMain.FragFileFormat = CommonMain.XPathDataFormat.XML; break;
					default:		throw new ApplicationException(string.Format(
										"unrecognized file format '{0}' for inject data file: {1}",
										Path.GetExtension(CommonMain.InjectFileSpec).ToLower(), CommonMain.InjectFileSpec));
					}
				}
			}
			//validate impact of specified options
			if (CommonMain.MaxXmlDataLength < int.MaxValue && CommonMain.OutputFileFormat != CommonMain.FileFormat.XML)
				abortApp("Parameter /t is supported only for XML output.", 3);
			if (!string.IsNullOrWhiteSpace(CommonMain.InjectFileSpec) && CommonMain.OutputFileFormat == CommonMain.FileFormat.NONE)
				abortApp("Parameter /i is supported only for IM3 or XML output.", 3);
		}
	}
}
