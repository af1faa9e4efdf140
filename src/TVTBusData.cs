/*
 * Describes a list of bus departure entries, each a TVTStation of display strings, and stores it
 * as indented UTF-8 XML under a TVTBusData root. write hands the instance to SerializeObject,
 * which serializes into memory and then writes the text to the file in a separate step. load reads
 * the whole file and deserializes it using the instance's runtime type. Errors in load and write
 * are caught and kept only in a local string, so the caller gets no exception.
 */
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
	/// Every field starts as an empty string, so an element missing from the XML leaves that field
	/// as "" after deserialization.
	/// </summary>
	[XmlRoot("TVTStation")]
	public class TVTStation
	{
		public string externalId = "";
		public string stationName = "";
		public string busName = "";
		public string number = "";
		public string direction = "";
		public string departureTime = "";
		public string liveTime = "";
		public string displayTime = "";
		public string delay = "";
		public string time = "";
		public string colorTime = "";
		public string logoBus = "";
		public TVTStation() { }

	};
	[XmlRoot("TVTBusData")]
	public class TVTBusData
	{

		/// <summary>
		/// The entries are written inside a TVTStations element, one TVTStation element each.
		/// </summary>
		[XmlArray("TVTStations")]
		[XmlArrayItem("TVTStation")]
		public List<TVTStation> itemList = new List<TVTStation>();


		// Default constructor doesn't really do anything.
		public TVTBusData() { }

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


		static public void SerializeObject(object pObject, string filename)
		{
			// XmlizedString starts empty and the write step runs even when serialization fails, so
			// a failure there leaves the target file empty.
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
				// File.CreateText overwrites an existing file.
				StreamWriter writer = File.CreateText(filename);
				writer.Write(XmlizedString);
				writer.Close();
			}
			catch (Exception e)
			{
				Console.WriteLine("error:" + e.Message.ToString());
			}
		}
		public TVTBusData load(string path)
		{
			TVTBusData itemDefaultData = null;
			try
			{
				StreamReader sr = new StreamReader(path);
				String textToDeserialize = sr.ReadToEnd();
				sr.Close();
				sr.Dispose();
				// If the read fails, null is returned. If only deserialization fails, this empty
				// instance is returned instead.
				itemDefaultData = new TVTBusData();
				XmlSerializer xserializer = new XmlSerializer(GetType());
				MemoryStream memoryStream = new MemoryStream(StringToUTF8ByteArray(textToDeserialize));
				itemDefaultData = (TVTBusData)xserializer.Deserialize(memoryStream);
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
