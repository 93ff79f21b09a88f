/*
 * Runs the updater against an HttpListener on a loopback port, which serves byte bodies from the
 * served dictionary keyed by request path. Each test first registers a manifest through Manifest,
 * then calls StartUpdateAsync and checks the returned path, the message of the refusal or the
 * downloaded bytes. The dictionary is shared: tests write entries while the background loop reads
 * them for each request. Every download lands in a random temp folder that Dispose deletes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace OpenApplicationUpdater.Tests
{
    public class ApplicationUpdaterTests : IDisposable
    {
        readonly HttpListener server = new HttpListener();
        /// <summary>
        /// Maps a URL path to a body and an optional Content-Disposition value; null means no such
        /// header is sent.
        /// </summary>
        readonly Dictionary<string, (byte[] body, string disposition)> served = new Dictionary<string, (byte[] body, string disposition)>();
        readonly byte[] content = new byte[300000];
        readonly string url, folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        float lastProgress;

        public ApplicationUpdaterTests()
        {
            // Binding port 0 makes the system choose a free port, which is read back and released
            // so that HttpListener can claim it.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            url = $"http://127.0.0.1:{((IPEndPoint) free.LocalEndpoint).Port}/";
            free.Stop();
            new Random().NextBytes(content);
            served["/files/app-1.2.0.zip"] = (content, null);
            server.Prefixes.Add(url);
            server.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    HttpListenerContext context = await server.GetContextAsync();
                    using (HttpListenerResponse response = context.Response)
                    {
                        // AbsolutePath leaves out the query string, so a request for
                        // files/app-1.2.0.zip?from=... still finds the zip entry; unknown paths
                        // get 404, and continue still leaves the using block, which closes the
                        // response.
                        if (!served.TryGetValue(context.Request.Url.AbsolutePath, out var file))
                        {
                            response.StatusCode = 404;
                            continue;
                        }
                        if (file.disposition != null)
                            response.AddHeader("Content-Disposition", file.disposition);
                        // Sets the length before writing, so the response carries a Content-Length
                        // header instead of chunked encoding.
                        response.ContentLength64 = file.body.Length;
                        await response.OutputStream.WriteAsync(file.body);
                    }
                }
            });
        }

        public void Dispose()
        {
            server.Close();
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
        }

        string Manifest(string version, string link)
        {
            served["/manifest.json"] = (Encoding.UTF8.GetBytes($"{{\"version\":\"{version}\",\"url\":\"{link}\"}}"), null);
            return url + "manifest.json";
        }

        Task<string> Update(string manifestUrl, string currentVersion = "1.0.0", string versionProperty = "version") =>
            ApplicationUpdater.StartUpdateAsync(manifestUrl, currentVersion, versionProperty, "url", folder, p => lastProgress = p, CancellationToken.None);

        /// <summary>
        /// ThrowsAsync needs the exact Exception type, not a subclass, and the message must match
        /// in full.
        /// </summary>
        static async Task Refused(string message, Task<string> update) => Assert.Equal(message, (await Assert.ThrowsAsync<Exception>(() => update)).Message);

        [Fact]
        public async Task NewerVersionIsDownloadedIntoTheFolder()
        {
            string path = await Update(Manifest("1.2.0", url + "files/app-1.2.0.zip?from=/releases/latest"));
            // The file name comes from the URL path, not from the query string, whose last segment
            // is latest.
            Assert.Equal(Path.Combine(folder, "app-1.2.0.zip"), path);
            Assert.Equal(content, File.ReadAllBytes(path));
            Assert.Equal(100, lastProgress);
        }

        [Fact]
        public async Task SameOrOlderVersionDownloadsNothing()
        {
            // 1.10 counts as newer than 1.2.0, so versions are compared part by part as numbers
            // rather than as text.
            foreach (string currentVersion in new[] {"1.2.0", "1.10"})
                Assert.Equal("No Update Is Found", await Update(Manifest("1.2.0", url + "files/app-1.2.0.zip"), currentVersion));
            Assert.False(Directory.Exists(folder));
        }

        [Fact]
        public async Task BadInputIsRefused()
        {
            await Refused("Only Support Http, Https protocols", Update("ftp://127.0.0.1/manifest.json"));
            // The message is the HTTP status name, as in HttpStatusCode.NotFound.
            await Refused("NotFound", Update(url + "missing.json"));
            await Refused("Can't find a Json Property match what is provided!", Update(Manifest("1.2.0", url + "files/app-1.2.0.zip"), "1.0.0", "release"));
            await Refused("Only Support Http, Https protocols", Update(Manifest("1.2.0", "ftp://127.0.0.1/app-1.2.0.zip")));
            await Refused("NotFound", Update(Manifest("1.2.0", url + "files/missing.zip")));
        }

        [Fact]
        public async Task ServerFileNameNamesTheDownload()
        {
            served["/files/latest"] = (content, "attachment; filename=\"app:1.2|0.zip\"");
            // The colon and the pipe in the header's file name are dropped, giving app1.20.zip.
            Assert.Equal(Path.Combine(folder, "app1.20.zip"), await Update(Manifest("1.2.0", url + "files/latest")));
        }

        [Fact]
        public async Task CancelledTokenStopsTheDownload()
        {
            using (CancellationTokenSource cancel = new CancellationTokenSource())
            {
                // The first progress report cancels the token, so the download must end with
                // OperationCanceledException or a subclass.
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => ApplicationUpdater.StartUpdateAsync(Manifest("1.2.0", url + "files/app-1.2.0.zip"), "1.0.0", "version", "url", folder, p => cancel.Cancel(), cancel.Token));
            }
        }
    }
}
