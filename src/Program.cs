/*
 * Runs as a command-line job with one argument, the path of a job XML file. Main reads shared
 * settings from config.xml and the job from that path, then uses the job's var1 to pick one
 * action: a certificate-and-credential download, optionally followed by bus-timetable conversion;
 * a proxy-aware download that writes an answer file naming the result; a JSON-to-XML conversion;
 * percent-encoding URLs inside a text file; a plain download; or re-saving an XML file. The
 * actions share static state that Main and initDownload fill before the download methods read it:
 * gp, gp1, cer, the decrypted credentials, tvtoolsDir, myHwnd, finalExt and finalFilename. Every
 * step logs through AjouteDebug to a file whose name verifieDebug derives from the job path, so
 * messages logged before that name is set are lost in AjouteDebug's catch.
 */
using System;
using System.Net;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using System.Reflection;
using System.Text;
using System.Web;
using Microsoft.Win32;
using System.Runtime.InteropServices;

namespace ExchangeSDK.Snippets.CSharp
{

    /// <summary>
    /// Keeps all program state in static fields and all actions in static methods, so nothing is
    /// instantiated and every method sees the same values for the life of the process.
    /// </summary>
    class ZALVAVIO
    {
        /// <summary>
        /// configFile is the job path from args[0], and chercheBus and case 2 derive output names
        /// from it. logfile stays empty until verifieDebug or the no-argument branch of Main sets
        /// it.
        /// </summary>
        static string configFile = "", logfile = "";
        /// <summary>
        /// Set by chercheFile1 from the Content-Type subtype when the destination has no extension,
        /// then written into the answer file as command2.
        /// </summary>
        static string finalExt = "";
        /// <summary>
        /// Path where chercheFile1 left the downloaded file. An empty value means the file was not
        /// moved into place, and Main then writes no answer file.
        /// </summary>
        static string finalFilename = "";
        /// <summary>
        /// The directory four levels above the executable's folder. chercheFile1 looks for
        /// prive\proxy.xml under it.
        /// </summary>
        static string tvtoolsDir = "";
        /// <summary>
        /// Window handle taken from gp1.var2. While it is zero, chercheFiles posts no progress
        /// messages.
        /// </summary>
        static IntPtr myHwnd = IntPtr.Zero;
        /// <summary>
        /// Settings from config.xml in the working directory: command2 and command3 hold encrypted
        /// credentials and command4 the client certificate path. Download cases 0 and 1 are skipped
        /// when it is null.
        /// </summary>
        public static GeneralParams gp;
        /// <summary>
        /// The job itself: var1 selects the action, var2 carries the window handle, command1 is the
        /// source and command2 the destination of most actions.
        /// </summary>
        public static GeneralParams gp1;
        /// <summary>
        /// Plaintext credentials produced by decryptString; empty when the config values are empty
        /// or decryption fails.
        /// </summary>
        public static string serviceUser = "", servicePassword = "";
        /// <summary>
        /// Client certificate loaded by initDownload and handed to myWebClient. It stays null when
        /// gp.command4 is empty.
        /// </summary>
        public static X509Certificate cer = null;
        /// <summary>
        /// Hash string of cer, assigned together with it in initDownload.
        /// </summary>
        public static string certifHash = "";
        public static string errorValidationCertif = "";
        public static string errorValidationCertif1 = "";
        public static string errorValidationCertif2 = "";
        public static string errorValidationCertif3 = "";
        /// <summary>
        /// Logs only the exception's message; the stack trace and exception type are not recorded.
        /// </summary>
        private static void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            AjouteDebug(e.Exception.Message);
        }
        /// <summary>
        /// Registered in Main for unhandled exceptions in the AppDomain. Like the thread handler,
        /// it records only the message.
        /// </summary>
        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            AjouteDebug((e.ExceptionObject as Exception).Message);
        }




        /// <summary>
        /// Win32 import used by chercheFiles to send download progress to the window whose handle
        /// is in myHwnd.
        /// </summary>
        [DllImport("User32.dll", CharSet = CharSet.Auto)]
        static extern int PostMessage(IntPtr hWnd, int wMsg, IntPtr wParam, IntPtr lParam);




        /// <summary>
        /// Decrypts a hex-encoded RSA ciphertext with the private key held in the literal below and
        /// returns the UTF-8 text. It returns "" for null or empty input, for an unlock failure and
        /// for any exception, so callers cannot tell a failure apart from an empty secret.
        /// </summary>
        [Obfuscation(Feature = "virtualization", Exclude = false)]
        public static string decryptString(string source)
        {
            // Empty input returns at once, so an unset config field yields an empty credential
            // without touching the RSA component.
            if (source == null || source == "")
                return "";
            string reponse = "";

            try
            {
                Chilkat.Rsa rsa = new Chilkat.Rsa();

                // The component must be unlocked before any other call on it. A failed unlock is
                // logged and ends the method with "".
                bool success = rsa.UnlockComponent("CHILKAT_UNLOCK_CODE_PLACEHOLDER");
                if (success != true)
                {
                    AjouteDebug("RSA component unlock failed");
                    return "";
                }

                // The decrypted bytes are read as UTF-8 text, and hex mode means source must be a
                // hex string.
                rsa.Charset = "utf-8";

                // The encoding mode specifies the encoding of the encrypted data.
                rsa.EncodingMode = "hex";

                string privateKey = "RSA_PRIVATE_KEY_XML_PLACEHOLDER";
                rsa.ImportPrivateKey(privateKey);
                bool usePrivateKey = true;
                // Passing true makes the imported private key do the decryption. If this call
                // throws, reponse is still "" when it is returned below.
                reponse = rsa.DecryptStringENC(source, usePrivateKey);
            }
            catch (Exception e)
            {
                AjouteDebug("decryptString error :" + e.Message.ToString());
            }
            return reponse;
        }


        /// <summary>
        /// Turns a downloaded bus-departure file into a display file. Each loaded item becomes a
        /// TVTStation with its text, colour and logo codes derived from liveTime, displayTime and
        /// delay, and the list is written next to the input under a "_resp" name.
        /// </summary>
        public static void chercheBus(string configFile)
        {
            try
            {
                BusData bd = new BusData();
                // The code treats a null from load as failure: it logs and writes no output file.
                bd = bd.load(configFile);
                if (bd == null)
                {
                    ZALVAVIO.AjouteDebug("cannot load " + configFile);
                }
                else
                {
                    TVTBusData tbd = new TVTBusData();
                    ZALVAVIO.AjouteDebug("loaded items number=" + bd.itemList.Count.ToString());
                    if (bd.itemList.Count > 0)
                    {
                        // The count test above adds nothing the loop bound doesn't already give.
                        // With zero items the list stays empty, but the response file below is
                        // still written.
                        for (int i = 0; i < bd.itemList.Count; i++)
                        {
                            TVTStation ts = new TVTStation();
                            ts.externalId = bd.itemList[i].externalId;
                            ts.stationName = bd.itemList[i].stationName;
                            ts.busName = bd.itemList[i].busName;
                            ts.number = bd.itemList[i].number;
                            ts.direction = bd.itemList[i].direction;
                            ts.departureTime = bd.itemList[i].departureTime;
                            ts.liveTime = bd.itemList[i].liveTime;
                            ts.displayTime = bd.itemList[i].displayTime;
                            ts.delay = bd.itemList[i].delay;
                            // Only the exact text "false" counts as not live. Such rows show the
                            // scheduled time with colour and logo codes "0", and any other value,
                            // including "" or "False", takes the live branch.
                            if (ts.liveTime == "false")
                            {
                                ts.time = ts.displayTime;
                                ts.colorTime = "0";
                                ts.logoBus = "0";
                            }
                            else
                            {
                                // Delay is cut at the first dot and parsed as an integer: "4.7"
                                // gives 4 and "-1.5" gives -1. Text that fails to parse, such as
                                // "", leaves delai at 0.
                                String delay = ts.delay;
                                int k = delay.IndexOf('.');
                                if (k != -1)
                                    delay = delay.Substring(0, k);
                                int delai = 0;
                                try
                                {
                                    delai = Int32.Parse(delay);
                                }
                                catch
                                {
                                }
                                // A bus at "00 min" gets a blank time, and the logo code grades
                                // the delay: below 3 gives "1", 3 or 4 gives "2", 5 or more gives
                                // "3".
                                if (ts.displayTime == "00 min")
                                {
                                    ZALVAVIO.AjouteDebug("displayTime à 00 min");
                                    ts.time = "";
                                    ts.colorTime = "0";
                                    if (delai < 3)
                                        ts.logoBus = "1";
                                    else if (delai < 5)
                                        ts.logoBus = "2";
                                    else
                                        ts.logoBus = "3";
                                }
                                else
                                {
                                    // Any other display time is shown as is, with colour graded on
                                    // the same thresholds ("0", "1", "2") and no logo.
                                    ts.time = ts.displayTime;
                                    if (delai < 3)
                                        ts.colorTime = "0";
                                    else if (delai < 5)
                                        ts.colorTime = "1";
                                    else
                                        ts.colorTime = "2";
                                    ts.logoBus = "0";
                                }
                            }
                            tbd.itemList.Add(ts);
                        }
                    }
                    // A dot counts as an extension only if it falls within the last four
                    // characters. "C:\data\bus.xml" (length 15, dot at 11 > 10) becomes
                    // "C:\data\bus_resp.xml". "C:\data.d\bus" (length 13, dot at 7, not > 8)
                    // becomes "C:\data.d\bus_resp.xml".
                    int length = configFile.Length;
                    int lastDot = configFile.LastIndexOf('.');
                    if (lastDot != -1 && lastDot > length - 5)
                    {
                        string dir = Path.GetDirectoryName(configFile);
                        string filename_with_no_path = Path.GetFileNameWithoutExtension(configFile);
                        string ext = Path.GetExtension(configFile);
                        configFile = dir + "\\" + filename_with_no_path + "_resp" + ext;
                        ZALVAVIO.AjouteDebug("dest filename=" + configFile);
                    }
                    else
                    {
                        configFile += "_resp.xml";
                        ZALVAVIO.AjouteDebug("dest filename1=" + configFile);
                    }
                    tbd.write(configFile);
                }
            }
            catch (Exception e)
            {
                // Any exception in loading, mapping or writing is logged, and no further output is
                // produced.
                ZALVAVIO.AjouteDebug("Exception:" + e.Message);
            }
        }
        /// <summary>
        /// Accepts a server certificate only when the platform reported no policy errors, so this
        /// hook keeps the default validation outcome.
        /// </summary>
        public static bool ValidateServerCertificate(
      object sender,
      X509Certificate certificate,
      X509Chain chain,
      SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        }
        /// <summary>
        /// Prepares the credentials used by chercheFiles. It installs the certificate callback,
        /// loads the client certificate named in gp.command4 and decrypts the user and password. It
        /// returns true on success, including when command4 is empty. It returns false when no
        /// certificate file exists under either name or when anything throws, and Main then skips
        /// the download.
        /// </summary>
        public static bool initDownload()
        {
            ZALVAVIO.AjouteDebug("initdownload gp.command4=" + gp.command4);
            try
            {
                ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback(ValidateServerCertificate);
                if (gp.command4 != "" && gp.command4 != null)
                {
                    string filename = gp.command4;
                    // Drops the pullMode\tvtools segment from the configured path:
                    // "C:\a\pullMode\tvtools\certif.cer" becomes "C:\a\certif.cer".
                    filename = filename.Replace("\\pullMode\\tvtools\\", "\\");
                    if (File.Exists(filename))
                    {

                        cer = X509Certificate.CreateFromCertFile(filename);
                        certifHash = cer.GetCertHashString();
                    }
                    else
                    {
                        ZALVAVIO.AjouteDebug("cannot load certificate " + filename);
                        // The fallback name differs from the first only when the path contains
                        // "certif.cer". Otherwise the same missing file is checked again and the
                        // method returns false.
                        filename = filename.Replace("certif.cer","certif-cl5.cer");
                        if (File.Exists(filename))
                        {

                            cer = X509Certificate.CreateFromCertFile(filename);
                            certifHash = cer.GetCertHashString();
                        }
                        else
                        {
                            cer = null;
                            ZALVAVIO.AjouteDebug("cannot really load certificate " + filename);
                            return false;
                        }

                    }
                }
                // Credentials are decrypted here as well, so a true result leaves cer, serviceUser
                // and servicePassword ready for myWebClient.
                serviceUser = decryptString(gp.command2);
                servicePassword = decryptString(gp.command3);
                ZALVAVIO.AjouteDebug("initdownload fin");
                return true;
            }
            catch (Exception ex)
            {
                ZALVAVIO.AjouteDebug("initDownload  catch error: " + ex.Message);
            }
            ZALVAVIO.AjouteDebug("initdownload fin1");
            return false;
        }
        /// <summary>
        /// Maps a destination path to its Last-Modified record under modifiedDates, relative to the
        /// working directory, by replacing ':', '\' and '.' with '_'. For example,
        /// "C:\data\bus.xml" gives "modifiedDates\C__data_bus_xml.txt". A null name throws inside
        /// the try and yields "".
        /// </summary>
        public static string getModifiedDateFile(string name)
        {
            try
            {
                name = name.Replace(":", "_");
                name = name.Replace("\\", "_");
                name = name.Replace(".", "_");
                name = "modifiedDates\\" + name + ".txt";
                ZALVAVIO.AjouteDebug("getModifiedDateFile name=" + name);
                return name;
            }
            catch (Exception ex)
            {
                ZALVAVIO.AjouteDebug("getModifiedDateFile catch error: " + ex.Message);
            }
            return "";
        }
        /// <summary>
        /// Downloads url to destFile through a temporary file with an asynchronous client, polling
        /// for progress. It returns false on success and true on failure, so a false result means
        /// "found". Main creates modifiedDates, and this method writes the Last-Modified value
        /// there.
        /// </summary>
        public static bool chercheFiles(string url, string destFile)
        {
            bool retour = false;
            try
            {
                ZALVAVIO.AjouteDebug("chercheFiles from " + url + " to " + destFile);
                // Creates the destination's parent folders before any file is written there.
                ZALVAVIO.creeTousDirectory(destFile);
                string destTemp = "";
                try
                {
                    // The temp name keeps the extension: "C:\d\bus.xml" gives "C:\d\bus_temp.xml".
                    // A name without an extension gives "C:\d\bus.tmp".
                    string ext = Path.GetExtension(destFile);
                    if (ext != null && ext != "")
                    {
                        destTemp = Path.GetDirectoryName(destFile) + "\\" + Path.GetFileNameWithoutExtension(destFile) + "_temp" + ext;
                    }
                }
                catch
                {
                }
                if (destTemp == "")
                {
                    destTemp = Path.GetDirectoryName(destFile) + "\\" + Path.GetFileNameWithoutExtension(destFile) + ".tmp";
                }
                try
                {
                    // Removes a leftover temp file so that File.Exists after the download reflects
                    // only this run.
                    File.Delete(destTemp);
                }
                catch
                {
                }
                myWebClient webClient = new myWebClient(cer, serviceUser, servicePassword);
                ZALVAVIO.AjouteDebug("chercheFiles destTemp=" + destTemp);
                Uri u = new Uri(url);
                // Starts the download in the background. The loop below waits on the client's
                // status field, which stays 0 while the transfer runs.
                webClient.DownloadFileAsync(u, destTemp);
                ZALVAVIO.AjouteDebug("chercheFiles P1a");
                int oldnb = 0;
                DateTime start = DateTime.Now;
                // Polls every 200 ms. A change in percentage resets the stall timer and posts that
                // percentage to myHwnd. After more than 10 minutes without change the download is
                // cancelled, and polling goes on until status leaves 0.
                while (webClient.status == 0)
                {
                    Thread.Sleep(200);
                    int nb = webClient.ProgressPercentage;
                    if (oldnb != nb)
                    {
                        oldnb = nb;
                        start = DateTime.Now;
                        if (ZALVAVIO.myHwnd != IntPtr.Zero)
                            PostMessage(ZALVAVIO.myHwnd, 1140, (IntPtr)63, (IntPtr)nb);
                    }
                    else
                    {
                        DateTime stop = DateTime.Now;
                        TimeSpan diff = stop.Subtract(start);
                        if (diff.TotalMinutes > 10)
                            webClient.CancelAsync();
                    }
                }
                int status = webClient.status;
                ZALVAVIO.AjouteDebug("chercheFiles P1b webClient.status=" + status.ToString());
                // Only status 1 counts as success; any other value makes the method report
                // failure.
                if (status == 1)
                {
                    if (File.Exists(destTemp))
                    {
                        ZALVAVIO.AjouteDebug("chercheFiles P1e exist " + destTemp);
                        try
                        {
                            // The old destination is deleted first because File.Move does not
                            // overwrite. A failed move is retried once after 200 ms if the
                            // destination is still missing.
                            File.Delete(destFile);
                        }
                        catch
                        {
                        }
                        try
                        {
                            File.Move(destTemp, destFile);
                        }
                        catch
                        {
                        }
                        if (!File.Exists(destFile))
                        {
                            Thread.Sleep(200);
                            try
                            {
                                File.Move(destTemp, destFile);
                            }
                            catch
                            {
                            }
                        }
                    }
                    // Only a header whose key is exactly "Last-Modified" is saved. Its value
                    // replaces any earlier record for this destination.
                    System.Net.WebHeaderCollection headers = webClient.ResponseHeaders;
                    if (headers != null && headers.Count > 0)
                    {
                        for (int j = 0; j < headers.Count; j++)
                        {
                            if (headers.GetKey(j) == "Last-Modified")
                            {
                                string modifiedDateFile = ZALVAVIO.getModifiedDateFile(destFile);
                                ZALVAVIO.AjouteDebug("last modified=" + headers.Get(j) + " name=" + modifiedDateFile);
                                try
                                {
                                    File.Delete(modifiedDateFile);
                                }
                                catch
                                {
                                }
                                System.IO.StreamWriter sWlastModifiedDate = System.IO.File.CreateText(modifiedDateFile);
                                sWlastModifiedDate.Write(headers.Get(j));
                                sWlastModifiedDate.Close();
                            }
                        }
                    }
                    ZALVAVIO.AjouteDebug("chercheFiles P2");
                }
                else
                {
                    // A status other than 1 is the failure result chercheFile checks for.
                    retour = true;
                }
            }
            catch (Exception ex)
            {
                if (ex.Message != null)
                    ZALVAVIO.AjouteDebug("chercheFiles catch error: " + ex.Message);
                // Exceptions are logged and also reported as failure.
                retour = true;
            }
            return retour;
        }
        public static int nbChar(string chaine, char lettre)
        {
            int retour = 0;
            for (int i = 0; i < chaine.Length; i++)
            {
                if (chaine[i] == lettre)
                    retour++;
            }
            return retour;
        }
        /// <summary>
        /// Downloads url to destFile. When the URL carries the "/ZZTRY/" marker, the marker is
        /// removed and the file name is retried in each parent directory until one download
        /// succeeds or the URL gets too short.
        /// </summary>
        public static void chercheFile(string url, string destFile)
        {
            try
            {
                if (url.Contains("/ZZTRY/"))
                {
                    ZALVAVIO.AjouteDebug("chercheFile ZZTRY détecté");
                    url = url.Replace("/ZZTRY/", "/");
                    while (true)
                    {
                        ZALVAVIO.AjouteDebug("chercheFile cherche " + url);
                        bool retour = ZALVAVIO.chercheFiles(url, destFile);
                        if (retour == false)
                        {
                            ZALVAVIO.AjouteDebug("chercheFile trouvé!");
                            break;
                        }
                        ZALVAVIO.AjouteDebug("chercheFile pas trouvé");
                        int nb = ZALVAVIO.nbChar(url, '/');
                        if (nb <= 5)
                            break;
                        nb = url.LastIndexOf('/');
                        string end = url.Substring(0, nb);
                        url = url.Substring(nb);
                        nb = end.LastIndexOf('/');
                        url = end.Substring(0, nb) + url;
                    }
                }
                else
                {
                    ZALVAVIO.chercheFiles(url, destFile);
                }
            }
            catch (Exception ex)
            {
                if (ex.Message != null)
                    ZALVAVIO.AjouteDebug("chercheFile catch error: " + ex.Message);
            }
        }
        /// <summary>
        /// Downloads url synchronously with myWebClient1, through the proxy in
        /// tvtoolsDir\prive\proxy.xml or else the system proxy. When destFile has no extension, it
        /// takes one from the Content-Type header. It leaves finalFilename and finalExt for Main to
        /// write into the answer file.
        /// </summary>
        public static void chercheFile1(string url, string destFile)
        {
            myWebClient1 webClient = null;
            string contentType = "";
            ZALVAVIO.AjouteDebug("chercheFile1 from " + url + " to " + destFile + ":");
            ZALVAVIO.creeTousDirectory(destFile);
            string destTemp = "";
            try
            {
                // The temp name follows the same "_temp" and ".tmp" scheme as chercheFiles.
                string ext = Path.GetExtension(destFile);
                if (ext != null && ext != "")
                {
                    destTemp = Path.GetDirectoryName(destFile) + "\\" + Path.GetFileNameWithoutExtension(destFile) + "_temp" + ext;
                }
            }
            catch
            {
            }
            if (destTemp == "")
            {
                destTemp = Path.GetDirectoryName(destFile) + "\\" + Path.GetFileNameWithoutExtension(destFile) + ".tmp";
            }
            try
            {
                File.Delete(destTemp);
            }
            catch
            {
            }
            try
            {
                webClient = new myWebClient1();
                // The proxy file lives under tvtoolsDir, which Main sets before dispatching. When
                // the file exists but load returns null, no proxy is assigned to the client at
                // all.
                string proxyFile = ZALVAVIO.tvtoolsDir + "\\prive\\proxy.xml";
                ZALVAVIO.AjouteDebug("proxy filename: " + proxyFile);
                if (File.Exists(proxyFile))
                {
                    ZALVAVIO.AjouteDebug("proxy file exist");
                    proxyTVTools proxy = new proxyTVTools();
                    proxy = proxy.load(proxyFile);
                    if (proxy != null)
                    {
                        ZALVAVIO.AjouteDebug("utilise proxy: " + proxy.proxyURL);
                        WebProxy myProxy = new WebProxy(proxy.proxyURL, proxy.proxyPort);
                        // Proxy credentials are set only when both user and password are
                        // non-empty; otherwise the proxy is used without credentials.
                        if (proxy.user != "" && proxy.password != "")
                        {
                            ICredentials credentials = new NetworkCredential(proxy.user, proxy.password);
                            myProxy.UseDefaultCredentials = false;
                            myProxy.Credentials = credentials;
                        }
                        webClient.Proxy = myProxy;
                    }
                    else
                        ZALVAVIO.AjouteDebug("ptt is null!");
                }
                else
                    webClient.Proxy = System.Net.WebRequest.GetSystemWebProxy();
                ZALVAVIO.AjouteDebug("chercheFile1 P1 destFile=" + destTemp);
                // Blocks until the download ends. If it throws, the outer catch deletes the temp
                // file and finalFilename is not set here.
                webClient.DownloadFile(url, destTemp);
                // destFile is the default result. The extension branch below may replace it, and a
                // failed final move clears it.
                finalFilename = destFile;
                ZALVAVIO.AjouteDebug("chercheFile1 P2");
                if(webClient.ResponseHeaders != null)
                {
                    string msg = "Headers list:\r\n";
                    // Every header is logged, and only the first value of the exact key
                    // "Content-Type" is kept for the extension.
                    foreach (String st in webClient.ResponseHeaders.AllKeys)
                    {
                        String[] all = webClient.ResponseHeaders.GetValues(st);
                        msg += string.Format("{0}: {1}", st, string.Join(",", all)) + "\r\n";
                        if(st=="Content-Type")
                        {
                            ZALVAVIO.AjouteDebug("Content-Type found");
                            if(all!=null && all.Length>0)
                            {
                                contentType = all[0];
                                ZALVAVIO.AjouteDebug("ext=" + contentType);
                            }
                        }
                    }
                    ZALVAVIO.AjouteDebug("Headers:" + msg);
                }
                else
                {
                    ZALVAVIO.AjouteDebug("Headers: there is no header");
                }
                if (!File.Exists(destTemp))
                {
                    ZALVAVIO.AjouteDebug("file not downloaded:" + destTemp);
                }

                string extFile = "";
                try
                {
                    extFile = Path.GetExtension(destFile);
                }
                catch
                {
                }
                ZALVAVIO.AjouteDebug("extFile=" + extFile);
                bool moved = false;
                // The extension is derived only when destFile has none; otherwise finalExt keeps
                // its earlier value.
                if (extFile == null || extFile == "" )
                {
                    ZALVAVIO.AjouteDebug("extFileP1");
                    if (contentType != "")
                    {
                        ZALVAVIO.AjouteDebug("extFileP2");
                        // The subtype runs from after the '/' up to the first ';':
                        // "application/json; charset=utf-8" gives "json", so the file becomes
                        // destFile + ".json".
                        int position = contentType.IndexOf('/');
                        if (position != -1)
                        {
                            ZALVAVIO.finalExt = contentType.Substring(position+ 1);
                            ZALVAVIO.AjouteDebug("finalExt1:" + finalExt);
                            position = ZALVAVIO.finalExt.IndexOf(';');
                            if (position != -1)
                            {
                                ZALVAVIO.finalExt = ZALVAVIO.finalExt.Substring(0, position);
                            }
                            ZALVAVIO.AjouteDebug("finalExt2:" + ZALVAVIO.finalExt);
                            string finalFile = destFile + "." + ZALVAVIO.finalExt;
                            ZALVAVIO.AjouteDebug("final file:" + finalFile);
                            try
                            {
                                // An existing target is removed first. If the move throws, moved
                                // stays false and the plain destFile name below is tried.
                                File.Delete(finalFile);
                                File.Move(destTemp, finalFile);
                                ZALVAVIO.AjouteDebug("move " + destTemp + " to " + finalFile);
                                moved = true;
                                // finalFilename takes the extended name only once that move
                                // succeeded; otherwise the fallback below leaves it at destFile.
                                ZALVAVIO.finalFilename = finalFile;
                            }
                            catch
                            {
                            }
                        }
                    }
                }
                // Fallback for a destination with an extension, a missing Content-Type or a failed
                // extended move.
                if (moved == false)
                {
                    try
                    {
                        File.Delete(destFile);
                        File.Move(destTemp, destFile);
                        ZALVAVIO.AjouteDebug("move " + destTemp + " to " + destFile);
                        moved = true;
                    }
                    catch
                    {
                        // The file stays in temp, so no answer is written.
                        ZALVAVIO.finalFilename = "";
                    }
                }
            }
            catch (Exception ex)
            {
                // After a failed download the temp file is deleted so no partial data remains.
                if (ex.Message != null)
                {
                    ZALVAVIO.AjouteDebug("chercheFile1 catch error: " + ex.Message);
                    try
                    {
                        File.Delete(destTemp);
                    }
                    catch
                    {
                    }
                }
            }
        }
        /// <summary>
        /// Creates dir if it is missing. It returns null on success and an error message if
        /// creation throws.
        /// </summary>
        static String TVTCreateDirectory(String dir)
        {
            try
            {
                if (Directory.Exists(dir) == false)
                {
                    Directory.CreateDirectory(dir);
                }
            }
            catch (Exception e)
            {
                return ("error in creeTousDirectory1: " + e.Message);
            }
            return null;
        }
        /// <summary>
        /// Creates every folder on the path to a file except the first folder under the root, which
        /// is assumed to exist. "C:\a\b\c\f.xml" creates "C:\a\b" and "C:\a\b\c", and
        /// "\\srv\share\d\f.xml" creates "\\srv\share\d". A name without a backslash throws inside
        /// the try and returns the logged message.
        /// </summary>
        static String creeTousDirectory(String filename)
        {
            try
            {
                String file = filename;
                int i;
                if (file.StartsWith("\\\\", StringComparison.OrdinalIgnoreCase))
                {
                    i = file.IndexOf('\\', 2);
                }
                else
                {
                    i = file.IndexOf('\\');
                }
                // Takes the drive, or for a UNC path the server part, as the starting directory.
                String dir = file.Substring(0, i);
                file = file.Substring(i + 1);
                // Joins the next component without creating it, so the loop starts one level
                // deeper.
                if (i != -1)
                {
                    i = file.IndexOf('\\');
                    dir = dir + "\\" + file.Substring(0, i);
                    file = file.Substring(i + 1);
                    i = file.IndexOf('\\');
                }
                while (i != -1)
                {
                    dir = dir + "\\" + file.Substring(0, i);
                    file = file.Substring(i + 1);
                    String retour = TVTCreateDirectory(dir);
                    if (retour != null)
                        return retour;
                    i = file.IndexOf('\\');
                }
            }
            catch (Exception e)
            {
                String msg = "error in creeTousDirectory: " + e.Message;
                AjouteDebug(msg);
                return msg;
            }
            return null;
        }

        // Convert a UTF8 byte array to a string
        public static string UTF8ByteArrayToString(Byte[] characters)
        {
            // A BOM in the input is not stripped; it decodes to a leading U+FEFF character.
            UTF8Encoding encoding = new UTF8Encoding();
            String constructedString = encoding.GetString(characters);
            return (constructedString);
        }

        // Converts the String to UTF8 Byte array and is used in De serialization
        public static Byte[] StringToUTF8ByteArray(String pXmlString)
        {
            UTF8Encoding encoding = new UTF8Encoding();
            Byte[] byteArray = encoding.GetBytes(pXmlString);
            return byteArray;
        }
        /// <summary>
        /// Reads filename and deserializes it as pObject's runtime type. On any failure it logs and
        /// returns pObject itself, so callers get their starting instance instead of null.
        /// </summary>
        public static Object DeserializeObject(string filename, object pObject)
        {
            try
            {
                System.IO.StreamReader file = new System.IO.StreamReader(filename);
                String XmlizedString = file.ReadToEnd();
                file.Close();
                XmlSerializer xs = new XmlSerializer(pObject.GetType());
                MemoryStream memoryStream = new MemoryStream(StringToUTF8ByteArray(XmlizedString));
                return xs.Deserialize(memoryStream);
            }
            catch (Exception e)
            {
                ZALVAVIO.AjouteDebug("Error in DeserializeObject " + e.Message.ToString());
            }
            return pObject;
        }
        /// <summary>
        /// Writes pObject as indented UTF-8 XML to filename, replacing the file. Errors are logged,
        /// not thrown. The encoding preamble written by XmlTextWriter survives into the string as
        /// U+FEFF, and CreateText writes it back as the BOM.
        /// </summary>
        public static void SerializeObject(object pObject, string filename)
        {
            try
            {
                string XmlizedString = null;
                MemoryStream memoryStream = new MemoryStream();
                XmlSerializer xs = new XmlSerializer(pObject.GetType());
                XmlTextWriter xmlTextWriter = new XmlTextWriter(memoryStream, Encoding.UTF8);
                xmlTextWriter.Formatting = System.Xml.Formatting.Indented;
                xs.Serialize(xmlTextWriter, pObject);
                XmlizedString = UTF8ByteArrayToString(memoryStream.ToArray());
                // write string to file
                System.IO.StreamWriter file1 = System.IO.File.CreateText(filename);
                file1.Write(XmlizedString);
                file1.Close();
            }
            catch (Exception e)
            {
                AjouteDebug("ERROR1:" + e.Message.ToString());
            }
        }
        /// <summary>
        /// Entry point. It validates the argument, sets up logging, loads both settings files,
        /// decrypts credentials, sets TLS 1.2 and the tool directory, then runs the action chosen
        /// by the job's var1.
        /// </summary>
        [STAThread()]
        static void Main(string[] args)
        {
            // With no job path there is nothing to do: the reason is logged to log.txt and the
            // program exits.
            if (args == null || args.Length < 1 )
            {
                logfile = "log.txt";
                if (args != null)
                {
                    ZALVAVIO.AjouteDebug("args.Length=" + args.Length);
                }
                else
                {
                    ZALVAVIO.AjouteDebug("args is null");
                }
                AjouteDebug("quit");
                return;
            }
            // configFile must be set before verifieDebug, which builds the log name from it.
            configFile = args[0];
            verifieDebug();
            AjouteDebug("");
            AjouteDebug("enter program");
            AjouteDebug("loading " + configFile);
            try
            {
                // chercheFiles writes Last-Modified records into this folder under the working
                // directory.
                if (Directory.Exists("modifiedDates") == false)
                {
                    Directory.CreateDirectory("modifiedDates");
                }
            }
            catch (Exception)
            {

            }
            try
            {
                // Unhandled exceptions are logged before the process ends.
                AppDomain.CurrentDomain.UnhandledException += new
                    UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
                try
                {
                    // A failure to change the process error mode is ignored, and the job runs
                    // anyway.
                    new ChangeErrorMode(
                        ChangeErrorMode.ErrorModes.FailCriticalErrors |
                        ChangeErrorMode.ErrorModes.NoGpFaultErrorBox |
                        ChangeErrorMode.ErrorModes.NoAlignmentFaultExcept |
                        ChangeErrorMode.ErrorModes.NoOpenFileErrorBox);
                }
                catch
                {
                }

                AjouteDebug("exception configured");



                // config.xml is read from the working directory, and a null result disables
                // download cases 0 and 1.
                gp = new GeneralParams();
                gp = gp.load("config.xml");
                gp1 = new GeneralParams();
                gp1 = gp1.load(configFile);
                if (gp != null)
                {
                    serviceUser = decryptString(gp.command2);
                    servicePassword = decryptString(gp.command3);
                }
                // Every later HTTPS connection in the process uses TLS 1.2.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                // Climbs four levels from the executable: "C:\T\a\b\c\prog.exe" gives "C:\T".
                tvtoolsDir = System.Reflection.Assembly.GetExecutingAssembly().Location;
                tvtoolsDir = Path.GetDirectoryName(tvtoolsDir);
                tvtoolsDir = Path.GetDirectoryName(tvtoolsDir);
                tvtoolsDir = Path.GetDirectoryName(tvtoolsDir);
                tvtoolsDir = Path.GetDirectoryName(tvtoolsDir);
                AjouteDebug("tvtoolsDir=" + tvtoolsDir);
                if (gp1 != null)
                {
                    AjouteDebug("gp1.var1=" + gp1.var1.ToString());
                    myHwnd = (IntPtr)gp1.var2;
                    // Only values 0 to 6 do anything; any other var1 falls through to the final
                    // log line.
                    switch (gp1.var1)
                    {
                        case 0:
                            // Cases 0 and 1 need config.xml and a successful initDownload.
                            if (gp != null && ZALVAVIO.initDownload())
                            {
                                ZALVAVIO.chercheFile(gp1.command1, gp1.command2);
                            }
                            break;
                        case 1:
                            if (gp != null && ZALVAVIO.initDownload())
                            {
                                ZALVAVIO.chercheFile(gp1.command1, gp1.command2);
                                // Runs after the download whatever its outcome and processes
                                // whichever file is at the destination path.
                                ZALVAVIO.chercheBus(gp1.command2);
                            }
                            break;
                        case 2:
                            // Case 2 uses neither config.xml nor the client certificate; it goes
                            // through chercheFile1's proxy logic.
                            ZALVAVIO.chercheFile1(gp1.command1, gp1.command2);
                            if (finalFilename!="")
                            {
                                // Every ".xml" in the path is replaced, so "jobs\a.xml" gives
                                // "jobs\a_answer.xml"; a path without ".xml" gets "_answer.xml" added.
                                string answerFilename = configFile.Replace(".xml", "_answer.xml");
                                if (answerFilename == configFile)
                                    answerFilename += "_answer.xml";
                                ZALVAVIO.AjouteDebug("write ext=" + finalExt + " to " + answerFilename);
                                ZALVAVIO.AjouteDebug("write finalFilename=" + finalFilename + " to " + answerFilename);
                                // The job object is reused as the answer: command2 carries the
                                // derived extension and command3 the final path.
                                gp1.command2 = finalExt;
                                gp1.command3 = finalFilename;
                                gp1.write(answerFilename);
                            }
                            break;

                        case 3:
                            convertiJSon(gp1.command1, gp1.command2);
                            break;
                        case 4:
                            convertiUrl(gp1.command1, gp1.command2);
                            break;
                        case 5:
                            downloadUrl(gp1.command1, gp1.command2);
                            break;
                        case 6:
                            convertiXMLV3(gp1.command1, gp1.command2);
                            break;
                    }
                }

            }
            catch (Exception e)
            {
                ZALVAVIO.AjouteDebug("main error :" + e.Message.ToString());
            }
            AjouteDebug("quit");
        }
        /// <summary>
        /// Converts a JSON file to XML with Newtonsoft.Json. When the JSON can't become a
        /// single-rooted XML document, it retries with the content wrapped in a TVTRoot element.
        /// </summary>
        public static void convertiJSon(string source, string dest)
        {
            try
            {
                // Deleting the old output first means a failed conversion leaves no output file
                // behind.
                File.Delete(dest);
            }
            catch
            {
            }
            // A missing or unreadable source throws out of this method to Main's catch.
            System.IO.StreamReader sR = new System.IO.StreamReader(source);
            string XmlizedString = sR.ReadToEnd();
            sR.Close();
            sR.Dispose();
            AjouteDebug("convertiJSon for " + source);
            XmlDocument doc = null;
            try
            {
                doc = Newtonsoft.Json.JsonConvert.DeserializeXmlNode(XmlizedString);
            }
            catch (Exception ex)
            {
                AjouteDebug("convertiJSon for " + source + " error :" + ex.Message.ToString());
                doc = null;
            }
            if (doc == null)
            {
                AjouteDebug("convertiJSon doc=null for first time");
                // A top-level array gets each element as a TVTItem: [{"a":1},{"a":2}] becomes
                // TVTRoot holding two TVTItem elements. The test is exact, so leading whitespace
                // sends an array to case 2.
                if (XmlizedString.StartsWith("[{"))
                {
                    AjouteDebug("convertiJSon case1");
                    XmlizedString = "{\"TVTRoot\":{\"TVTItem\":" + XmlizedString + "}}";
                    try
                    {
                        doc = Newtonsoft.Json.JsonConvert.DeserializeXmlNode(XmlizedString);
                    }
                    catch (Exception ex)
                    {
                        AjouteDebug("convertiJSon for " + source + " error1 :" + ex.Message.ToString());
                        doc = null;
                    }
                }
                else
                {
                    AjouteDebug("convertiJSon case2");
                    // An object with several top-level properties, such as {"a":1,"b":2}, fails
                    // the first attempt; wrapped, it gives TVTRoot containing a and b.
                    XmlizedString = "{\"TVTRoot\":" + XmlizedString + "}";
                    try
                    {
                        doc = Newtonsoft.Json.JsonConvert.DeserializeXmlNode(XmlizedString);
                    }
                    catch (Exception ex)
                    {
                        AjouteDebug("convertiJSon for " + source + " error1 :" + ex.Message.ToString());
                        doc = null;
                    }
                }
            }
            // When every attempt fails, nothing is written.
            if (doc != null)
            {
                AjouteDebug("convertiJSon doc!=null");
                try
                {
                    doc.Save(dest);
                }
                catch (Exception ex)
                {
                    AjouteDebug("convertiJSon Save error:" + ex.Message.ToString());
                    doc = null;
                }
            }
        }
        /// <summary>
        /// Parses the source as XML and saves it to dest, so malformed input leaves no output file.
        /// </summary>
        public static void convertiXMLV3(string source, string dest)
        {
            try
            {
                File.Delete(dest);
            }
            catch
            {
            }
            System.IO.StreamReader sR = new System.IO.StreamReader(source);
            string XmlizedString = sR.ReadToEnd();
            sR.Close();
            sR.Dispose();
            AjouteDebug("convertiXMLV3 for " + source);
            XmlDocument doc = new XmlDocument();
            try
            {
                doc.LoadXml(XmlizedString);
            }
            catch (Exception ex)
            {
                AjouteDebug("convertiXMLV3 for " + source + " error :" + ex.Message.ToString());
                doc = null;
            }
            if (doc != null)
            {
                AjouteDebug("convertiXMLV3 doc!=null");
                try
                {
                    doc.Save(dest);
                }
                catch (Exception ex)
                {
                    AjouteDebug("convertiXMLV3 Save error:" + ex.Message.ToString());
                    doc = null;
                }
            }
        }
        /// <summary>
        /// Downloads source straight to dest with a fixed browser user-agent and no temp file,
        /// proxy setup or credentials. Exceptions reach Main's catch.
        /// </summary>
        public static void downloadUrl(string source, string dest)
        {
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            using (WebClient client = new WebClient())
            {
                client.Headers.Add("user-agent", "Mozilla/5.0 (compatible; MSIE 9.0; Windows NT 6.0; Trident/5.0)");
                AjouteDebug("downloadUrl " + source + " to " + dest);
                client.DownloadFile(source, dest);
                AjouteDebug("downloadUrl fin");
            }
        }

        /// <summary>
        /// Copies a text file and percent-encodes the last path segment of every URL that starts
        /// right after a '&gt;' (directly or after a CRLF) and ends before the next '&lt;'.
        /// </summary>
        public static void convertiUrl(string source, string dest)
        {
            try
            {
                File.Delete(dest);
            }
            catch
            {
            }
            System.IO.StreamReader sR = new System.IO.StreamReader(source);
            string toSearch = sR.ReadToEnd();
            sR.Close();
            sR.Dispose();
            string replace = "";
            while (true)
            {
                // The earlier marker wins. For ">\r\nhttp" the CRLF is dropped from the output,
                // because the copy stops at '>' and resumes at "http".
                int position = toSearch.IndexOf(">\r\nhttp");
                int positionHttp = toSearch.IndexOf(">http");
                if (position != -1 && (positionHttp == -1 || position < positionHttp))
                {
                    //on prend tout jusqu'à la position 
                    replace += toSearch.Substring(0, position + 1);
                    //on prend le reste
                    toSearch = toSearch.Substring(position + 3);
                    position = toSearch.IndexOf("<");
                    // With no '<' after the URL, the text stays in toSearch and the next pass
                    // looks for a later marker.
                    if (position != -1)
                    {
                        string url = toSearch.Substring(0, position);
                        toSearch = toSearch.Substring(position);
                        // Trailing CR, LF and spaces are dropped. The remaining text resumes at
                        // '<', so they are not written back.
                        url = url.TrimEnd(new char[] { '\r', '\n', ' ' });
                        position = url.LastIndexOf('/');
                        if (position != -1)
                        {
                            replace += url.Substring(0, position + 1);
                            url = url.Substring(position + 1);
                            // Only the last segment is encoded: "my file.jpg" goes to
                            // "my+file.jpg" and then to "my%20file.jpg". A literal '+' becomes
                            // "%2b" first, so the Replace affects only spaces.
                            url = HttpUtility.UrlEncode(url, Encoding.UTF8).Replace("+", "%20");
                            AjouteDebug("url=" + url);
                            replace += url;
                        }
                        else
                            replace += url;
                    }
                }
                else
                {
                    // The ">http" branch follows the same steps as the CRLF branch, but skips only
                    // the '>'.
                    position = positionHttp;
                    if (position == -1)
                        break;
                    //on prend tout jusqu'à la position 
                    replace += toSearch.Substring(0, position + 1);
                    //on prend le reste
                    toSearch = toSearch.Substring(position + 1);
                    position = toSearch.IndexOf("<");
                    if (position != -1)
                    {
                        string url = toSearch.Substring(0, position);
                        toSearch = toSearch.Substring(position);
                        url = url.TrimEnd(new char[] { '\r', '\n', ' ' });
                        position = url.LastIndexOf('/');
                        if (position != -1)
                        {
                            replace += url.Substring(0, position + 1);
                            url = url.Substring(position + 1);
                            url = HttpUtility.UrlEncode(url, Encoding.UTF8).Replace("+", "%20");
                            AjouteDebug("url=" + url);
                            replace += url;
                        }
                        else
                            replace += url;
                    }
                }
            }
            // Text after the last processed URL is copied unchanged.
            replace += toSearch;
            System.IO.StreamWriter sW = System.IO.File.CreateText(dest);
            sW.Write(replace);
            sW.Close();
        }
        /// <summary>
        /// Encodes the string with the given code page and decodes those bytes as UTF-8. With 1252,
        /// mis-decoded "Ã©" becomes bytes C3 A9 and then "é".
        /// </summary>
        public static string ConvertAccentedString(int codepage, string accentedString)
        {
            byte[] tempBytes;
            tempBytes = Encoding.GetEncoding(codepage).GetBytes(accentedString);
            string result = Encoding.UTF8.GetString(tempBytes);
            return result;
        }
        /// <summary>
        /// Names the log after the job file, for example "C:\jobs\task.xml" gives "log_task.txt" in
        /// the working directory. It deletes the log once it passes 2 MiB (2,097,152 bytes). A
        /// missing log makes Length throw, and the catch ignores it.
        /// </summary>
        public static void verifieDebug()
        {
            try
            {
                if(logfile=="")
                    logfile = "log_" + Path.GetFileName(configFile).Replace(".xml","") + ".txt";
                FileInfo fi = new FileInfo(logfile);
                if (fi.Length > 2 * 1024 * 1024)
                {
                    File.Delete(logfile);
                }
            }
            catch
            {
            }
        }

        public static bool isFileExist(string filename)
        {
            FileInfo fileInfo = new FileInfo(filename);
            if (fileInfo.Exists == false)
                return false;
            else
                return true;
        }

        /// <summary>
        /// Opens, appends one timestamped line and closes on every call, so each message reaches
        /// disk at once. Any failure, including an empty logfile, is silently dropped.
        /// </summary>
        public static void AjouteDebug(String mes)
        {
            try
            {
                System.IO.StreamWriter sW;
                if (isFileExist(logfile))
                {
                    sW = System.IO.File.AppendText(logfile);
                }
                else
                {
                    sW = System.IO.File.CreateText(logfile);
                }
                sW.WriteLine(DateTime.Now.ToString() + ":" + mes);
                sW.Flush();
                sW.Close();
            }
            catch
            {
            }
        }
        /// <summary>
        /// Turns an eight-character YYYYMMDD string into YYYY-MM-DD without checking digits; any
        /// other length gives "".
        /// </summary>
        public static string transformeDate(string source)
        {
            string a = "";
            if (source.Length == 8)
            {
                string b = source.Substring(0, 4);
                string c = source.Substring(4, 2);
                string d = source.Substring(6, 2);
                a = b + "-" + c + "-" + d;
            }
            return a;
        }
        /// <summary>
        /// Turns a four-character HHMM string into HH:MM, so "0930" gives "09:30"; any other length
        /// gives "".
        /// </summary>
        public static string transformeHeure(string source)
        {
            string a = "";
            if (source.Length == 4)
            {
                string b = source.Substring(0, 2);
                string c = source.Substring(2, 2);
                a = b + ":" + c;
            }
            return a;
        }
    }
    /// <summary>
    /// XML-serializable bus-departure record under the root "station", with the field names
    /// chercheBus copies from BusData items. Each field starts as "", so an element missing from
    /// the XML reads as empty, not null.
    /// </summary>
    [XmlRoot("station")]
    public class Station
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
    }
}
