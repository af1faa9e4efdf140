/*
 * Holds a flat set of settings (one int, ten strings, ten ints and a string list) and moves it to
 * and from an indented UTF-8 XML file under a generalParams root. write hands the instance to
 * SerializeObject, which serializes into a memory stream, turns the bytes back into a string and
 * writes it to the file. load reads a file's text and passes it to loadFromString, which adds
 * namespace declarations when they are missing and then deserializes. Errors are printed to the
 * console rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Text;
namespace ExchangeSDK.Snippets.CSharp
{
	[XmlRoot("generalParams")]
	public class GeneralParams
	{
		public int com = 0;
		public string command1 = "";
		public string command2 = "";
		public string command3 = "";
		public string command4 = "";
		public string command5 = "";
		public string command6 = "";
		public string command7 = "";
		public string command8 = "";
		public string command9 = "";
		public string command10 = "";
		public int var1 = 0;
		public int var2 = 0;
		public int var3 = 0;
		public int var4 = 0;
		public int var5 = 0;
		public int var6 = 0;
		public int var7 = 0;
		public int var8 = 0;
		public int var9 = 0;
		public int var10 = 0;
		public List<string> list = new List<string>();

		// Default constructor doesn't really do anything.
		public GeneralParams() { }

		// Convert a UTF8 byte array to a String
		public static String UTF8ByteArrayToString(Byte[] characters)
		{

			UTF8Encoding encoding = new UTF8Encoding();
			// Decodes the whole array; this overload takes no offset or count, unlike the copies
			// in the other classes.
			String constructedString = encoding.GetString(characters);

			return (constructedString);
		}

		// Convert a String to a UTF8 Byte Array.
		public static Byte[] StringToUTF8ByteArray(String pXmlString)
		{
			UTF8Encoding encoding = new UTF8Encoding();
			Byte[] byteArray = encoding.GetBytes(pXmlString);
			return byteArray;
		}

		// Serializes an object.

		public static void SerializeObject(object pObject, string filename)
		{
			try
			{
				// Serializing into memory first means the target file is opened only after
				// serialization has succeeded.
				String XmlizedString = null;
				MemoryStream memoryStream = new MemoryStream();
				XmlSerializer xs = new XmlSerializer(pObject.GetType());
				XmlTextWriter xmlTextWriter = new XmlTextWriter(memoryStream, Encoding.UTF8);
				xmlTextWriter.Formatting = Formatting.Indented;
				xs.Serialize(xmlTextWriter, pObject);
				XmlizedString = UTF8ByteArrayToString(memoryStream.ToArray());
				// File.CreateText replaces any existing file with the new text.
				StreamWriter writer = File.CreateText(filename);
				writer.Write(XmlizedString);
				writer.Close();
			}
			catch (Exception e)
			{
				Console.WriteLine("error:" + e.Message.ToString());
			}
		}
		/// <summary>
		/// Returns null when the file cannot be read; otherwise it returns whatever loadFromString
		/// returns.
		/// </summary>
		public GeneralParams load(String fname)
		{
			StreamReader sr;
			try
			{
				sr = new StreamReader(fname);
				String content = sr.ReadToEnd();
				sr.Close();
				return loadFromString(content);
			}
			catch (Exception e)
			{
				Console.WriteLine("error: " + e.Message.ToString());
			}


			return null;
		}
		public GeneralParams loadFromString(String s)
		{
			GeneralParams o = null;
			try
			{
				// The check ignores case. When no xsi declaration is found, only an exact
				// "<generalParams>" tag is rewritten, gaining an XML declaration before it and the
				// xsi and xsd attributes. A tag with other attributes or spacing is left
				// unchanged.
				if (s.IndexOf("xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"", StringComparison.OrdinalIgnoreCase) == -1)  // parfois la balise xmlns:xsi n'est plus presente
				{
					s = s.Replace("<generalParams>", "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + "<generalParams xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">");
				}
				// If deserialization throws after this point, the caller gets this default-valued
				// instance rather than null. Only a failure before it, such as a null string,
				// yields null.
				o = new GeneralParams();
				// GetType() uses the runtime type of the instance loadFromString is called on, and
				// the result is then cast to GeneralParams.
				XmlSerializer xserializer = new XmlSerializer(GetType());
				MemoryStream memoryStream = new MemoryStream(StringToUTF8ByteArray(s));
				o = (GeneralParams)xserializer.Deserialize(memoryStream);
			}
			catch (Exception e)
			{
				Console.WriteLine("error: " + e.Message.ToString());
			}
			return o;
		}
		public void write(string fname)
		{
			try
			{
				SerializeObject(this, fname);
			}
			catch (Exception e)
			{
				Console.WriteLine("error: " + e.Message.ToString());
			}
		}
	}
}
