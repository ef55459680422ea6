/*
 * xUnit tests of FenreLia and the harvesting types it uses. Each test writes the files that a
 * device or the template service would give into a fresh temporary folder, serves that folder over
 * HTTP on a free loopback port with StandInServer, and points FenreLia's environment and template
 * service at that address. Files FenreLia saves are checked at a fixed ProgramData path under the
 * serial number, and any copy left there is deleted first. Asynchronous tests hold a run inside
 * the cancel-flag callback with a ManualResetEventSlim gate, so calls made while a task is running
 * happen before it completes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using StandIn;
using VellaTia.Common;
using VellaTia.Harvesters;
using Xunit;

namespace VellaTia.Controller.Tests
{
    public class FenreLiaTests
    {
        /// <summary>
        /// Device status served as DevMgmt/ProductStatusDyn.xml; tests look for its StatusCategory
        /// element in saved copies.
        /// </summary>
        private const string StatusXml = "<ProductStatusDyn><StatusCategory>ready</StatusCategory></ProductStatusDyn>";

        /// <summary>
        /// The environment URI and the template service share one address, with "sfs" as the only
        /// builder name; getCancelFlag is passed through and is null unless a test gives one.
        /// </summary>
        private static FenreLia Create(int port, bool optOut, Func<bool> getCancelFlag = null)
        {
            var serviceUri = new Uri("http://127.0.0.1:" + port);
            return new FenreLia(serviceUri, new[] { "sfs" }, new HarvesterTemplateService(serviceUri), optOut, true, getCancelFlag);
        }

        /// <summary>
        /// Binding port 0 makes the OS pick an unused loopback port, which is then freed. Nothing
        /// listens on it afterwards, so it also serves as a device address that gives no answer.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Starts the stand-in on a free port, serving the given files (a path, then its text)
        /// </summary>
        private static IDisposable Serve(out int port, params string[] pathsAndTexts)
        {
            // A new GUID-named folder per call keeps each test's served files apart from every
            // other test's.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            // Arguments come in pairs, path then text, so an odd count has no text for its last
            // path; subfolders of each path are created before the file is written.
            for (int i = 0; i < pathsAndTexts.Length; i += 2)
            {
                string file = Path.Combine(folder, pathsAndTexts[i]);
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, pathsAndTexts[i + 1]);
            }
            // The HttpListener returned is the IDisposable; disposing it closes the listener,
            // which ends the serving thread's loop.
            port = FreePort();
            return StandInServer.Start(port, folder);
        }

        /// <summary>
        /// The path FenreLia saves a device's file at, with no file there yet
        /// </summary>
        private static string SavedFilePath(string sn, string fileName)
        {
            // Deleting an existing copy first means a later File.Exists or ReadAllText sees only
            // what this run wrote.
            string file = Path.GetFullPath("c:\\ProgramData\\IXVEVO\\IXVEVO Support Framework\\Devices\\" + sn + "\\" + fileName);
            if (File.Exists(file))
            {
                File.Delete(file);
            }
            return file;
        }

        private static FindSolutionsCompletedEventArgs RunAsync(FenreLia fenreLia, string taskId, Action whileRunning)
        {
            // The handler is attached before the task starts, so a run that completes at once is
            // still caught.
            FindSolutionsCompletedEventArgs completed = null;
            var done = new ManualResetEventSlim();
            fenreLia.FindSolutionDocumentsCompleted += (sender, e) => { completed = e; done.Set(); };
            fenreLia.FindSolutionDocumentsAysnc(taskId);
            // whileRunning runs on the test thread right after the start, so with a gated cancel
            // flag it acts while the task is still running.
            whileRunning();
            // Waiting more than 20 seconds fails the test instead of returning a null result.
            Assert.True(done.Wait(20000));
            return completed;
        }

        [Fact]
        public void SetProductInstanceOnlineStr_ReplacesAnEarlierStatus()
        {
            string productInstance = "productLine=LJ400&address=127.0.0.1:1";
            // No server is started, so port 1 is only an address; this test needs no service.
            var fenreLia = Create(1, false);

            fenreLia.SetProductInstanceOnlineStr(ref productInstance, enumOnlineStatus.unknow);
            // The second call replaces the isOnline value set by the first rather than adding
            // another pair, and the pair stays at the end.
            fenreLia.SetProductInstanceOnlineStr(ref productInstance, enumOnlineStatus.online);

            Assert.Equal("productLine=LJ400&address=127.0.0.1:1&isOnline=online", productInstance);
        }

        [Fact]
        public void FindSolutionDocuments_InvalidProductInstance_GivesAnEmptyResult()
        {
            // There is no address, so the instance is not valid: the result is empty and the
            // string comes back unchanged, with no isOnline added.
            string productInstance = "productLine=LJ400&serialnumber=CN1";

            var documents = Create(1, false).FindSolutionDocuments(ref productInstance);

            Assert.Empty(documents);
            Assert.Equal("productLine=LJ400&serialnumber=CN1", productInstance);
        }

        [Fact]
        public void ProductInstance_ReadsNamesIgnoringCase_AndIsValidWithProductLineAndAddress()
        {
            // Names match ignoring case, and isOnline fills OnlineStatus, which is an empty string
            // when absent.
            var pi = new ProductInstance("ProductLine=LJ400&SERIALNUMBER=CN1&address=127.0.0.1:8631&isOnline=online");

            Assert.Equal(new[] { "LJ400", "CN1", "127.0.0.1:8631", "online" }, new[] { pi.ProductLine, pi.SerialNumber, pi.Address, pi.OnlineStatus });
            Assert.True(pi.IsValid);
            Assert.False(new ProductInstance("productLine=LJ400&serialnumber=CN1").IsValid);
            Assert.Equal("", new ProductInstance("address=127.0.0.1").OnlineStatus);
        }

        [Fact]
        public void FindSolutionDocuments_WithOptOut_SavesTheDeviceFilesUnderTheSerialNumberAndDropsIt()
        {
            string saved = SavedFilePath("OPTOUT1", "DevMgmt/ProductStatusDyn.xml");
            int port;
            using (Serve(out port, "DevMgmt/ProductStatusDyn.xml", StatusXml))
            {
                string productInstance = "productLine=LJ400&serialnumber=optout1&address=127.0.0.1:" + port;

                // With opt-out on, the serial number pair is dropped from the string, yet the
                // device's file is still saved under the serial-number folder, and isOnline=online
                // is added because the device answered.
                var documents = Create(port, true).FindSolutionDocuments(ref productInstance);

                Assert.Empty(documents);
                Assert.Equal("productLine=LJ400&address=127.0.0.1:" + port + "&isOnline=online", productInstance);
                Assert.Contains("<StatusCategory>ready</StatusCategory>", File.ReadAllText(saved));
            }
        }

        [Fact]
        public void FindSolutionDocumentsAysnc_ReportsProgressAndCompletion_AndRefusesARunningTaskId()
        {
            int port;
            using (Serve(out port, "DevMgmt/ProductStatusDyn.xml", StatusXml))
            {
                var gate = new ManualResetEventSlim();
                // The flag blocks until gate is set, holding the task running so a second start
                // with the same task id can be tried; it then gives false, so the run goes on.
                var fenreLia = Create(port, false, () => { gate.Wait(20000); return false; });
                var progress = new ConcurrentQueue<FindSolutionProgressChangedEventArgs>();
                fenreLia.FindSolutionDocumentsProgressChanged += (sender, e) => progress.Enqueue(e);
                string taskId = "productLine=LJ400&serialnumber=async1&address=127.0.0.1:" + port;

                var completed = RunAsync(fenreLia, taskId, () =>
                {
                    Assert.Throws<ArgumentException>(() => fenreLia.FindSolutionDocumentsAysnc(taskId));
                    gate.Set();
                });

                Assert.Equal(taskId, completed.TaskId);
                Assert.Null(completed.Error);
                Assert.False(completed.Cancelled);
                Assert.Empty(completed.FoundDocuments);
                // No template file is served, so one of the three progress events is 99% with "No
                // templates found."; the count is polled for up to five seconds.
                Assert.True(SpinWait.SpinUntil(() => progress.Count == 3, 5000));
                Assert.All(progress, e => Assert.Equal(taskId, e.TaskId));
                Assert.Contains(progress, e => e.ProgressPercentage == 99 && e.EventDetails == "No templates found.");
            }
        }

        [Fact]
        public void Cancel_ByTheCancelFlag_DownloadsNothing_AndByTaskId_CompletesCancelled()
        {
            string saved = SavedFilePath("CANCEL1", "DevMgmt/ProductStatusDyn.xml");
            int port;
            using (Serve(out port, "DevMgmt/ProductStatusDyn.xml", StatusXml))
            {
                string taskId = "productLine=LJ400&serialnumber=cancel1&address=127.0.0.1:" + port;

                // A flag that gives true at once ends the run with no error, no documents and no
                // device file saved.
                var flagged = RunAsync(Create(port, false, () => true), taskId, () => { });

                Assert.Null(flagged.Error);
                Assert.Empty(flagged.FoundDocuments);
                Assert.False(File.Exists(saved));

                var gate = new ManualResetEventSlim();
                var fenreLia = Create(port, false, () => { gate.Wait(20000); return false; });
                var cancelled = RunAsync(fenreLia, taskId, () =>
                {
                    // Cancelling by task id while the gate holds the run makes the completion
                    // report Cancelled with that task id.
                    fenreLia.CancelFindSolutionDocumentsAsync(taskId);
                    gate.Set();
                });

                Assert.True(cancelled.Cancelled);
                Assert.Equal(taskId, cancelled.TaskId);
            }
        }

        [Fact]
        public void GetHarvesterTemplate_DeserializesTheServicesTemplate_AndIsNullWhereThereIsNone()
        {
            // The template nests a Matches list inside a Matches object; the item's own Matches is
            // absent from the JSON and must come back empty, not null.
            const string Json = "{\"RecordCount\": 5, \"Builders\": [{\"Service\": \"sfs\", \"Description\": \"Status\", \"Files\": [" +
                "{\"FileName\": \"DevMgmt/ProductStatusDyn.xml\", \"Source\": \"Ledm\", \"MatchType\": \"Xpath\", \"Matches\": " +
                "{\"Matches\": [{\"Name\": \"status\", \"MatchExpression\": \"//StatusCategory\"}]}}]}]}";
            int port;
            // StandInServer maps a request with productLine=LJ400 in its query to this file.
            using (Serve(out port, "solutions/harvestertemplate/LJ400.json", Json))
            {
                var fenreLia = Create(port, false);

                var template = fenreLia.GetHarvesterTemplate("LJ400", false);

                Assert.Equal(5, template.RecordCount);
                Assert.Equal("sfs", template.Builders[0].Service);
                var file = template.Builders[0].Files[0];
                Assert.Equal(new[] { "DevMgmt/ProductStatusDyn.xml", "Ledm", "Xpath" }, new[] { file.FileName, file.Source, file.MatchType });
                Assert.Equal("status", file.Matches.Matches[0].Name);
                Assert.Equal("//StatusCategory", file.Matches.Matches[0].MatchExpression);
                Assert.Empty(file.Matches.Matches[0].Matches);
                // No LJ500.json is served, so the server answers 404 and the template is null.
                Assert.Null(fenreLia.GetHarvesterTemplate("LJ500", false));
            }
        }

        [Fact]
        public void CheckAndDownloadLedmFiles_SavesTheTemplatesXmlFiles_AndMarksADeviceWithNoAnswerOffline()
        {
            string savedXml = SavedFilePath("CHECK1", "DevMgmt/ExtraDyn.xml");
            string savedText = SavedFilePath("CHECK1", "DevMgmt/Extra.txt");
            var template = new HarvesterTemplate
            {
                Builders = new List<HarvesterTemplateBuilder>
                {
                    new HarvesterTemplateBuilder
                    {
                        // The template lists one .xml file and one .txt file, each served by the
                        // device.
                        Files = new List<TemplateFile> { new TemplateFile { FileName = "DevMgmt/ExtraDyn.xml" }, new TemplateFile { FileName = "DevMgmt/Extra.txt" } }
                    }
                }
            };
            int port;
            using (Serve(out port, "DevMgmt/ExtraDyn.xml", "<Extra>1</Extra>", "DevMgmt/Extra.txt", "extra"))
            {
                var fenreLia = Create(port, false);
                string online = "productLine=LJ400&address=127.0.0.1:" + port;
                // FreePort gives a port where nothing listens, so this device gives no answer and
                // is marked offline.
                string offline = "productLine=LJ400&address=127.0.0.1:" + FreePort();

                // Only the .xml file is saved, and the device that answered is marked online.
                fenreLia.CheckAndDownloadLedmFiles(template, "check1", ref online);
                fenreLia.CheckAndDownloadLedmFiles(template, "check2", ref offline);

                Assert.EndsWith("&isOnline=online", online);
                Assert.Contains("<Extra>1</Extra>", File.ReadAllText(savedXml));
                Assert.False(File.Exists(savedText));
                Assert.EndsWith("&isOnline=offline", offline);
            }
        }

        [Fact]
        public void LedmHarvester_GivesTheTimeoutTextWhenTheDeviceGivesNoAnswer_AndNullForAnErrorAnswer()
        {
            var files = new[] { new TemplateFile { FileName = "DevMgmt/ProductStatusDyn.xml" } };
            int port;
            // An empty folder is served, so any request gets a 404.
            using (Serve(out port))
            {
                // A 404 is a protocol error, so the text is null; a port with nothing listening
                // fails to connect, so LedmHarvester gives its timeout text instead.
                var missing = new LedmHarvester().HarvestFiles("address=127.0.0.1:" + port, files).Single();
                var noAnswer = new LedmHarvester().HarvestFiles("address=127.0.0.1:" + FreePort(), files).Single();

                Assert.Equal("DevMgmt/ProductStatusDyn.xml", missing.Filename);
                Assert.Null(missing.Text);
                Assert.Equal("HPSaHPsA LEDM TIMEOUT HPsA", noAnswer.Text);
            }
        }
    }
}
