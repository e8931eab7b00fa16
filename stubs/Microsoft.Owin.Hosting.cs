// Stand-in for Katana's HttpListener server and static-file middleware, which are not served
// here: HttpListenerHost builds an OWIN environment per request and hands it to the app;
// StaticFileServer answers GET and HEAD from an IFileSystem.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Microsoft.Owin.FileSystems;

namespace Microsoft.Owin.Hosting
{
    public static class HttpListenerHost
    {
        /// <summary>
        /// Serves url (an http://host:port/ prefix) until the result is disposed.
        /// </summary>
        public static IDisposable Start(string url, Func<IDictionary<string, object>, Task> app)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await listener.GetContextAsync(); }
                    catch (Exception) { break; }
                    var _ = Task.Run(() => Answer(context, app));
                }
            });
            return listener;
        }

        private static async Task Answer(HttpListenerContext context, Func<IDictionary<string, object>, Task> app)
        {
            var request = context.Request;
            var response = context.Response;
            var requestHeaders = new Headers();
            foreach (string name in request.Headers) requestHeaders[name] = request.Headers.GetValues(name);
            var responseHeaders = new Headers();
            var body = new MemoryStream();
            var environment = new Dictionary<string, object>
            {
                { "owin.RequestMethod", request.HttpMethod },
                { "owin.RequestPath", request.Url.AbsolutePath },
                { "owin.RequestPathBase", "" },
                { "owin.RequestQueryString", request.Url.Query.TrimStart('?') },
                { "owin.RequestHeaders", requestHeaders },
                { "owin.RequestBody", request.InputStream },
                { "owin.ResponseHeaders", responseHeaders },
                { "owin.ResponseBody", body },
                { "owin.ResponseStatusCode", 200 },
            };
            try
            {
                await app(environment);
                response.StatusCode = (int)environment["owin.ResponseStatusCode"];
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                response.StatusCode = 500;
                body.SetLength(0);
            }
            foreach (var header in responseHeaders.Where(h => h.Value != null))
            {
                if (header.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase)) continue;
                response.Headers[header.Key] = string.Join(",", header.Value);
            }
            response.ContentLength64 = body.Length;
            try
            {
                if (request.HttpMethod != "HEAD") body.WriteTo(response.OutputStream);
                response.Close();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Case-insensitive headers whose indexer gives null for a missing name.
        /// </summary>
        private class Headers : Dictionary<string, string[]>, IDictionary<string, string[]>
        {
            public Headers() : base(StringComparer.OrdinalIgnoreCase) { }

            string[] IDictionary<string, string[]>.this[string key]
            {
                get { string[] value; return TryGetValue(key, out value) ? value : null; }
                set { this[key] = value; }
            }
        }
    }

    public class StaticFileServer
    {
        private static readonly Dictionary<string, string> Types = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { ".html", "text/html; charset=utf-8" }, { ".js", "application/javascript" }, { ".css", "text/css" },
            { ".json", "application/json" }, { ".png", "image/png" }, { ".jpg", "image/jpeg" }, { ".gif", "image/gif" },
            { ".svg", "image/svg+xml" }, { ".ico", "image/x-icon" }, { ".woff", "font/woff" }, { ".woff2", "font/woff2" },
            { ".ttf", "font/ttf" }, { ".map", "application/json" }, { ".txt", "text/plain" }
        };

        private readonly IFileSystem _fileSystem;

        public StaticFileServer(IFileSystem fileSystem)
        {
            _fileSystem = fileSystem;
        }

        /// <summary>
        /// False when no file answers the request; "/" and folders give their index.html.
        /// </summary>
        public Task<bool> Invoke(IDictionary<string, object> environment)
        {
            var method = (string)environment["owin.RequestMethod"];
            if (method != "GET" && method != "HEAD") return Task.FromResult(false);
            var path = (string)environment["owin.RequestPath"];
            IEnumerable<IFileInfo> contents;
            if (path.EndsWith("/") || _fileSystem.TryGetDirectoryContents(path, out contents)) path = path.TrimEnd('/') + "/index.html";
            IFileInfo file;
            if (!_fileSystem.TryGetFileInfo(path, out file) || file.IsDirectory) return Task.FromResult(false);

            string type;
            ((IDictionary<string, string[]>)environment["owin.ResponseHeaders"])["Content-Type"] = new[] { Types.TryGetValue(Path.GetExtension(path), out type) ? type : "application/octet-stream" };
            using (var stream = file.CreateReadStream()) stream.CopyTo((Stream)environment["owin.ResponseBody"]);
            environment["owin.ResponseStatusCode"] = 200;
            return Task.FromResult(true);
        }
    }
}
