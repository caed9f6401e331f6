/*
 * Updater against a feed and a download served from 127.0.0.1 by the test itself: checking,
 * downloading with the SHA-256 check, and comparing versions.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

namespace LiteClip.Tests {
    /// <summary>
    /// Starts a small HTTP server on a free loopback port before each test, answers "/feed.txt"
    /// with whatever the feed field holds and any other path with the Download bytes, and points
    /// Updater.Feed at it. Dispose closes the server, which ends the serving thread.
    /// </summary>
    public class UpdaterTests : IDisposable {
        static readonly byte[] Download = Encoding.ASCII.GetBytes("the new installer");
        readonly HttpListener server = new HttpListener();
        readonly string address;
        string feed;

        public UpdaterTests() {
            // Port 0 lets the system choose a free port; the probe is stopped at once so
            // HttpListener can take that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            address = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            // HttpListener prefixes must end with "/".
            server.Prefixes.Add(address);
            server.Start();
            new Thread(Serve) { IsBackground = true }.Start();
            Updater.Feed = address + "feed.txt";
        }

        void Serve() {
            try {
                while (true) {
                    HttpListenerContext context = server.GetContext();
                    // The feed field is read at request time, so a test can change it between two
                    // checks.
                    byte[] body = context.Request.Url.AbsolutePath == "/feed.txt" ? Encoding.UTF8.GetBytes(feed) : Download;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            } catch (Exception) { }             // the listener was stopped
        }

        /// <summary>
        /// Closing the listener makes the waiting GetContext throw, which ends the serving loop.
        /// </summary>
        public void Dispose() { server.Close(); }

        static string Hash(byte[] data) {
            // Upper-case hex without dashes, the same form Updater computes.
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "");
        }

        [Fact]
        public void CheckReadsTheFeed() {
            // CRLF line ends here; Check drops every "\r", so the version and notes come back
            // without them.
            feed = "2.1.0\r\n" + address + "setup.exe\r\n" + Hash(Download) + "\r\nFaster saving.\r\n";
            UpdateInfo info = Updater.Check();
            Assert.Equal("2.1.0", info.Version);
            Assert.Equal("Faster saving.", info.Notes);
            // Check returns null for a version not newer than the installed one, so this line
            // passes only while the installed version is 2.0.0 or later.
            feed = "2.0.0\n" + address + "setup.exe\n" + Hash(Download) + "\nNothing new.";
            Assert.Null(Updater.Check());
            server.Stop();
            // With the server stopped the request fails, and Check logs it and returns null
            // instead of throwing.
            Assert.Null(Updater.Check());
        }

        [Fact]
        public void DownloadIsCheckedAgainstItsHash() {
            // A lower-case hash still matches, since the comparison ignores case.
            UpdateInfo info = new UpdateInfo { Version = "2.1.0", Address = address + "setup-ok.exe", Sha256 = Hash(Download).ToLowerInvariant() };
            string path = Updater.DownloadVerified(info);
            Assert.Equal(Download, File.ReadAllBytes(path));
            File.Delete(path);
            info = new UpdateInfo { Version = "2.1.0", Address = address + "setup-bad.exe", Sha256 = Hash(new byte[1]) };
            Assert.ThrowsAny<Exception>(() => Updater.DownloadVerified(info));
            // The download is saved in the temp folder under the address's file name, and a hash
            // mismatch deletes it before throwing.
            Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "setup-bad.exe")));
        }

        [Fact]
        public void IsNewerComparesVersions() {
            Assert.True(Updater.IsNewer("2.1.0", "2.0.5"));
            // Parts are compared as numbers, so 10 is newer than 9 where a text comparison would
            // say otherwise.
            Assert.True(Updater.IsNewer("2.0.10", "2.0.9"));
            Assert.False(Updater.IsNewer("2.0.1", "2.0.5"));
            Assert.False(Updater.IsNewer("2.0.5", "2.0.5"));
            // Text that doesn't parse as a version is never newer.
            Assert.False(Updater.IsNewer("not-a-version", "2.0.5"));
        }
    }
}
