// Stand-in for the commercial Chilkat library's Rsa class, which no registry here serves; it holds
// only the members that ZALVAVIO.decryptString calls. UnlockComponent is the library's licence
// unlock and always refuses, so decryptString gives "" and downloads go without credentials.
using System;
using System.Security.Cryptography;
using System.Text;

namespace Chilkat
{
	public class Rsa
	{
		private RSACryptoServiceProvider key = new RSACryptoServiceProvider();

		public string Charset { get; set; } = "utf-8";
		public string EncodingMode { get; set; } = "hex";

		// Licence unlock: this stand-in holds no licence, so it refuses every code.
		public bool UnlockComponent(string unlockCode)
		{
			return false;
		}

		// Takes an RSA key in XML (<RSAKeyValue>); false when it cannot be read.
		public bool ImportPrivateKey(string xmlKey)
		{
			try
			{
				key.FromXmlString(xmlKey);
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		// Decrypts hex text (the EncodingMode that the program sets) with PKCS#1 v1.5 padding and
		// decodes the bytes in Charset.
		public string DecryptStringENC(string encrypted, bool usePrivateKey)
		{
			byte[] data = new byte[encrypted.Length / 2];
			for (int i = 0; i < data.Length; i++)
				data[i] = Convert.ToByte(encrypted.Substring(2 * i, 2), 16);
			return Encoding.GetEncoding(Charset).GetString(key.Decrypt(data, false));
		}
	}
}
