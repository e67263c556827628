using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;

namespace IM3Tools_Common
{
	/// <summary>
	/// The bytes of an IM3 image cube, and their XML form.
	/// </summary>
	public class IM3Document : IDisposable
	{
		private const int Cookie = 1985;
		private static readonly Encoding m_latin1 = Encoding.Latin1;
		private readonly Stream m_stream;

		private IM3Document(Stream _stream)
		{
			m_stream = _stream;
		}

		/// <summary>Opens an IM3 file, which stays open until Dispose.</summary>
		public static IM3Document Load(string _fileSpec)
		{
			FileStream stream = File.OpenRead(_fileSpec);
			if (new BinaryReader(stream).ReadInt32() != Cookie)
			{
				stream.Dispose();
				throw new ApplicationException("Not an IM3 file: " + _fileSpec);
			}
			return new IM3Document(stream);
		}

		/// <summary>Builds the IM3 bytes from the XML form.</summary>
		public static IM3Document FromXML(XmlDocument _xd)
		{
			MemoryStream stream = new MemoryStream();
			BinaryWriter writer = new BinaryWriter(stream);
			writer.Write(Cookie);
			writeRecords(writer, _xd.DocumentElement);
			return new IM3Document(stream);
		}

		/// <summary>Gives the XML form, without values of more than AppMain.MaxXmlDataLength bytes.</summary>
		public XmlDocument ToXML()
		{
			XmlDocument xd = new XmlDocument();
			m_stream.Position = 4;
			readRecords(new BinaryReader(m_stream), m_stream.Length, xd.AppendChild(xd.CreateElement("IM3")));
			return xd;
		}

		public void Save(string _fileSpec)
		{
			m_stream.Position = 0;
			using (FileStream file = File.Create(_fileSpec))
				m_stream.CopyTo(file);
		}

		/// <summary>Writes an IM3Fragment document holding a copy of each selected node.</summary>
		public void ExtractXml(XmlDocument _xd)
		{
			XmlDocument fragment = new XmlDocument();
			XmlNode root = fragment.AppendChild(fragment.CreateElement("IM3Fragment"));
			foreach (XmlNode node in _xd.SelectNodes(AppMain.XPathExpression))
				root.AppendChild(fragment.ImportNode(node, true));
			fragment.Save(AppMain.OutFileSpec);
		}

		/// <summary>Writes the value bytes of each selected node's D element.</summary>
		public void ExtractDat(XmlDocument _xd)
		{
			using (FileStream file = File.Create(AppMain.OutFileSpec))
				foreach (XmlNode node in _xd.SelectNodes(AppMain.XPathExpression))
				{
					XmlElement d = dataElement(node);
					file.Write(fromText(typeOf(d), d.InnerText));
				}
		}

		/// <summary>Puts the bytes of the injected file into the selected D element as its values.</summary>
		public static void InjectDat(XmlDocument _xd)
		{
			XmlElement d = dataElement(selectOne(_xd));
			d.InnerText = toText(typeOf(d), File.ReadAllBytes(AppMain.InjectFileSpec));
		}

		/// <summary>Replaces the selected node with the child nodes of the injected fragment's root.</summary>
		public static void InjectXml(XmlDocument _xd)
		{
			XmlNode target = selectOne(_xd);
			XmlDocument fragment = new XmlDocument();
			fragment.Load(AppMain.InjectFileSpec);
			foreach (XmlNode node in fragment.DocumentElement.ChildNodes)
				target.ParentNode.InsertBefore(_xd.ImportNode(node, true), target);
			target.ParentNode.RemoveChild(target);
		}

		public void Dispose()
		{
			m_stream.Dispose();
		}

		private static XmlNode selectOne(XmlDocument _xd)
		{
			XmlNodeList nodes = _xd.SelectNodes(AppMain.XPathExpression);
			if (nodes.Count != 1)
				throw new ApplicationException(string.Format("Injection needs exactly one node, but /x {0} selects {1}", AppMain.XPathExpression, nodes.Count));
			return nodes[0];
		}

		/// <summary>A selected node's D element: the node itself, or the element whose text it is.</summary>
		private static XmlElement dataElement(XmlNode _node)
		{
			return _node as XmlElement ?? (XmlElement)_node.ParentNode;
		}

		private static int typeOf(XmlElement _d)
		{
			return int.Parse(_d.GetAttribute("type"));
		}

		/// <summary>How many leading int32s of unknown meaning a record of the type has.</summary>
		private static int hdrCount(int _type)
		{
			switch (_type)
			{
			case 0:		return 2;
			case 1:		return 4;
			case 6: case 7: case 9: case 10:	return 1;
			default:	return 0;
			}
		}

		/// <summary>Whether a count of values follows the hdr.</summary>
		private static bool hasCount(int _type, int[] _hdr)
		{
			return _type == 9 || _type == 10 || ((_type == 6 || _type == 7) && _hdr[0] != 0);
		}

		private static void readRecords(BinaryReader _reader, long _end, XmlNode _parent)
		{
			while (_reader.BaseStream.Position < _end)
			{
				string name = m_latin1.GetString(_reader.ReadBytes(_reader.ReadInt32()));
				int length = _reader.ReadInt32();
				int type = _reader.ReadInt32();
				long payloadEnd = _reader.BaseStream.Position + length - 8;
				XmlElement element = _parent.OwnerDocument.CreateElement(type == 0 ? "G" : "D");
				element.SetAttribute("name", name);
				if (type != 0)
					element.SetAttribute("type", type.ToString());
				int[] hdr = new int[hdrCount(type)];
				for (int i = 0; i < hdr.Length; i++)
					hdr[i] = _reader.ReadInt32();
				if (hdr.Length > 0)
					element.SetAttribute("hdr", string.Join(" ", hdr));
				if (hasCount(type, hdr))
					_reader.ReadInt32();  //the count follows from the payload length
				if (type == 0)
					readRecords(_reader, payloadEnd, element);
				else
				{
					byte[] values = _reader.ReadBytes((int)(payloadEnd - _reader.BaseStream.Position));
					if (values.Length > AppMain.MaxXmlDataLength)
						element.AppendChild(_parent.OwnerDocument.CreateComment(string.Format(" {0} bytes ", values.Length)));
					else
						element.InnerText = toText(type, values);
				}
				_parent.AppendChild(element);
			}
		}

		private static void writeRecords(BinaryWriter _writer, XmlNode _parent)
		{
			foreach (XmlElement element in _parent.ChildNodes.OfType<XmlElement>())
			{
				int type = element.Name == "G" ? 0 : typeOf(element);
				int[] hdr = element.GetAttribute("hdr").Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Select(s => int.Parse(s)).ToArray();
				BinaryWriter payload = new BinaryWriter(new MemoryStream());
				foreach (int value in hdr)
					payload.Write(value);
				if (type == 0)
					writeRecords(payload, element);
				else
				{
					byte[] values = fromText(type, element.InnerText);
					if (hasCount(type, hdr))
						payload.Write(type == 6 || type == 7 ? values.Length / 4 : values.Length);
					payload.Write(values);
				}
				byte[] name = m_latin1.GetBytes(element.GetAttribute("name"));
				_writer.Write(name.Length);
				_writer.Write(name);
				_writer.Write((int)payload.BaseStream.Length + 8);
				_writer.Write(type);
				_writer.Write(((MemoryStream)payload.BaseStream).ToArray());
			}
		}

		/// <summary>The text form of a record's value bytes.</summary>
		private static string toText(int _type, byte[] _bytes)
		{
			switch (_type)
			{
			case 6:		return string.Join(" ", MemoryMarshal.Cast<byte, int>(_bytes).ToArray());
			case 7:		return string.Join(" ", MemoryMarshal.Cast<byte, float>(_bytes).ToArray().Select(f => f.ToString(CultureInfo.InvariantCulture)));
			case 9:		return string.Join(" ", _bytes);
			case 10:	return m_latin1.GetString(_bytes);
			default:	return Convert.ToBase64String(_bytes);
			}
		}

		/// <summary>A record's value bytes from their text form.</summary>
		private static byte[] fromText(int _type, string _text)
		{
			string[] words = _text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
			switch (_type)
			{
			case 6:		return MemoryMarshal.AsBytes(words.Select(s => int.Parse(s)).ToArray().AsSpan()).ToArray();
			case 7:		return MemoryMarshal.AsBytes(words.Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray().AsSpan()).ToArray();
			case 9:		return words.Select(s => byte.Parse(s)).ToArray();
			case 10:	return m_latin1.GetBytes(_text);
			default:	return Convert.FromBase64String(_text);
			}
		}
	}
}
