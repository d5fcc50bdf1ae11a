/*
 * Command-line example that downloads the URL given as the first argument, optionally to the
 * destination in the second, printing each progress report. Exit code 1 means no URL was given.
 */
namespace Galdelin.CurlManager.Example
{
    using System;
    using System.Threading;

    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("Usage: Galdelin.CurlManager.Example URL [DESTINATION]");
                return 1;
            }
            Downloader downloader = new Downloader { Url = args[0], Destination = args.Length > 1 ? args[1] : null, PathToCurl = "curl" };
            ManualResetEvent completed = new ManualResetEvent(false);
            downloader.DownloadProgress += (sender, progress) => Console.WriteLine(progress);
            downloader.DownloadCompleted += (sender, e) => completed.Set();
            downloader.StartDownload();
            // This wait keeps Main from returning before DownloadCompleted fires.
            completed.WaitOne();
            Console.WriteLine("Download completed.");
            return 0;
        }
    }
}
