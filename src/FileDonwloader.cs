/*
 * Streams an HTTP response body to a file in a given directory and reports percent progress.
 * DownloadFileAsync takes the file name from the Content-Disposition header or else from the URL,
 * and cleans it with ValidFileName. It builds the target path with GeneratePath, then copies the
 * stream in chunks.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace OpenApplicationUpdater
{
    internal static class FileDonwloader
    {
        internal static async Task<DownloadedFileResult> DownloadFileAsync(string Url, string directoryPath, CancellationToken cancellationToken, Action<float> Progress, float BufferPercentage = 0.1f)
        {
            if (!Url.StartsWith("https://") && !Url.StartsWith("http://"))
                throw new Exception("Only Support Http, Https protocols");
            
            using (HttpClient client = new HttpClient())
            {
                // ResponseHeadersRead returns as soon as the headers arrive, so the body is read
                // as a stream instead of being buffered whole.
                using (HttpResponseMessage respond = await client.GetAsync(Url, HttpCompletionOption.ResponseHeadersRead))
                {
                    // Without a Content-Disposition name, the URL is cut at its last '?' and the
                    // name is taken after its last '/', so a URL ending in /app/setup.zip?v=2
                    // gives setup.zip.
                    HttpRespondResult content = new HttpRespondResult {Content = await respond.Content.ReadAsStreamAsync(), StatusCode = respond.StatusCode.ToString(), IsSuccess = respond.IsSuccessStatusCode, ContentLength = respond.Content.Headers.ContentLength.GetValueOrDefault(), FileName = respond.Content.Headers.ContentDisposition?.FileName?.ValidFileName() ?? ValidFileName(GetUntil(Url, "?").Substring(GetUntil(Url, "?").LastIndexOf('/') + 1))};
                    if (!content.IsSuccess)
                        throw new Exception(content.StatusCode);
                    string FullPath = GeneratePath(content.FileName, directoryPath);
                    using (FileStream file = File.Create(FullPath))
                    {
                        // The buffer is a tenth of the length with an 81920-byte floor: 5,000,000
                        // bytes gives 500,000, while an unknown length (0) gives 81920.
                        byte[] buffer = new byte[Math.Max((int) (content.ContentLength * BufferPercentage), 81920)];
                        int read;

                        long TotalRead = 0;
                        while ((read = await content.Content.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
                        {
                            await file.WriteAsync(buffer, 0, read, cancellationToken);
                            cancellationToken.ThrowIfCancellationRequested();
                            // Progress is reported only when the length is known. TotalRead grows
                            // only inside this call, so 2,500,000 of 5,000,000 bytes reports 50.
                            if (content.ContentLength > 0)
                                Progress((TotalRead += read) / (float) content.ContentLength * 100);
                        }
                        
                        buffer = null;
                    }

                    return new DownloadedFileResult {DownloadStatus = DownloadedFileResult.Status.Completed, FileName = content.FileName, FullPath = FullPath, FileSize = $"{content.ContentLength / 1048576f} MB", Now = DateTime.Now};
                }
            }
        }
        static string ValidFileName(this string fileName)
        {

            StringBuilder builder = new StringBuilder();
            foreach (char c in fileName)
            {
                // Drops path separators and the other characters Windows rejects in names,
                // including the quotes a header may put around a name.
                if (c.Equals('\\') || c.Equals('/') || c.Equals('<') || c.Equals('>') || c.Equals('?') || c.Equals('*') || c.Equals('"') || c.Equals(':') || c.Equals('|')) continue;
                builder.Append(c);
            }

            return builder.ToString();
        }

        private static string GetUntil(string text, string stopAt)
        {
            if (!string.IsNullOrWhiteSpace(text))
            {
                int charLocation = text.LastIndexOf(stopAt, StringComparison.Ordinal);
                // A stop string that is absent or sits at index 0 leaves the text whole.
                if (charLocation > 0)
                {
                    return text.Substring(0, charLocation);
                }
            }

            return text;
        }
        static string GeneratePath(string fileName, string directoryPath) => Path.Combine(Directory.CreateDirectory(directoryPath).FullName, fileName);
    }
}
