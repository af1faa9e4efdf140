using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Text;
using System.Net.Cache;
using System.Security.Cryptography.X509Certificates;
using System.Web;
using Chilkat;

namespace ExchangeSDK.Snippets.CSharp
{
	/// <summary>
	/// Root element is busData; the stations list is written as a stations element with one station
	/// child per item.
	/// </summary>
	[XmlRoot("busData")]
	public class BusData
	{

		[XmlArray("stations")]
		[XmlArrayItem("station")]
		public List<Station> itemList = new List<Station>();


		// Default constructor doesn't really do anything.
		public BusData() { }

		// Convert a UTF8 byte array to a String
		public static String UTF8ByteArrayToString(Byte[] characters)
		{

			UTF8Encoding encoding = new UTF8Encoding();
			String constructedString = encoding.GetString(characters, 0, characters.Length);

			return (constructedString);
		}

		// Convert a String to a UTF8 Byte Array.
		public static Byte[] StringToUTF8ByteArray(String pXmlString)
		{
			UTF8Encoding encoding = new UTF8Encoding();
			Byte[] byteArray = encoding.GetBytes(pXmlString);
			return byteArray;
		}


		/// <summary>
		/// If serialization throws, the text stays empty and the file is still created, so the file
		/// ends up empty.
		/// </summary>
		static public void SerializeObject(object pObject, string filename)
		{
			string XmlizedString = "";
			try
			{
				MemoryStream memoryStream = new MemoryStream();
				XmlSerializer xs = new XmlSerializer(pObject.GetType());
				XmlTextWriter xmlTextWriter = new XmlTextWriter(memoryStream, Encoding.UTF8);
				xmlTextWriter.Formatting = Formatting.Indented;
				xs.Serialize(xmlTextWriter, pObject);
				XmlizedString = UTF8ByteArrayToString(memoryStream.ToArray());
			}
			catch (Exception e)
			{
				Console.WriteLine("error:" + e.Message.ToString());
			}

			try
			{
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
		/// Returns a new instance and leaves this one unchanged; any read or parse failure gives
		/// null.
		/// </summary>
		public BusData load(string path)
		{
			BusData itemDefaultData = null;
			try
			{
				StreamReader sr = new StreamReader(path);
				String textToDeserialize = sr.ReadToEnd();
				sr.Close();
				sr.Dispose();
				// Only an exact, case-sensitive match of the uppercase UTF-8 declaration is
				// replaced; the replacement also opens a busData root with the xsi and xsd
				// namespaces. A file written by write already has its root and is left as is.
				bool ouvert = textToDeserialize.Contains("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
				textToDeserialize = textToDeserialize.Replace("<?xml version=\"1.0\" encoding=\"UTF-8\"?>", "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + "<busData xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">");
				// Closes the busData root opened above, right after the stations element.
				if (ouvert)
					textToDeserialize = textToDeserialize.Replace("</stations>", "</stations></busData>");
				itemDefaultData = new BusData();
				XmlSerializer xserializer = new XmlSerializer(GetType());
				MemoryStream memoryStream = new MemoryStream(StringToUTF8ByteArray(textToDeserialize));
				itemDefaultData = (BusData)xserializer.Deserialize(memoryStream);
			}
			catch (Exception e)
			{
				String temp = "in EcranCommandParams load: " + e.Message.ToString();
			}
			return itemDefaultData;
		}
		public void write(string fname)
		{
			try
			{
				SerializeObject(this, fname);
			}
			catch (Exception e)
			{
				String temp = "error in EcranCommandParams write: " + e.Message.ToString();
			}
		}
	}
}
