using IM3Tools_Common;
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;

namespace ConvertIM3
{
	public class AppMain : IM3Tools_Common.AppMain
	{
		private static Regex m_rgXpathNameValue = new Regex(@"@name=['""]([^'""]+)['""]", RegexOptions.Compiled);
		private static Regex m_rgXpathAttrValue = new Regex(@"@(\w+)$", RegexOptions.Compiled);

		private string buildOutputFilenameTail(string ext)
		{
			if (string.IsNullOrWhiteSpace(XPathExpression))
				return ext;  //no /x: use plain file extension
			// Injection output ignores the XPath content in the name, so it is always ".injected"
			// plus the extension.
			if (!string.IsNullOrWhiteSpace(InjectFileSpec))
				return ".injected" + ext;
			//generate a tail string based on the @name value, if any, and any number of @att values
			MatchCollection rgNames = m_rgXpathNameValue.Matches(XPathExpression);
			string filenameTail = string.Empty;
			foreach (Match match in rgNames)
			{
				filenameTail += ".";
				filenameTail += match.Groups[1];
			}
			rgNames = m_rgXpathAttrValue.Matches(XPathExpression);
			// Only one trailing match is possible because of the "$" anchor, so at most one
			// attribute part is added.
			if (rgNames.Count == 1)
			{
				filenameTail = filenameTail + "." + rgNames[0].Groups[1];
			}
			return filenameTail + ext;
		}
	
		/// <summary>
		/// Sets the input format, output directory and output path; must run before any file is
		/// read.
		/// </summary>
		private void buildFileSpecs()
		{
			//determine primary input file format
			switch (Path.GetExtension(InFileSpec).ToLower())
			{
				case ".im3":	InputFileFormat = FileFormat.IM3; break;
				case ".xml":	InputFileFormat = FileFormat.XML; break;
				default:		throw new ApplicationException("unrecognized input file format: " + Path.GetExtension(InFileSpec).ToLower());
			}

			//verify /o value, or build from input file name
			if (string.IsNullOrWhiteSpace(OutDir))
				OutDir = Path.GetDirectoryName(InFileSpec);
			// An input named without a folder gives an empty OutDir: the current folder.
			if (OutDir.Length > 0 && !Directory.Exists(OutDir))
				throw new ApplicationException("Output directory does not exist: " + OutDir);

			//build output file name
			string ext = OutputFileFormat.Equals(FileFormat.IM3) ? ".im3"
						: OutputFileFormat.Equals(FileFormat.XML) ? ".xml"
						: FragFileFormat.Equals(XPathDataFormat.XML) ? ".xml"
						: ".dat";
			string tail = buildOutputFilenameTail(ext);
			// The output base name always comes from the input file, so outputs land beside each
			// other when /o is omitted.
			OutFileSpec = Path.Combine(OutDir, Path.GetFileNameWithoutExtension(InFileSpec) + tail);
			// Combining a directory that already ends in a separator can give a doubled separator
			// that would defeat the overwrite check below.
			OutFileSpec = stripDoubledDirectorySeparator(OutFileSpec);

			//check for input and output file names being the same
			if (OutFileSpec.Equals(InFileSpec, StringComparison.InvariantCultureIgnoreCase))
				throw new ApplicationException("Output may not overwrite input file: " + InFileSpec);
		}
	
		/// <summary>Use the target XML Document to embed an injected fragment of data.
		/// Return whether the fragment was injected.</summary>
		private bool injectFragment(XmlDocument _xd)
		{
			if  (string.IsNullOrWhiteSpace(InjectFileSpec))
				return false;
			// Any fragment format other than DAT is treated as XML.
			if (FragFileFormat.Equals(XPathDataFormat.DAT))
				IM3Document.InjectDat(_xd);
			else
				IM3Document.InjectXml(_xd);
			return true;
		}

		/// <summary>Given a document in IM3 binary format and/or it's equivalent
		/// XML document, convert the data in accordance with the app parameters.</summary>
		private void convertFromTo(IM3Document _im3d, XmlDocument _xd)
		{
			// NONE output means an XPath extraction, so the fragment format picks the extractor.
			switch (OutputFileFormat)
			{
			case FileFormat.IM3:
				_im3d.Save(OutFileSpec);
				break;
			case FileFormat.XML:
				_xd.Save(OutFileSpec);
				break;
			default:
				switch (FragFileFormat)
				{
				case XPathDataFormat.DAT:
					_im3d.ExtractDat(_xd);
					break;
				case XPathDataFormat.XML:
					_im3d.ExtractXml(_xd);
					break;
				default:
					throw new ApplicationException("unknown output file format");
				}
				break;
			}
			// Reports the size read back from disk, so it reflects whatever the save or extract
			// wrote.
			IM3Common.CDPrint("{0} bytes written to {1}", new FileInfo(OutFileSpec).Length, OutFileSpec);
		}

		public override void Main()
		{
			buildFileSpecs();
			switch (InputFileFormat)
			{
			case FileFormat.IM3:
				IM3Document im3d = null;
				try
				{
					//Read input file
					im3d = IM3Document.Load(InFileSpec);
					// The XML form is built even without injection because XML output and
					// extraction both work from it.
					XmlDocument xd = im3d.ToXML();
					//optionally inject data fragment into document
					if (injectFragment(xd))
					{
						//switch to the injected version of the document
						im3d.Dispose();
						// Rebuilding from the injected XML keeps the binary and XML views in step;
						// the old instance is disposed first because it is replaced.
						im3d = IM3Document.FromXML(xd);
					}
					//generate outputs
					convertFromTo(im3d, xd);
				}
				finally
				{
					//close the .im3 input file
					if (im3d != null)
						im3d.Dispose();
				}
				break;
			case FileFormat.XML:
				//Read input file
				XmlDocument doc = new XmlDocument();
				doc.Load(InFileSpec);
				//optionally inject data fragment into document
				injectFragment(doc);
				//convert doc to IM3Document, always use disposable pattern
				using (IM3Document im3dFromXml = IM3Document.FromXML(doc))
					//generate outputs
					convertFromTo(im3dFromXml, doc);
				break;
			default:
				throw new ApplicationException("unknown input file format");
			}
		}
	}
}
