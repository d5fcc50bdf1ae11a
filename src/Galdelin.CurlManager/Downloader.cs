/*
 * Wraps the curl command-line tool to download one file over HTTP, FTP or TFTP on a background
 * thread and report its progress as events. StartDownload either uses Url as given or builds it
 * from ProtocolUsed, Ip and File. A new thread then launches curl with arguments built from
 * Resume, Offset, Destination and Url. Curl's standard error is read line by line, and each
 * progress-meter line is split into columns, converted to bytes and published through
 * DownloadProgress and the read-only properties. When curl exits, DownloadCompleted is raised with
 * null event data.
 */
namespace Galdelin.CurlManager
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.Linq;
    using System.Text;
    using System.Threading;

    /// <summary>
    /// Clase para bajar archivos por Ftp, Http o Tftp usando curl.
    /// </summary>
    public class Downloader
    {
        #region Events
        public event EventHandler<Progress> DownloadProgress;
        public event EventHandler DownloadCompleted;
        #endregion
        #region Fields
        /// <summary>
        /// Last values parsed from curl's progress meter; they are written by the stderr callback
        /// and exposed through the read-only properties.
        /// </summary>
        private int _totalPercent;
        private long _totalDownloaded, _lastSpeed, _totalSize;
        private string _timeLeft;
        /// <summary>
        /// Set by the worker thread when curl is launched; StopDownloading kills this process.
        /// </summary>
        Process proc;
        #endregion
        #region Properties
        public string Url { get; set; }
        public string Ip { get; set; }
        public string File { get; set; }
        public Protocol ProtocolUsed { get; set; }
        public string Destination { get; set; }
        public bool Resume { get; set; }
        public long Offset { get; set; }
        public int TotalPercent { get { return _totalPercent; } }
        public long TotalDownloaded { get { return _totalDownloaded; } }
        public long Speed { get { return _lastSpeed; } }
        public long TotalSize { get { return _totalSize; } }
        public string TimeLeft { get { return _timeLeft; } }
        public string PathToCurl { get; set; }
        #endregion
        /// <summary>
        /// Returns as soon as the worker thread starts. An empty Url is built from Ip and File, and
        /// if either is missing ArgumentNullException is thrown. CreateUrl stores the built Url, so
        /// later calls reuse it even if Ip or File change.
        /// </summary>
        public void StartDownload()
        {
            if (string.IsNullOrEmpty(Url))
                if (IsEnoughDataToCreateUrl())
                    DownloadCreatingUrl();
                else
                    throw new ArgumentNullException();
            else
                DownloadWithUrl();
        }
        public void StopDownloading()
        {
            proc.Kill();
        }
        private bool IsEnoughDataToCreateUrl()
        {
            return !(string.IsNullOrEmpty(Ip) || string.IsNullOrEmpty(File));
        }
        private void DownloadWithUrl()
        {
            GetFile();
        }
        private void DownloadCreatingUrl()
        {
            CreateUrl();
            GetFile();
        }
        private void CreateUrl()
        {
            switch (ProtocolUsed)
            {
                case Protocol.HTTP:
                    Url = "http://";
                    break;
                case Protocol.FTP:
                    Url = "ftp://";
                    break;
                case Protocol.TFTP:
                    Url = "tftp://";
                    break;
            }
            Url += Ip + (File.StartsWith("/") ? File : "/" + File);
        }
        /// <summary>
        /// Curl runs on its own thread, so both events are raised off the caller's thread.
        /// </summary>
        private void GetFile()
        {
            ThreadStart ts = new ThreadStart(() => { GetFile_Thread(); });
            Thread getFile_Thread = new Thread(ts);
            getFile_Thread.Start();
        }
        private string CreateArguments()
        {
            string args = "";
            // "-C -" lets curl work out the resume point from the existing file; a nonzero Offset
            // is passed as an explicit byte position.
            if (Resume)
                if (Offset == 0)
                    args += "-C - ";
                else
                    args += "-C " + Offset + " ";
            // Without a Destination, -O makes curl name the output after the remote file.
            if (string.IsNullOrEmpty(Destination))
                args += "-O ";
            else
                args += "-o " + QuoteArgument(Destination) + " ";
            args += QuoteArgument(Url);
            return args;
        }
        /// <summary>
        /// Quotes one argument for the Windows command line, so that embedded quotes and
        /// backslashes reach curl unchanged. A null value yields "".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            StringBuilder sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char ch in value ?? string.Empty)
            {
                // Backslashes are only counted here, because how many to write depends on the next
                // character.
                if (ch == '\\')
                {
                    backslashes++;
                    continue;
                }
                // Before a quote, each backslash is doubled and one more escapes the quote, so
                // a\"b becomes "a\\\"b".
                if (ch == '"')
                    sb.Append('\\', backslashes * 2 + 1);
                else
                    sb.Append('\\', backslashes);
                sb.Append(ch);
                backslashes = 0;
            }
            // Trailing backslashes are doubled so the closing quote is not escaped: C:\dir\
            // becomes "C:\dir\\".
            sb.Append('\\', backslashes * 2);
            return sb.Append('"').ToString();
        }
        private void GetFile_Thread()
        {
            proc = new Process();
            proc.EnableRaisingEvents = false;
            // Without PathToCurl, curl.exe is located by the usual process search.
            proc.StartInfo.FileName = (string.IsNullOrEmpty(PathToCurl)) ? "curl.exe" : PathToCurl;
            proc.StartInfo.Arguments = CreateArguments();
            // Curl writes its progress meter to standard error. Redirecting it requires
            // UseShellExecute false, and BeginErrorReadLine needs the redirect.
            proc.StartInfo.RedirectStandardError = true;
            proc.StartInfo.UseShellExecute = false;
            proc.StartInfo.CreateNoWindow = true;

            proc.ErrorDataReceived += new DataReceivedEventHandler(proc_ErrorDataReceived);
            proc.Start();
            proc.BeginErrorReadLine();
            // Completion is reported only after curl exits, whatever its exit code.
            proc.WaitForExit();
            EventHandler completed = DownloadCompleted;
            if (completed != null)
                completed(this, null);
        }

        void proc_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            string data = e.Data;
            // Skips the two header rows (both contain "Total"), verbose lines marked "*", "curl:"
            // error lines and warnings.
            if (e.Data != null)
                if (!data.Contains("Total") && !data.Contains("*") && !data.Contains("curl") && !data.Contains("Warning"))
                {
                    // Splitting on single spaces leaves empty tokens where columns are padded; the
                    // query drops them.
                    string[] values = data.Split(' ');
                    IEnumerable<string> valuesClean = from value in values
                                                      where value.Length > 0
                                                      select value;
                    Progress prog = new Progress();
                    // Fixed column positions: i visits 0 (percent), 1 (total size), 3 (received),
                    // 10 (time left) and 11 (current speed). With twelve tokens, the loop's own
                    // increment then makes i 12 and ends, so each line yields one event.
                    for (int i = 0; i < valuesClean.Count(); i++)
                    {
                        prog.PercentCompleted = Convert.ToInt32(valuesClean.ElementAt(i));
                        _totalPercent = prog.PercentCompleted;
                        i++;
                        prog.TotalSize = ConvertToBytes(valuesClean.ElementAt(i));
                        _totalSize = prog.TotalSize;
                        i += 2;
                        prog.Downloaded = ConvertToBytes(valuesClean.ElementAt(i));
                        _totalDownloaded = prog.Downloaded;
                        i += 7;
                        prog.TimeLeft = valuesClean.ElementAt(i);
                        _timeLeft = prog.TimeLeft;
                        i++;
                        prog.CurrentSpeed = ConvertToBytes(valuesClean.ElementAt(i));
                        _lastSpeed = prog.CurrentSpeed;
                        // Invoking with no subscribers throws NullReferenceException, which the
                        // catch absorbs so parsing goes on.
                        try
                        {
                            DownloadProgress.Invoke(this, prog);
                        }
                        catch (NullReferenceException)
                        {
                        }
                    }
                }
        }

        /// <summary>
        /// Converts curl's size text to bytes using binary multiples: "1.5M" gives 1.5*1024*1024 =
        /// 1572864. Invariant culture makes "." the decimal separator.
        /// </summary>
        private long ConvertToBytes(string amount)
        {
            switch (amount[amount.Length - 1])
            {
                case 'G':
                    return (long)(Convert.ToDouble(amount.Substring(0, amount.Length - 1), CultureInfo.InvariantCulture) * 1024 * 1024 * 1024);
                case 'M':
                    return (long)(Convert.ToDouble(amount.Substring(0, amount.Length - 1), CultureInfo.InvariantCulture) * 1024 * 1024);
                case 'k':
                    return (long)(Convert.ToDouble(amount.Substring(0, amount.Length - 1), CultureInfo.InvariantCulture) * 1024);
                default:
                    // Values without a G, M or k suffix are already in bytes.
                    return (long)Convert.ToDouble(amount, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Chooses the URL scheme in CreateUrl; it is not used when Url is already set.
        /// </summary>
        public enum Protocol
        {
            HTTP,
            FTP,
            TFTP
        }
    }
    /// <summary>
    /// Values from one parsed progress line: sizes and speed in bytes, and TimeLeft as curl's own
    /// text.
    /// </summary>
    public class Progress : EventArgs
    {
        public long Downloaded { get; set; }
        public int PercentCompleted { get; set; }
        public long TotalSize { get; set; }
        public string TimeLeft { get; set; }
        public long CurrentSpeed { get; set; }
        public override string ToString()
        {
            return "Total Bytes: " + TotalSize + " Downloaded: " + Downloaded + " Percent: " + PercentCompleted + " Speed: " + CurrentSpeed + " Time Left: " + TimeLeft; 
        }
    }
}
