/*
 * Tests of the update path against the UpdateApi server listening on a loopback port. xUnit builds
 * a new instance per test, so each test gets its own port, its own install folder and its own
 * worker. The folder is seeded with a settings file, an old file and an old folder, and the worker
 * records its logs and progress infos. The tests cover the release lookup, a full install,
 * cancellation, a missing release, a file that is not a zip, and a dropped connection.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using UpdateApi;
using Xunit;

namespace HeliosInstaller.Worker.Tests
{
    public class UpdateTests
    {
        private readonly string prefix;
        private readonly string install = Directory.CreateTempSubdirectory("helios").FullName;
        private readonly List<string> logs = new List<string>();
        private readonly List<string> infos = new List<string>();
        private readonly Worker worker;

        public UpdateTests()
        {
            // Port 0 lets the OS pick a free port. The socket is stopped at once so HttpListener
            // can bind that port later.
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            prefix = "http://127.0.0.1:" + ((IPEndPoint)port.LocalEndpoint).Port + "/";
            port.Stop();

            // After an install, the settings file must survive while old.txt and oldfolder must be
            // gone.
            File.WriteAllText(Path.Combine(install, "Helios.Settings.json"), "{}");
            File.WriteAllText(Path.Combine(install, "old.txt"), "old");
            Directory.CreateDirectory(Path.Combine(install, "oldfolder"));

            worker = new Worker { ApiBaseAddress = prefix, FullPath = install };
            worker.LogEvent += logs.Add;
            worker.SetProgressInfo += (info, limit) => infos.Add(info);
        }

        private HttpListener StartApi()
        {
            string releases = Directory.CreateTempSubdirectory("releases").FullName;
            // The file name carries version 1.2 for the server to parse. The single entry holds
            // 5000 'x' characters, which the install test compares after extraction.
            using (ZipArchive zip = ZipFile.Open(Path.Combine(releases, "HDE-1.2.zip"), ZipArchiveMode.Create))
            {
                using (StreamWriter entry = new StreamWriter(zip.CreateEntry("Helios.exe").Open()))
                    entry.Write(new string('x', 5000));
            }
            // The caller disposes the returned listener through using, which stops the server at
            // the end of each test.
            return UpdateApiServer.Start(releases, prefix);
        }

        [Fact]
        public async Task LoadHeliosUpdateFromApiReturnsTheNewestRelease()
        {
            using (StartApi())
            {
                HwsProductSoftware update = await worker.LoadHeliosUpdateFromApi();

                Assert.Equal("1.2", update.VersionLst);
                Assert.Equal(prefix + "HDE-1.2.zip", update.Url);
            }
        }

        [Fact]
        public async Task LoadHeliosUpdateFromApiLogsWhenNoServerAnswers()
        {
            // Nothing listens on the prefix here, so the lookup is expected to give null and log
            // exactly once.
            Assert.Null(await worker.LoadHeliosUpdateFromApi());
            Assert.Single(logs);
        }

        [Fact]
        public async Task StartDownloadInstallsTheReleaseAndKeepsTheSettings()
        {
            using (StartApi())
            {
                Assert.True(await worker.StartDownload("HDE-1.2.zip", prefix + "HDE-1.2.zip"));
            }

            Assert.Equal(new string('x', 5000), File.ReadAllText(Path.Combine(install, "Helios.exe")));
            Assert.True(File.Exists(Path.Combine(install, "Helios.Settings.json")));
            Assert.False(File.Exists(Path.Combine(install, "old.txt")));
            Assert.False(Directory.Exists(Path.Combine(install, "oldfolder")));
            Assert.False(File.Exists(Path.Combine(install, "HDE-1.2.zip")));
            // Deletion is logged before extraction, so removing old entries does not touch the
            // extracted Helios.exe. The zip itself is also expected to be gone afterwards.
            Assert.Equal(new[] { "Baixando arquivos...", "Excluindo diretórios...", "Excluindo arquivos...", "Extraindo arquivos..." }, logs);
            Assert.Contains("Baixando HDE-1.2.zip...", infos);
        }

        [Fact]
        public async Task StartDownloadDeletesTheCancelledDownload()
        {
            // Cancel is set before the download begins. The call must then fail, leave no partial
            // zip, and leave old.txt in place because no cleanup ran.
            worker.bCancel = true;
            using (StartApi())
            {
                Assert.False(await worker.StartDownload("HDE-1.2.zip", prefix + "HDE-1.2.zip"));
            }

            Assert.False(File.Exists(Path.Combine(install, "HDE-1.2.zip")));
            Assert.True(File.Exists(Path.Combine(install, "old.txt")));
        }

        [Fact]
        public async Task StartDownloadLogsAMissingReleaseAndLeavesTheFolder()
        {
            using (StartApi())
            {
                Assert.False(await worker.StartDownload("HDE-9.9.zip", prefix + "HDE-9.9.zip"));
            }

            Assert.Contains(logs, log => log.Contains("404"));
            // The three entries are the settings file, old.txt and oldfolder, unchanged after the
            // 404.
            Assert.Equal(3, Directory.GetFileSystemEntries(install).Length);
        }

        [Fact]
        public async Task StartDownloadFailsWhenTheReleaseDoesNotExtract()
        {
            string releases = Directory.CreateTempSubdirectory("releases").FullName;
            // The name parses as a release, so the server serves the file, but its text is not a
            // zip and extraction is expected to fail. The zip then stays in the install folder.
            File.WriteAllText(Path.Combine(releases, "HDE-1.3.zip"), "não é zip");
            using (UpdateApiServer.Start(releases, prefix))
            {
                Assert.False(await worker.StartDownload("HDE-1.3.zip", prefix + "HDE-1.3.zip"));
            }

            Assert.True(File.Exists(Path.Combine(install, "HDE-1.3.zip")));
        }

        [Fact]
        public async Task StartDownloadFailsAndClosesTheFileWhenTheConnectionDrops()
        {
            using (var api = new HttpListener())
            {
                api.Prefixes.Add(prefix);
                api.Start();
                // Only the first request is answered. It announces 9000 bytes, sends 3000, then
                // aborts, so the download sees a truncated body.
                _ = api.GetContextAsync().ContinueWith(context =>
                {
                    context.Result.Response.ContentLength64 = 9000;
                    context.Result.Response.OutputStream.Write(new byte[3000]);
                    context.Result.Response.Abort();
                });

                Assert.False(await worker.StartDownload("HDE-1.2.zip", prefix + "HDE-1.2.zip"));
            }

            // File.OpenWrite asks for exclusive access, so it fails the test if the worker still
            // holds the partial download open.
            File.OpenWrite(Path.Combine(install, "HDE-1.2.zip")).Dispose();
        }
    }
}
