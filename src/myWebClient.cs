/*
 * Two WebClient subclasses that adjust each outgoing request. myWebClient1 sets a browser-like
 * User-Agent. myWebClient can attach a client certificate and network credentials, and it turns
 * off caching. It exposes ProgressPercentage and status, which its event handlers update during
 * DownloadFileAsync for callers to poll. AjouteDebug appends timestamped lines to a log file.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using System.Net;
using System.Net.Cache;
using System.Security.Cryptography.X509Certificates;
using System.Web;
using Chilkat;
namespace ExchangeSDK.Snippets.CSharp
{
	public class myWebClient1 : WebClient
	{
		public myWebClient1()
		{
		}

		protected override WebRequest GetWebRequest(Uri address)
		{
			HttpWebRequest request = base.GetWebRequest(address) as HttpWebRequest;
			request.UserAgent = "Mozilla / 5.0(Windows NT 10.0; WOW64; Trident / 7.0; rv: 11.0) like Gecko";
			return request;
		}
	}

	class myWebClient : WebClient
	{
		private X509Certificate cer;
		private string user;
		private string password;
		private HttpWebRequest request;
		public int ProgressPercentage;
		/// <summary>
		/// Stays 0 until a DownloadFileAsync completes; the completion handler then sets it to 1, 2
		/// or 3.
		/// </summary>
		public int status;
		private string logfile = "logp.txt";
		public myWebClient(X509Certificate _cer, string _user, string _password)
		{
			cer = _cer;
			user = _user;
			password = _password;
			// Credentials are set only when both user and password are non-empty strings.
			if (user != "" && password != "")
			{
				NetworkCredential credential = new NetworkCredential(user, password);
				Credentials = credential;
			}
			// The no-store cache policy together with the no-cache header makes each download go
			// to the server rather than to a cache.
			CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
			Headers.Add("Cache-Control", "no-cache");
			DownloadProgressChanged += new DownloadProgressChangedEventHandler(DownloadProgressCallback);
			DownloadFileCompleted += new System.ComponentModel.AsyncCompletedEventHandler(DownloadCompletedCallback);
		}
		/// <summary>
		/// Raised only for DownloadFileAsync. status ends as 2 when cancelled, 3 when Error is set
		/// and 1 otherwise.
		/// </summary>
		private void DownloadCompletedCallback(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
		{

			if (e.Cancelled == true)
			{
				status = 2;
			}
			else if (e.Error != null)
			{
				status = 3;

			}
			else
			{
				status = 1;
			}
		}
		private void DownloadProgressCallback(object sender, DownloadProgressChangedEventArgs e)
		{
			ProgressPercentage = e.ProgressPercentage;

		}
		protected override WebRequest GetWebRequest(Uri address)
		{
			// Keeps the last request created so it stays reachable on this instance; the
			// certificate is added to every request made through this client.
			request = (HttpWebRequest)base.GetWebRequest(address);
			if (cer != null)
				request.ClientCertificates.Add(cer);

			return request;
		}
		public static bool isFileExist(string filename)
		{

			FileInfo fileInfo = new FileInfo(filename);
			if (fileInfo.Exists == false) return false;
			return true;

		}
		public void AjouteDebug(string mes)
		{
			try
			{
				StreamWriter fs;
				if (isFileExist(logfile) == true)
					fs = File.AppendText(logfile);
				else
					fs = File.CreateText(logfile);
				// DateTime.Now.ToString() formats the time with the current culture.
				string t = DateTime.Now.ToString() + ":" + mes;
				fs.WriteLine(t);
				fs.Flush();
				fs.Close();
			}
			catch
			{; }
		}
	}
}
