/*
 * Runs the built program end to end: each test writes a job file holding a number in var1 and two
 * commands, starts the executable under mono in a fresh temporary folder, and checks the files it
 * leaves there. The constructor picks a free loopback port and starts an HttpListener on it, and
 * Serve answers each request from the served dictionary, so a test fills served before it calls
 * Run. Dispose stops the listener, then deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using Xunit;

// Each test starts the built ZALVAVIO.exe under mono, as the README does, in a fresh working folder,
// and reads the files it leaves there. Downloads come from an HttpListener on 127.0.0.1.
public class JobTests : IDisposable
{
	/// <summary>
	/// Four folders up from the test binaries, then into the program's Debug build output.
	/// </summary>
	static readonly string Exe = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../bin/Debug/net48/ZALVAVIO.exe"));
	/// <summary>
	/// Sent with every served file; the authenticated-download test expects this exact text in the
	/// program's modifiedDates file.
	/// </summary>
	const string LastModified = "Sat, 01 Aug 2026 10:00:00 GMT";
	const string EmptyConfig = "<generalParams></generalParams>";

	readonly string dir = Directory.CreateTempSubdirectory("zalvavio").FullName;
	readonly HttpListener listener = new HttpListener();
	readonly string url;
	/// <summary>
	/// Request path to content type and body; any path not here gets a 404 with an empty body.
	/// </summary>
	readonly Dictionary<string, (string type, byte[] body)> served = new Dictionary<string, (string, byte[])>();

	public JobTests()
	{
		// Port 0 lets the system choose a free port; the probe is stopped so the HttpListener can
		// bind that same port.
		var probe = new TcpListener(IPAddress.Loopback, 0);
		probe.Start();
		url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
		probe.Stop();
		listener.Prefixes.Add(url);
		listener.Start();
		// Not awaited: Serve runs in the background until the listener closes.
		Task.Run(Serve);
	}

	async Task Serve()
	{
		while (listener.IsListening)
		{
			HttpListenerContext ctx;
			// GetContextAsync throws once Dispose has closed the listener, and returning here ends
			// the loop.
			try { ctx = await listener.GetContextAsync(); } catch { return; }
			if (served.TryGetValue(ctx.Request.Url.AbsolutePath, out var file))
			{
				ctx.Response.ContentType = file.type;
				ctx.Response.Headers["Last-Modified"] = LastModified;
				ctx.Response.OutputStream.Write(file.body);
			}
			else
				ctx.Response.StatusCode = 404;
			ctx.Response.Close();
		}
	}

	public void Dispose()
	{
		// Closing first ends Serve before the folder it might still be writing for is removed.
		listener.Close();
		Directory.Delete(dir, true);
	}

	string Local(string name) => Path.Combine(dir, name);

	/// <summary>
	/// The program is given backslash paths; MONO_IOMAP=all in Run lets mono map them back, so
	/// "/tmp/d/pic" is passed as "\tmp\d\pic".
	/// </summary>
	string WinPath(string name) => Local(name).Replace('/', '\\');

	/// <summary>
	/// Going by the tests, var1 picks the task, command1 is the source (URL or file) and command2
	/// the destination.
	/// </summary>
	static string Job(int var1, string command1, string command2) =>
		$"<generalParams><var1>{var1}</var1><command1>{command1}</command1><command2>{command2}</command2></generalParams>";

	// Writes config.xml and job.xml (unless job is null), then runs the program on job.xml.
	void Run(string job, string config = EmptyConfig)
	{
		File.WriteAllText(Local("config.xml"), config);
		var start = new ProcessStartInfo("mono") { WorkingDirectory = dir };
		start.Environment["MONO_IOMAP"] = "all";
		start.ArgumentList.Add(Exe);
		// A null job leaves no argument at all; config.xml is still written.
		if (job != null)
		{
			File.WriteAllText(Local("job.xml"), job);
			start.ArgumentList.Add("job.xml");
		}
		using var process = Process.Start(start);
		// Fails the test if the process runs past 60 seconds; the exit code is not checked.
		Assert.True(process.WaitForExit(60000));
	}

	[Fact]
	public void NoArgument_LogsAndQuits()
	{
		Run(null);
		string log = File.ReadAllText(Local("log.txt"));
		Assert.Contains("args.Length=0", log);
		Assert.Contains("quit", log);
	}

	[Fact]
	public void AuthenticatedDownload_RetriesOneFolderHigher_AndNeedsTheCertificate()
	{
		// The file exists only at /a/b, so the job URL's c/ZZTRY segments must be dropped for the
		// download to succeed.
		served["/a/b/bus.xml"] = ("text/xml", Encoding.UTF8.GetBytes("<stations />"));
		using (var rsa = RSA.Create(2048))
		{
			var request = new CertificateRequest("CN=test", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
			File.WriteAllBytes(Local("certif.cer"), request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1)).Export(X509ContentType.Cert));
		}
		string job = Job(0, url + "a/b/c/ZZTRY/bus.xml", WinPath("out/x/bus.xml"));

		Run(job, "<generalParams><command4>" + WinPath("pullMode/tvtools/certif.cer") + "</command4></generalParams>");
		Assert.Equal("<stations />", File.ReadAllText(Local("out/x/bus.xml")));
		// Name of the dates file: the Windows path with backslashes and dots turned to
		// underscores, so "\tmp\d\out\x\bus.xml" gives "_tmp_d_out_x_bus_xml.txt".
		string dates = Local("modifiedDates/" + WinPath("out/x/bus.xml").Replace('\\', '_').Replace('.', '_') + ".txt");
		Assert.Equal(LastModified, File.ReadAllText(dates));

		// Clears the first run's output so the check below sees only what the run with a missing
		// certificate produced.
		Directory.Delete(Local("out"), true);
		Run(job, "<generalParams><command4>" + WinPath("missing/certif.cer") + "</command4></generalParams>");
		Assert.False(Directory.Exists(Local("out")));
	}

	[Fact]
	public void BusConversion_AppliesTheDelayBands()
	{
		served["/bus.xml"] = ("text/xml", Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<stations>"
			+ "<station><liveTime>true</liveTime><displayTime>4 min</displayTime><delay>3.5</delay></station>"
			+ "<station><liveTime>false</liveTime><displayTime>7 min</displayTime><delay>9</delay></station>"
			+ "<station><displayTime>00 min</displayTime><delay>6</delay></station></stations>"));

		Run(Job(1, url + "bus.xml", WinPath("bus.xml")));
		var doc = new XmlDocument();
		doc.Load(Local("bus_resp.xml"));
		var stations = doc.SelectNodes("/TVTBusData/TVTStations/TVTStation");
		Assert.Equal(3, stations.Count);
		// Reads time, colorTime and logoBus of station i; expected: live delay 3.5 gives colorTime
		// 1, delay 9 not live gives 0, and "00 min" with delay 6 gives an empty time and logoBus
		// 3.
		string[] Fields(int i) => new[] { stations[i]["time"].InnerText, stations[i]["colorTime"].InnerText, stations[i]["logoBus"].InnerText };
		Assert.Equal(new[] { "4 min", "1", "0" }, Fields(0));
		Assert.Equal(new[] { "7 min", "0", "0" }, Fields(1));
		Assert.Equal(new[] { "", "0", "3" }, Fields(2));

		// A file in the form BusData.write gives: lowercase declaration, busData root already there.
		served["/bus.xml"] = ("text/xml", Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<busData>"
			+ "<stations><station><displayTime>6 min</displayTime></station></stations></busData>"));
		Run(Job(1, url + "bus.xml", WinPath("bus.xml")));
		doc.Load(Local("bus_resp.xml"));
		Assert.Equal("6 min", doc.SelectSingleNode("/TVTBusData/TVTStations/TVTStation/time").InnerText);
	}

	[Fact]
	public void ProxyDownload_TakesTheExtensionFromContentType()
	{
		served["/pic"] = ("image/png", new byte[] { 1, 2, 3 });

		Run(Job(2, url + "pic", WinPath("pic")));
		// The png content type adds the ".png" extension, and job_answer.xml reports the extension
		// and the full new path.
		Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Local("pic.png")));
		var answer = new XmlDocument();
		answer.Load(Local("job_answer.xml"));
		Assert.Equal("png", answer.SelectSingleNode("/generalParams/command2").InnerText);
		Assert.Equal(WinPath("pic.png"), answer.SelectSingleNode("/generalParams/command3").InnerText);
	}

	[Fact]
	public void JsonToXml_WrapsAnArray_AndBadJsonLeavesNothing()
	{
		File.WriteAllText(Local("in.json"), "[{\"a\":1},{\"a\":2}]");
		Run(Job(3, WinPath("in.json"), WinPath("out.xml")));
		var doc = new XmlDocument();
		doc.Load(Local("out.xml"));
		// A top-level array becomes a TVTRoot holding one TVTItem per element.
		Assert.Equal("<TVTRoot><TVTItem><a>1</a></TVTItem><TVTItem><a>2</a></TVTItem></TVTRoot>", doc.OuterXml);

		// The first run's out.xml must be gone after this one, so a failed conversion leaves no
		// stale output.
		File.WriteAllText(Local("in.json"), "{\"a\":");
		Run(Job(3, WinPath("in.json"), WinPath("out.xml")));
		Assert.False(File.Exists(Local("out.xml")));
	}

	[Fact]
	public void UrlEncoding_EncodesOnlyTheLastSegment()
	{
		File.WriteAllText(Local("links.xml"), "<r><img>http://h.example/dir/été photo.jpg</img><b>\r\nhttp://h/x y.png</b></r>");
		Run(Job(4, WinPath("links.xml"), WinPath("out.xml")));
		// Only the last segment is encoded, as lowercase UTF-8 percent escapes ("é" becomes
		// %c3%a9); the leading CRLF in b is dropped.
		Assert.Equal("<r><img>http://h.example/dir/%c3%a9t%c3%a9%20photo.jpg</img><b>http://h/x%20y.png</b></r>", File.ReadAllText(Local("out.xml")));
	}

	[Fact]
	public void PlainDownload_SavesTheFile()
	{
		served["/f.txt"] = ("text/plain", Encoding.UTF8.GetBytes("contenu"));
		Run(Job(5, url + "f.txt", WinPath("f.txt")));
		Assert.Equal("contenu", File.ReadAllText(Local("f.txt")));
	}

	[Fact]
	public void XmlResave_IndentsAndSkipsMalformed()
	{
		File.WriteAllText(Local("in.xml"), "<r>   <a  x=\"1\">t</a>\n\n   <b/></r>");
		Run(Job(6, WinPath("in.xml"), WinPath("out.xml")));
		// Line endings are normalised so the check holds whichever ending the program writes.
		Assert.Equal("<r>\n  <a x=\"1\">t</a>\n  <b />\n</r>", File.ReadAllText(Local("out.xml")).Replace("\r\n", "\n"));

		// Unclosed element: as with bad JSON, the earlier out.xml must not survive.
		File.WriteAllText(Local("in.xml"), "<r><a></r>");
		Run(Job(6, WinPath("in.xml"), WinPath("out.xml")));
		Assert.False(File.Exists(Local("out.xml")));
	}
}
