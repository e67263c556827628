/*
 * Tests the ConvertIM3 program end to end by starting it with dotnet as a separate process for
 * each run. Each test works in its own new temporary folder holding a copy of sample.im3, a
 * bad.im3 that is not an image cube, and an empty d/ output folder. Many tests chain runs, feeding
 * one run's output file to the next. Results are checked through XPath on XML output or through
 * raw bytes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml;
using Xunit;

namespace ConvertIM3.Tests
{
	/// <summary>
	/// Runs the built program as users do, a process a run, in a folder with the sample and d/.
	/// </summary>
	public class ConvertIM3Tests
	{
		private const string Exposure = ".//G[@name='SpectralBasisInfo']//D[@name='Exposure']";
		/// <summary>
		/// Selects the text node, not the element, so the tool's dataElement steps up to the parent
		/// D; the same path then serves both DAT extraction and injection.
		/// </summary>
		private const string Data = ".//D[@name='Data']/text()";
		/// <summary>
		/// xUnit makes a new instance for each test, so every test gets its own folder and cannot
		/// see another test's outputs.
		/// </summary>
		private readonly string m_dir = Directory.CreateTempSubdirectory().FullName;

		public ConvertIM3Tests()
		{
			File.Copy("sample.im3", path("sample.im3"));
			File.WriteAllText(path("bad.im3"), "no image cube");
			Directory.CreateDirectory(path("d"));
		}

		private string path(string _name)
		{
			return Path.Combine(m_dir, _name);
		}

		private (int, string) run(string[] _args)
		{
			// Only stdout is redirected, because the tool writes both its messages and its usage
			// text there, and the tests search that output.
			ProcessStartInfo start = new ProcessStartInfo("dotnet") { WorkingDirectory = m_dir, RedirectStandardOutput = true };
			start.ArgumentList.Add(typeof(ConvertIM3.AppMain).Assembly.Location);
			foreach (string arg in _args)
				start.ArgumentList.Add(arg);
			using (Process process = Process.Start(start))
			{
				// Reading to the end before WaitForExit keeps a full output pipe from stalling the
				// child process.
				string output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				return (process.ExitCode, output);
			}
		}

		private void ok(params string[] _args)
		{
			(int exitCode, string output) = run(_args);
			// The captured output is the failure message, so a failing run shows the tool's own
			// error.
			Assert.True(exitCode == 0, output);
		}

		private string text(string _name, string _xpath)
		{
			XmlDocument xd = new XmlDocument();
			xd.Load(path(_name));
			// SelectSingleNode gives null when nothing matches, so a missing node fails here with
			// NullReferenceException.
			return xd.SelectSingleNode(_xpath).InnerText;
		}

		[Fact]
		public void Im3ToXmlBesideInput()
		{
			ok("sample.im3", "XML");
			Assert.Equal("4 3 2", text("sample.xml", "/IM3//D[@name='Shape']"));
			Assert.Equal("2026-08-01 10:15:00", text("sample.xml", ".//D[@name='TimeStamp']"));
			Assert.Equal("12.5 0.3 100", text("sample.xml", Exposure));
		}

		[Fact]
		public void TLeavesOutLongerData()
		{
			// Shape 4 3 2 means 24 two-byte pixels, which is 48 bytes and over the /t limit of 16,
			// so Data keeps only a comment; Shape is short enough to keep its text.
			ok("sample.im3", "XML", "/t", "16", "/o", "d");
			Assert.Equal("", text("d/sample.xml", ".//D[@name='Data']"));
			Assert.Contains("48 bytes", text("d/sample.xml", ".//D[@name='Data']/comment()"));
			Assert.Equal("4 3 2", text("d/sample.xml", ".//D[@name='Shape']"));
		}

		[Fact]
		public void XmlToIm3GivesBackTheBytes()
		{
			ok("sample.im3", "XML");
			ok("sample.xml", "IM3", "/o", "d");
			// Equal bytes show that headers, counts and record lengths are all rebuilt exactly
			// from the XML.
			Assert.Equal(File.ReadAllBytes(path("sample.im3")), File.ReadAllBytes(path("d/sample.im3")));
		}

		[Fact]
		public void ExtractXml()
		{
			ok("sample.im3", "XML", "/x", Exposure, "/o", "d");
			Assert.Equal("12.5 0.3 100", text("d/sample.SpectralBasisInfo.Exposure.xml", "/IM3Fragment/D[@name='Exposure']"));
		}

		[Fact]
		public void ExtractDat()
		{
			ok("sample.im3", "DAT", "/x", Data, "/o", "d");
			// Pixel i is the ushort i*1000, for example 1000 for i = 1, written as two bytes.
			byte[] pixels = Enumerable.Range(0, 24).SelectMany(i => BitConverter.GetBytes((ushort)(i * 1000))).ToArray();
			Assert.Equal(pixels, File.ReadAllBytes(path("d/sample.Data.dat")));
		}

		[Fact]
		public void InjectDat()
		{
			// 48 bytes matches the size of the old Data; the values run from 200 down to 153.
			byte[] pixels = Enumerable.Range(0, 48).Select(i => (byte)(200 - i)).ToArray();
			File.WriteAllBytes(path("new.Data.dat"), pixels);
			File.WriteAllText(path("stamp.dat"), "a longer time stamp");
			ok("sample.im3", "IM3", "/x", Data, "/i", "new.Data.dat", "/o", "d");
			// Without /o the output lands beside its input in d/ and gains a second ".injected".
			ok("d/sample.injected.im3", "IM3", "/x", ".//D[@name='TimeStamp']", "/i", "stamp.dat");
			ok("d/sample.injected.injected.im3", "DAT", "/x", Data);
			ok("d/sample.injected.injected.im3", "XML");
			Assert.Equal(pixels, File.ReadAllBytes(path("d/sample.injected.injected.Data.dat")));
			Assert.Equal("a longer time stamp", text("d/sample.injected.injected.xml", ".//D[@name='TimeStamp']"));
		}

		[Fact]
		public void InjectXml()
		{
			ok("sample.im3", "XML", "/x", Exposure);
			// Three Exposure values become four, so the injected D record grows by one value.
			File.WriteAllText(path("new.xml"), File.ReadAllText(path("sample.SpectralBasisInfo.Exposure.xml")).Replace("12.5 0.3 100", "1 2.5 3 4"));
			ok("sample.im3", "XML");
			ok("sample.xml", "XML", "/x", Exposure, "/i", "new.xml", "/o", "d");
			ok("sample.im3", "IM3", "/x", Exposure, "/i", "new.xml");
			ok("sample.injected.im3", "XML");
			Assert.Equal("1 2.5 3 4", text("d/sample.injected.xml", Exposure));
			Assert.Equal("1 2.5 3 4", text("sample.injected.xml", Exposure));
		}

		[Theory]
		[InlineData(0, "Usage:", "sample.im3", "XML", "/?")]
		[InlineData(3, "Usage:", "sample.im3")]
		[InlineData(3, "Invalid value -1 for /t", "sample.im3", "XML", "/t", "-1")]
		[InlineData(3, "/t is supported only for XML output", "sample.im3", "IM3", "/t", "9")]
		[InlineData(3, "/i is supported only for IM3 or XML output", "sample.im3", "DAT", "/x", Data, "/i", "a.dat")]
		[InlineData(3, "Missing value for parameter: -o", "sample.im3", "XML", "/o")]
		[InlineData(3, "Invalid parameter: PNG", "sample.im3", "PNG")]
		[InlineData(1, "unrecognized input file format: .txt", "sample.txt", "XML")]
		[InlineData(1, "Output directory does not exist: none", "sample.im3", "XML", "/o", "none")]
		[InlineData(1, "Output may not overwrite input file: d/sample.xml", "d/sample.xml", "XML", "/o", "d//")]
		[InlineData(1, "/x .//D[@name='None'] selects 0", "sample.im3", "IM3", "/x", ".//D[@name='None']", "/i", "a.dat")]
		[InlineData(1, "Not an IM3 file: bad.im3", "bad.im3", "XML")]
		public void UsageAndMistakes(int _exitCode, string _message, params string[] _args)
		{
			(int exitCode, string output) = run(_args);
			// 0 comes from /?, 3 from command-line mistakes reported with the usage text, and 1
			// from exceptions whose message Launch prints.
			Assert.Equal(_exitCode, exitCode);
			Assert.Contains(_message, output);
		}
	}
}
