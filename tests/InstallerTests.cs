/*
 * These tests run the built installer as a separate dotnet process, with its working directory set
 * to an install folder. Each run gets a zip archive built in memory and served once by a local
 * HTTP listener. The update test first starts a copy of the stub from another folder. It then
 * checks three things: the download is saved, the entries are unpacked over the existing files,
 * and the old process exits while exactly one new one stays running. The theory checks that an
 * entry escaping the folder, or a 404 download, gives a non-zero exit and writes nothing outside
 * the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace CallaVia.PrintService.Installer.Tests
{
    public class InstallerTests
    {
        /// <summary>
        /// Resolves four directories up from the test output folder to the stub executable used as
        /// the service binary.
        /// </summary>
        private static readonly string stub = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/CallaVia.PrintService.exe"));

        [Fact]
        public void UpdateStopsServiceUnpacksArchiveAndStartsService()
        {
            var root = Directory.CreateTempSubdirectory().FullName;
            var install = Directory.CreateDirectory(Path.Combine(root, "install")).FullName;
            var old = Directory.CreateDirectory(Path.Combine(root, "old")).FullName;
            File.Copy(stub, Path.Combine(old, "CallaVia.PrintService"));
            File.WriteAllText(Path.Combine(install, "settings.txt"), "old");
            // This process runs from the old folder rather than the install folder; the test then
            // requires the installer to stop it.
            var running = Process.Start(new ProcessStartInfo(Path.Combine(old, "CallaVia.PrintService")) { WorkingDirectory = old })!;
            try
            {
                var code = Install(install, zip =>
                {
                    zip.CreateEntryFromFile(stub, "CallaVia.PrintService.exe");
                    Write(zip, "sub/readme.txt", "sub");
                    Write(zip, "settings.txt", "new");
                });

                Assert.Equal(0, code);
                Assert.True(File.Exists(Path.Combine(install, "latest.zip")));
                Assert.Equal("sub", File.ReadAllText(Path.Combine(install, "sub", "readme.txt")));
                Assert.Equal("new", File.ReadAllText(Path.Combine(install, "settings.txt")));
                // Waiting up to five seconds for the earlier process to exit shows that the update
                // stopped it.
                Assert.True(running.WaitForExit(5000));
                var started = StartedIds(install);
                Assert.Single(started);
                // The single process id from the log must still be alive, so the started service
                // did not exit straight away.
                Assert.False(Process.GetProcessById(started[0]).HasExited);
            }
            finally
            {
                // Cleanup kills both the logged processes and the earlier one; GetProcessById
                // throws ArgumentException for an id that is no longer running, and that is
                // ignored.
                foreach (var id in StartedIds(install).Append(running.Id))
                {
                    try { Process.GetProcessById(id).Kill(); } catch (ArgumentException) { }
                }
            }
        }

        [Theory]
        [InlineData(200)]
        [InlineData(404)]
        public void EntryOutsideTheFolderOrFailedDownloadExitsNonZero(int status)
        {
            var root = Directory.CreateTempSubdirectory().FullName;
            var install = Directory.CreateDirectory(Path.Combine(root, "install")).FullName;

            // With status 200 the archive holds an entry whose name climbs out of the install
            // folder; with 404 the download itself fails.
            var code = Install(install, zip => Write(zip, "../outside.txt", "outside"), status);

            Assert.NotEqual(0, code);
            Assert.False(File.Exists(Path.Combine(root, "outside.txt")));
        }

        private static void Write(ZipArchive zip, string name, string content)
        {
            using (var writer = new StreamWriter(zip.CreateEntry(name).Open()))
            {
                writer.Write(content);
            }
        }

        private static int[] StartedIds(string install)
        {
            var log = Path.Combine(install, "printservice.log");
            // Polls up to 50 times at 100 ms, about five seconds in all, for the log to appear; if
            // it never does, the result is an empty array.
            for (int i = 0; i < 50 && !File.Exists(log); i++)
            {
                Thread.Sleep(100);
            }
            // Each log line's first space-separated token is parsed as a process id, so a line
            // starting "4321 " yields 4321.
            return File.Exists(log) ? File.ReadAllLines(log).Select(line => int.Parse(line.Split(' ')[0])).ToArray() : new int[0];
        }

        // Serves the archive once, with its length and the given status, and runs the built installer against it in the install folder.
        private static int Install(string install, Action<ZipArchive> fill, int status = 200)
        {
            var data = new MemoryStream();
            // leaveOpen keeps the memory stream usable after the archive is disposed, which is
            // when the archive's contents are finished.
            using (var zip = new ZipArchive(data, ZipArchiveMode.Create, true))
            {
                fill(zip);
            }
            // Binding to port 0 picks a free loopback port, which is released so the HTTP listener
            // can take it.
            var tcp = new TcpListener(IPAddress.Loopback, 0);
            tcp.Start();
            var port = ((IPEndPoint)tcp.LocalEndpoint).Port;
            tcp.Stop();
            using (var server = new HttpListener())
            {
                server.Prefixes.Add("http://127.0.0.1:" + port + "/");
                server.Start();
                // GetContext blocks until the single request arrives; the response carries the
                // archive bytes and their length whatever the status.
                Task.Run(() =>
                {
                    var context = server.GetContext();
                    context.Response.StatusCode = status;
                    context.Response.ContentLength64 = data.Length;
                    context.Response.OutputStream.Write(data.ToArray());
                    context.Response.Close();
                });
                var installer = Process.Start(new ProcessStartInfo("dotnet")
                {
                    ArgumentList = { typeof(NonBlockingConsole).Assembly.Location, "http://127.0.0.1:" + port + "/latest.zip" },
                    WorkingDirectory = install
                })!;
                // An installer still running after 60 seconds has its whole process tree killed
                // before the assertion fails.
                var exited = installer.WaitForExit(60000);
                if (!exited)
                {
                    installer.Kill(true);
                }
                Assert.True(exited);
                return installer.ExitCode;
            }
        }
    }
}
