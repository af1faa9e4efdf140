/*
 * Holds a proxy address, port and login, and saves or loads them as indented UTF-8 XML. save
 * serializes this instance through a memory stream and writes the text with File.CreateText,
 * replacing any existing file. load returns a new instance and leaves the one it is called on
 * unchanged. Errors are kept only in a local string.
 */
using System;
using System.Data;
using System.IO;
using System.Xml;
using System.Text;
using System.Xml.Serialization;
namespace ExchangeSDK.Snippets.CSharp
{
	[System.Reflection.Obfuscation(Exclude=true)] 
 public class proxyTVTools
  {
   public string proxyURL="";
   public int proxyPort=0;
   public string user="";
   public string password="";
	
	
	public proxyTVTools load( string name )
	{
		// Remains null when the file does not exist or when reading or deserialization throws, so
		// null is the caller's only failure signal.
		proxyTVTools p = null;
		 
		try
		 {
		    if( File.Exists(name) )
		    {
			    StreamReader sr = new StreamReader(name);
			    String textToDeserialize = sr.ReadToEnd();
			    sr.Close();
			    sr.Dispose();
		     // Uses the fixed type proxyTVTools, not the instance's runtime type.
		     XmlSerializer xserializer = new XmlSerializer(typeof(proxyTVTools));
		     MemoryStream memoryStream = new MemoryStream(StringToUTF8ByteArray(textToDeserialize));
		     p= (proxyTVTools) xserializer.Deserialize(memoryStream);
		    }
		  }
		  catch( Exception ex)
		  {
		      string temp = "fail to load error:" + ex.Message;
		  }
		  return p;
	}
	/// <summary>
	/// Unlike the helpers in the other classes, these conversion methods are instance methods.
	/// </summary>
	public string UTF8ByteArrayToString(Byte[] characters)
    {
        
        UTF8Encoding encoding = new UTF8Encoding();
        String constructedString = encoding.GetString(characters,0,characters.Length);
        return (constructedString);
    }

     /// <summary>
     /// Convert a String to a UTF8 Byte Array.
     /// </summary>
    
     public Byte[] StringToUTF8ByteArray(String pXmlString)
    {
        UTF8Encoding encoding = new UTF8Encoding();
        Byte[] byteArray = encoding.GetBytes(pXmlString);
        return byteArray;
    }
   public void save(string filename)
   {
    
      string fileToSerialize="";
      try
      {
      MemoryStream memoryStream = new MemoryStream();
      XmlSerializer xs = new XmlSerializer(typeof(proxyTVTools));
      XmlTextWriter xmlTextWriter = new XmlTextWriter(memoryStream, Encoding.UTF8);
      xmlTextWriter.Formatting = Formatting.Indented;
      xs.Serialize(xmlTextWriter, this);
      fileToSerialize = UTF8ByteArrayToString(memoryStream.ToArray());
      
      // Runs only after serialization succeeds, so a serialization error leaves an existing file
      // untouched.
      StreamWriter writer = File.CreateText(filename);
	writer.Write(fileToSerialize);
	writer.Close();
      writer.Dispose();
      }
       catch( Exception ex)
       {
        string s="fail to save error:" + ex.Message;
       }
   }
}
}
