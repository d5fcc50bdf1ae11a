/*
 * xUnit tests that run Downloader against local sources. Some use file URLs built from random
 * temporary files. Others use raw loopback sockets that stand in for HTTP, FTP or TFTP servers
 * just far enough to be contacted. Each test sets properties, subscribes to events, calls
 * StartDownload and waits on completion with a 30-second limit. The socket tests also call
 * StopDownloading and expect completion to follow.
 */
namespace Galdelin.CurlManager.Tests
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;
    using Xunit;

    public class DownloaderTests : IDisposable
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);
        /// <summary>
        /// xUnit creates a new instance for every test, so each test gets its own temporary folder,
        /// which Dispose deletes recursively.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory().FullName;

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        private string WriteSource(int size)
        {
            byte[] data = new byte[size];
            // Seeding with the size makes the content the same on every run for a given size. The
            // random file name keeps sources in one folder apart.
            new Random(size).NextBytes(data);
            string path = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".bin");
            File.WriteAllBytes(path, data);
            return path;
        }

        private static ManualResetEventSlim Completion(Downloader downloader)
        {
            // Callers subscribe before StartDownload so that a fast completion is not missed; the
            // event stays set once signaled.
            ManualResetEventSlim completed = new ManualResetEventSlim();
            downloader.DownloadCompleted += (sender, e) => completed.Set();
            return completed;
        }

        private static void Download(Downloader downloader)
        {
            ManualResetEventSlim completed = Completion(downloader);
            downloader.StartDownload();
            // Wait returns false on timeout, which fails the test instead of hanging it.
            Assert.True(completed.Wait(Timeout));
        }

        [Theory]
        [InlineData(1000, "")]
        [InlineData(500 * 1024, "")]
        [InlineData(12 * 1024 * 1024, "")]
        [InlineData(12 * 1024 * 1024, "de-DE")]
        public void DownloadsUrlToDestinationReportingProgress(int size, string culture)
        {
            // An empty name selects the invariant culture. The de-DE row repeats the 12 MiB
            // download under a culture whose decimal separator is a comma.
            CultureInfo.CurrentCulture = new CultureInfo(culture);
            string source = WriteSource(size);
            string destination = source + ".out";
            Downloader downloader = new Downloader { Url = new Uri(source).AbsoluteUri, Destination = destination, PathToCurl = "curl" };
            Progress last = null;
            downloader.DownloadProgress += (sender, progress) => last = progress;
            Download(downloader);
            Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(destination));
            // The last progress report and the downloader's totals must both show completion, e.g.
            // 100 percent with 1000 of 1000 bytes for the smallest row.
            Assert.Equal(new long[] { 100, size, size }, new long[] { last.PercentCompleted, last.TotalSize, last.Downloaded });
            Assert.Equal(new long[] { 100, size, size }, new long[] { downloader.TotalPercent, downloader.TotalSize, downloader.TotalDownloaded });
        }

        [Theory]
        [InlineData(3L << 30)]
        [InlineData(20L << 30)]
        public void ReportsSizesOfTwoGigabytesAndMore(long size)
        {
            using (Socket listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                // Port 0 lets the system choose a free port, which is read back from LocalEndPoint
                // for the URL.
                listener.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                listener.Listen(1);
                Downloader downloader = new Downloader { Url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndPoint).Port + "/remote.bin", Destination = Path.Combine(folder, "remote.bin"), PathToCurl = "curl" };
                ManualResetEventSlim reported = new ManualResetEventSlim();
                // Only a report with a positive total sets the event, so reports made before the
                // headers arrive don't count.
                downloader.DownloadProgress += (sender, progress) => { if (progress.TotalSize > 0) reported.Set(); };
                ManualResetEventSlim completed = Completion(downloader);
                downloader.StartDownload();
                using (Socket client = listener.Accept())
                {
                    // The request is read but not checked. The reply announces the size without
                    // sending a body, so the test ends the transfer itself with StopDownloading.
                    client.Receive(new byte[4096]);
                    client.Send(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: " + size + "\r\n\r\n"));
                    Assert.True(reported.Wait(Timeout));
                    Assert.Equal(size, downloader.TotalSize);
                    downloader.StopDownloading();
                    Assert.True(completed.Wait(Timeout));
                }
            }
        }

        [Fact]
        public void SavesUnderRemoteNameWithoutDestination()
        {
            string source = WriteSource(1000);
            // With no Destination the copy is expected in the current directory under the source's
            // file name, so the finally block deletes it there.
            string saved = Path.GetFileName(source);
            try
            {
                Download(new Downloader { Url = new Uri(source).AbsoluteUri, PathToCurl = "curl" });
                Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(saved));
            }
            finally
            {
                File.Delete(saved);
            }
        }

        [Theory]
        [InlineData(Downloader.Protocol.HTTP, "/remote.bin", "http://")]
        [InlineData(Downloader.Protocol.FTP, "remote.bin", "ftp://")]
        [InlineData(Downloader.Protocol.TFTP, "remote.bin", "tftp://")]
        public void BuildsUrlFromIpFileAndProtocolAndStopsDownloading(Downloader.Protocol protocol, string file, string scheme)
        {
            // TFTP runs over UDP, so the listener is a datagram socket without Listen. For TCP,
            // Accept is never called and Poll only detects the pending connection.
            bool udp = protocol == Downloader.Protocol.TFTP;
            using (Socket listener = new Socket(AddressFamily.InterNetwork, udp ? SocketType.Dgram : SocketType.Stream, udp ? ProtocolType.Udp : ProtocolType.Tcp))
            {
                listener.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                if (!udp)
                    listener.Listen(1);
                string ip = "127.0.0.1:" + ((IPEndPoint)listener.LocalEndPoint).Port;
                Downloader downloader = new Downloader { Ip = ip, File = file, ProtocolUsed = protocol, PathToCurl = "curl" };
                ManualResetEventSlim completed = Completion(downloader);
                downloader.StartDownload();
                Assert.True(listener.Poll((int)Timeout.TotalMilliseconds * 1000, SelectMode.SelectRead));
                // The expected path is the same for every row, so HTTP's leading slash and the
                // bare FTP and TFTP names must end up as one "/remote.bin".
                Assert.Equal(scheme + ip + "/remote.bin", downloader.Url);
                downloader.StopDownloading();
                Assert.True(completed.Wait(Timeout));
            }
        }

        [Theory]
        [InlineData(0)]
        [InlineData(300)]
        public void ResumesPartialDestination(long offset)
        {
            string source = WriteSource(1000);
            string destination = source + ".out";
            File.WriteAllBytes(destination, new byte[300]);
            Download(new Downloader { Url = new Uri(source).AbsoluteUri, Destination = destination, Resume = true, Offset = offset, PathToCurl = "curl" });
            // Both rows expect the 300 existing zero bytes followed by the rest of the source. So
            // with Resume set, an Offset of 0 still continues after the bytes already present.
            Assert.Equal(new byte[300].Concat(File.ReadAllBytes(source).Skip(300)), File.ReadAllBytes(destination));
        }

        [Theory]
        [InlineData(null, "remote.bin")]
        [InlineData("127.0.0.1", null)]
        public void RefusesWithoutUrlAndEitherIpOrFile(string ip, string file)
        {
            // Without Url, one of Ip or File being null must make StartDownload throw
            // ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => new Downloader { Ip = ip, File = file }.StartDownload());
        }
    }
}
