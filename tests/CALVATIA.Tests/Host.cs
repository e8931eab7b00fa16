using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;

namespace CALVATIA.Tests
{
    /// <summary>
    /// DICOMHost.exe copied beside a medium's files and started as a user starts it (the test
    /// runner runs under xvfb-run); talks to it over HTTP.
    /// </summary>
    public sealed class Host : IDisposable
    {
        public static readonly string Output = Path.Combine(FindRoot(), "CALVATIA", "src", "DICOMHost", "bin", "Debug", "net48");

        /// <summary>
        /// Walks up from the test's base directory until it reaches a folder holding CALVATIA.sln.
        /// </summary>
        private static string FindRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "CALVATIA.sln"))) dir = dir.Parent;
            return dir.FullName;
        }

        private readonly HttpClient _client = new HttpClient();

        public Host(string medium)
        {
            // Files of the same name are overwritten, so the same folder can be used for repeated
            // runs.
            foreach (var file in Directory.GetFiles(Output)) File.Copy(file, Path.Combine(medium, Path.GetFileName(file)), true);
            Process = Start(medium);
            string line;
            // Blocks until the address line appears and skips earlier output. If output ends
            // without that line, the exception below is thrown.
            while ((line = Process.StandardOutput.ReadLine()) != null && !line.StartsWith("http://")) { }
            Url = line ?? throw new InvalidOperationException("DICOMHost printed no address");
        }

        public static Process Start(string medium)
        {
            return Process.Start(new ProcessStartInfo("mono", "DICOMHost.exe") { WorkingDirectory = medium, UseShellExecute = false, RedirectStandardOutput = true });
        }

        public Process Process { get; }

        public string Url { get; }

        public HttpResponseMessage Send(string method, string path, string form = null)
        {
            // Leading slashes are removed, so "/x" and "x" address the same resource.
            var request = new HttpRequestMessage(new HttpMethod(method), Url + path.TrimStart('/'));
            if (form != null) request.Content = new StringContent(form, Encoding.UTF8, "application/x-www-form-urlencoded");
            return _client.SendAsync(request).Result;
        }

        /// <summary>
        /// Returns the status code whatever it is, whereas Json throws on a non-success code.
        /// </summary>
        public int Status(string method, string path, string form = null) => (int)Send(method, path, form).StatusCode;

        public JToken Json(string path, string method = "GET", string form = null)
        {
            var response = Send(method, path, form);
            response.EnsureSuccessStatusCode();
            return JToken.Parse(response.Content.ReadAsStringAsync().Result);
        }

        public void Dispose()
        {
            // Kill throws InvalidOperationException when the process has already exited. That case
            // is ignored so the client is still disposed.
            try { Process.Kill(); Process.WaitForExit(5000); } catch (InvalidOperationException) { }
            _client.Dispose();
        }
    }
}
