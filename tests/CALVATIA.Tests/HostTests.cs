/*
 * Exercises DICOMHost end to end. MediumFixture builds a medium once per test class, writes a
 * DICOMDIR for it and starts one Host on it. Every HostTests test sends requests to that same
 * running process, so changes made through the API, such as the account name and settings, stay
 * visible to later tests. One test drives DICOMHost.Model directly on the medium's folder.
 * HostStartTests starts its own host on a medium without a DICOMDIR to check folder scanning,
 * clearing of the temp folder and a second start.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CALVATIA.Tests
{
    /// <summary>
    /// The program on a medium with a DICOMDIR that dcmmkdir made, and its web API.
    /// </summary>
    public sealed class MediumFixture : IDisposable
    {
        public MediumFixture()
        {
            Dcmtk = new Dcmtk();
            // The host is started last, after the medium files and the DICOMDIR built from its
            // IMAGES folder exist.
            DIRReaderTests.MakeMedium(Dcmtk);
            Dcmtk.Run("dcmmkdir", "-I +r IMAGES", Dcmtk.Folder);
            Host = new Host(Dcmtk.Folder);
        }

        public Dcmtk Dcmtk { get; }

        public Host Host { get; }

        public void Dispose()
        {
            // The host process is stopped before the Dcmtk helper is disposed.
            Host.Dispose();
            Dcmtk.Dispose();
        }
    }

    public class HostTests : IClassFixture<MediumFixture>
    {
        /// <summary>
        /// Takes the first account of a Model opened on the test's working folder. The tests treat
        /// it as the account the host signs in with, which UpdatesTheAccountAndItsSettings asserts.
        /// </summary>
        private static readonly string Account = new DICOMHost.Model(".").AllAccounts()[0].Id;
        private readonly Host _host;
        private readonly string _folder;

        public HostTests(MediumFixture medium)
        {
            _host = medium.Host;
            _folder = medium.Dcmtk.Folder;
        }

        /// <summary>
        /// Sorted so that comparisons don't depend on the order in which the API returns items.
        /// </summary>
        private static string[] Uids(JToken items, string name) => items.Select(i => (string)i[name]).OrderBy(s => s).ToArray();

        [Fact]
        public void ServesTheViewerPage()
        {
            var response = _host.Send("GET", "/");
            Assert.Equal(200, (int)response.StatusCode);
            Assert.Contains("/api/Studies/Search", response.Content.ReadAsStringAsync().Result);
            Assert.Equal(404, _host.Status("GET", "/missing.html"));
        }

        [Fact]
        public void ListsAndSearchesStudies()
        {
            // With a limit of 1, Count still reports both studies while Items holds only one.
            var page = _host.Json("api/Studies/Search?offset=0&limit=1");
            Assert.Equal(2, (int)page["Count"]);
            Assert.Equal(1, (int)page["Limit"]);
            Assert.Single(page["Items"]);

            // %25 is an escaped percent sign, so the host receives the pattern **%roe%.
            var found = _host.Json("api/Studies/Search?offset=0&limit=50&patientName=**%25roe%25");
            Assert.Equal(new[] { "1.2.9" }, Uids(found["Items"], "StudyInstanceUID"));
            Assert.Equal(1, (int)found["Count"]);
            found = _host.Json("api/Studies/Search?offset=0&limit=50&word=PID001");
            Assert.Equal(new[] { "1.2.3.4" }, Uids(found["Items"], "StudyInstanceUID"));
            found = _host.Json("api/Studies/Search?offset=0&limit=50&modality[]=MR&modality[]=OT&seriesNumber=>=1");
            Assert.Equal(2, (int)found["Count"]);
            found = _host.Json("api/Studies/Search?offset=0&limit=50&studyDate==~2024/01/01~2024/02/01");
            Assert.Equal(0, (int)found["Count"]);

            Assert.Equal("DOE^JOHN", (string)_host.Json("api/Studies/Find?uid=1.2.3.4")["PatientName"]);
            // The lowercase id still finds the study, as pid001 does in the instance search, so ID
            // matching is expected to ignore case.
            Assert.Equal(new[] { "1.2.9" }, Uids(_host.Json("api/Studies/FromPatientID?id=pid002"), "StudyInstanceUID"));
            // Leaving out limit must give 400 rather than a default page.
            Assert.Equal(400, _host.Status("GET", "api/Studies/Search?offset=0"));
        }

        [Fact]
        public void BrowsesSeriesInstancesAndTags()
        {
            Assert.Equal(new[] { "1.2.3.4.5" }, Uids(_host.Json("api/Series/FromStudy?uid=1.2.3.4"), "SeriesInstanceUID"));
            var instances = _host.Json("api/Instances/FromSeries?uid=1.2.3.4.5");
            // Instance numbers are expected in numeric order, with 1 before 10.
            Assert.Equal(new[] { 1, 10 }, instances.Select(i => (int)i["InstanceNumber"]).ToArray());
            Assert.All(instances, i => Assert.Equal(1, (int)i["NumberOfFrames"]));
            Assert.All(instances, i => Assert.Equal("1.2.3.4", (string)i["StudyInstanceUID"]));

            var tags = _host.Json("api/Instances/MetaData?uid=1.2.3.4.5.1");
            Assert.Equal("DOE^JOHN", (string)tags.Single(t => (string)t["TagName"] == "PATIENT NAME")["Value"]);
            var sequence = tags.Single(t => (int)t["GroupNumber"] == 0x40 && (int)t["ElementNumber"] == 0x275);
            // Sequence values nest twice: the sequence's Elements are its items, and each item's
            // Elements are that item's own elements.
            Assert.Equal("CODE1", (string)sequence["Elements"][0]["Elements"][0]["Value"]);
            Assert.Equal(404, _host.Status("GET", "api/Instances/MetaData?uid=9.9"));
        }

        [Fact]
        public void SearchesSeriesInstancesAndAccounts()
        {
            var series = _host.Json("api/Series/Search?offset=0&limit=10&patientID=PID002");
            Assert.Equal(new[] { "1.2.9.1" }, Uids(series["Items"], "SeriesInstanceUID"));
            Assert.Equal(0, (int)_host.Json("api/Series/Search?offset=0&limit=10&modality=MR")["Count"]);

            var instances = _host.Json("api/Instances/Search?offset=0&limit=10&patientID=pid001");
            Assert.Equal(new[] { 1, 10 }, instances["Items"].Select(i => (int)i["InstanceNumber"]).ToArray());
            Assert.Equal(0, (int)_host.Json("api/Instances/Search?offset=0&limit=10&patientID=PID404")["Count"]);

            Assert.Equal(new[] { Account }, Uids(_host.Json("api/Accounts/Search?offset=0&limit=10&id=" + Account)["Items"], "Id"));
            Assert.Equal(0, (int)_host.Json("api/Accounts/Search?offset=0&limit=10&id=nobody")["Count"]);
        }

        [Fact]
        public void OpensAViewSessionAndReadsImages()
        {
            // An empty form still sends a body, because Send only skips the content when form is
            // null.
            var view = _host.Json("api/View/Request", "POST", "");
            var id = (string)view["Id"];
            Assert.Equal(8, id.Length);
            Assert.Equal(id, (string)_host.Json("api/View/Find?id=" + id)["Id"]);
            Assert.Equal(200, _host.Status("GET", "api/View/HeartBeat?id=" + id));
            Assert.Equal(200, _host.Status("PUT", "api/View/Refresh", "id=" + id + "&series=1.2.9.1"));
            // An eight-character id that was never issued must not be found.
            Assert.Equal(404, _host.Status("GET", "api/View/Find?id=ffffffff"));

            var info = _host.Json($"api/Images/Info?id={id}&uid=1.2.3.4.5.1");
            Assert.Equal(2, (int)info["Width"]);
            Assert.Equal(4094, (int)info["WindowLevels"][0]["Width"]);
            Assert.Equal(3071.0, (double)_host.Json($"api/Images/Pixel?id={id}&uid=1.2.3.4.5.1&x=1&y=1"));
            // Without y, the pixel request is malformed.
            Assert.Equal(400, _host.Status("GET", $"api/Images/Pixel?id={id}&uid=1.2.3.4.5.1&x=1"));
            Assert.Equal(404, _host.Status("GET", $"api/Images/Info?id={id}&uid=9.9"));
        }

        [Fact]
        public void DecodingAnInstanceAgainKeepsOnlyItsFrameFiles()
        {
            // Bypasses HTTP: builds a Model on the medium's folder with its DICOMDIR loaded and
            // opens a view as the same account.
            var model = new DICOMHost.Model(_folder) { DIR = CALVATIA.DICOM3.IO.DIRReader.Read(Path.Combine(_folder, "DICOMDIR")) };
            var status = model.View(Account);
            Assert.NotNull(model.GetImage(Account, status.Id, "1.2.3.4.5.1"));
            // Clearing the view's images makes the second GetImage decode the instance again.
            // Afterwards the instance's temp folder must hold only one frame file, named 0.
            status.Images.Clear();
            Assert.NotNull(model.GetImage(Account, status.Id, "1.2.3.4.5.1"));
            Assert.Equal(new[] { "0" }, Directory.GetFiles(Path.Combine(model.GetTempFolder(), status.Id, "1.2.3.4.5.1")).Select(Path.GetFileName));
        }

        [Fact]
        public void UpdatesTheAccountAndItsSettings()
        {
            Assert.Equal(Account, (string)_host.Json("api/Accounts/Signed")["Id"]);
            // The changed name stays in the shared host for the rest of the class.
            Assert.Equal(200, _host.Status("PATCH", "api/Accounts/Update", $"id={Account}&name=Guest"));
            Assert.Equal("Guest", (string)_host.Json("api/Accounts/Find?id=" + Account)["Name"]);

            var settings = "api/Settings/";
            // An empty key adds the JSON at the top level. The next Add puts grid under viewer, so
            // viewer.grid then resolves.
            Assert.Equal(201, _host.Status("POST", settings + "Add", $"id={Account}&key=&value=" + Uri.EscapeDataString("{\"viewer\":{\"zoom\":1}}")));
            Assert.Equal(201, _host.Status("POST", settings + "Add", $"id={Account}&key=viewer&value=" + Uri.EscapeDataString("{\"grid\":2}")));
            Assert.Equal(200, _host.Status("GET", settings + $"Contains?id={Account}&key=viewer.grid"));
            Assert.Equal(2, (int)_host.Json(settings + $"Value?id={Account}&key=viewer.grid")["grid"]);
            // Replacing at viewer.zoom with an object holding zoom sets viewer.zoom to 3, as the
            // following read of viewer shows.
            Assert.Equal(200, _host.Status("PUT", settings + "Replace", $"id={Account}&key=viewer.zoom&value=" + Uri.EscapeDataString("{\"zoom\":3}")));
            Assert.Equal(3, (int)_host.Json(settings + $"Value?id={Account}&key=viewer")["viewer"]["zoom"]);
            Assert.Equal(200, _host.Status("DELETE", settings + $"Remove?id={Account}&key=viewer.grid"));
            Assert.Equal(404, _host.Status("GET", settings + $"Contains?id={Account}&key=viewer.grid"));
            // An unknown account id gives 404, just as an unknown key does.
            Assert.Equal(404, _host.Status("GET", settings + "Contains?id=someone&key=viewer"));
        }

        [Fact]
        public void RefusesWhatTheReadOnlyMediumCannotDo()
        {
            // Each request must fail with its own status: 402 for creating an account, 500 for
            // editing a study, 405 for POST to a GET route and 404 for an unknown action.
            Assert.Equal(402, _host.Status("POST", "api/Accounts/Create", "id=new&name=new&password=x&authority=0"));
            Assert.Equal(500, _host.Status("PUT", "api/Studies/Edit", "uid=1.2.3.4&patientName=X"));
            Assert.Equal(405, _host.Status("POST", "api/Studies/Find", "uid=1.2.3.4"));
            Assert.Equal(404, _host.Status("GET", "api/Studies/Nothing"));
        }
    }

    public class HostStartTests
    {
        [Fact]
        public void ScansAFolderWithoutDicomdirAndClearsTheTempFolderAtStart()
        {
            // Created before the host starts. The host is expected to empty the same temp folder
            // that Model(".") reports, so this folder must be gone once the host is running.
            var stale = Path.Combine(new DICOMHost.Model(".").GetTempFolder(), "stale");
            Directory.CreateDirectory(stale);
            using (var dcmtk = new Dcmtk())
            {
                // There is no dcmmkdir step, so the host must find both studies by scanning the
                // folder.
                DIRReaderTests.MakeMedium(dcmtk);
                using (var host = new Host(dcmtk.Folder))
                {
                    Assert.False(Directory.Exists(stale));
                    var studies = host.Json("api/Studies/Search?offset=0&limit=50")["Items"];
                    Assert.Equal(new[] { "1.2.3.4", "1.2.9" }, studies.Select(s => (string)s["StudyInstanceUID"]).OrderBy(s => s).ToArray());
                    Assert.Equal(2, host.Json("api/Instances/FromSeries?uid=1.2.3.4.5").Count());

                    // A second start on the same folder must exit with code 0 within 30 seconds,
                    // while the first host keeps running and serving.
                    var second = Host.Start(dcmtk.Folder);
                    Assert.True(second.WaitForExit(30000));
                    Assert.Equal(0, second.ExitCode);
                    Assert.False(host.Process.HasExited);
                    Assert.Equal(200, host.Status("GET", "/"));
                }
            }
        }
    }
}
