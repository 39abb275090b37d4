/*
 * Wraps one HttpClient around the repository server's base address and offers two calls. One
 * fetches the JSON mod index; the other POSTs a JSON download request and buffers the whole answer
 * in memory. Clients trims trailing slashes once, so RepositoryClient can append paths that begin
 * with '/'. A status that isn't a success throws HttpRequestException from EnsureSuccessStatusCode
 * before any progress value is touched.
 */
namespace SELDAVO.WebApi
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Net.Http;
    using System.Text;
    using System.Threading.Tasks;

    using Newtonsoft.Json;

    /// <summary>
    /// The repository server's web API, made by the caller from the server's base address.
    /// </summary>
    public class Clients
    {
        public Clients(string baseAddress)
        {
            this.RepositoryClient = new RepositoryClient(new HttpClient(), baseAddress.TrimEnd('/'));
        }

        public RepositoryClient RepositoryClient { get; }
    }

    /// <summary>
    /// Speaks JSON over HTTP and throws on any answer that isn't a success.
    /// </summary>
    public class RepositoryClient
    {
        private readonly HttpClient _http;
        private readonly string _baseAddress;

        public RepositoryClient(HttpClient http, string baseAddress)
        {
            _http = http;
            _baseAddress = baseAddress;
        }

        public async Task<RepositoryIndexViewModel> GetIndexAsync()
        {
            using (var response = await _http.GetAsync(_baseAddress + "/api/Repository/Index"))
            {
                response.EnsureSuccessStatusCode();
                return JsonConvert.DeserializeObject<RepositoryIndexViewModel>(await response.Content.ReadAsStringAsync());
            }
        }

        /// <summary>
        /// Returns the file's bytes, keeping the handler's values up to date while the body is read.
        /// </summary>
        public async Task<byte[]> DownloadFileToMemoryAsync(FileDownloadRequestModel request, DownloadProgressHandlerBase progress)
        {
            var message = new HttpRequestMessage(HttpMethod.Post, _baseAddress + "/api/Repository/DownloadFile")
            {
                Content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json")
            };
            // ResponseHeadersRead returns once the headers arrive, so the body is read chunk by
            // chunk below and the handler moves during the transfer, not only after the body is
            // buffered.
            using (var response = await _http.SendAsync(message, HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();
                progress.DownloadTask = request.FileName;
                // Without a Content-Length header the size is reported as 0.
                progress.DownloadSize = (ulong)(response.Content.Headers.ContentLength ?? 0);
                // DownloadedAmount restarts for each file, while DownloadedTotalBytes keeps
                // growing across every call made with the same handler.
                progress.DownloadedAmount = 0;
                var watch = Stopwatch.StartNew();
                var buffer = new byte[81920];
                using (var body = await response.Content.ReadAsStreamAsync())
                using (var data = new MemoryStream())
                {
                    for (int read; (read = await body.ReadAsync(buffer, 0, buffer.Length)) > 0;)
                    {
                        data.Write(buffer, 0, read);
                        progress.DownloadedAmount += (ulong)read;
                        progress.DownloadedTotalBytes += (ulong)read;
                        // Speed is bytes per second for this file so far. The 0.001 s floor avoids
                        // dividing by zero on an instant first chunk. For example, 81920 bytes
                        // after 0.5 s gives 163840.
                        progress.DownloadSpeed = (ulong)(progress.DownloadedAmount / Math.Max(watch.Elapsed.TotalSeconds, 0.001));
                    }

                    return data.ToArray();
                }
            }
        }
    }

}
