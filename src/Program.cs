/*
 * Downloads a zip archive from a default URL, or from the first command-line argument, into the
 * working directory. It then stops running processes named after the print service, extracts the
 * archive over the working directory and starts the service executable again. Download events set
 * the shared static flags Finished and DownloadError, which Main polls once a second before
 * calling Install. Console output goes through a queue drained by one background thread.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace CallaVia.PrintService.Installer
{
    public static class NonBlockingConsole
    {
        /// <summary>
        /// A null item is the clear-screen marker, because every real line is a non-null string.
        /// </summary>
        private static BlockingCollection<string> m_Queue = new BlockingCollection<string>();

        static NonBlockingConsole()
        {
            // The static constructor starts a single consumer thread, so items are printed in the
            // order they were added, whichever thread adds them.
            var thread = new Thread(
              () =>
              {
                  while (true) {
                      // Take blocks until an item arrives, so the loop waits without spinning.
                      var line = m_Queue.Take();
                      if (line == null) {
                          Console.Clear();
                      }
                      else {
                          Console.WriteLine(line);
                      }
                  }
              });
            // A background thread does not keep the process alive, so lines still queued at exit
            // can be dropped.
            thread.IsBackground = true;
            thread.Start();
        }

        public static void WriteLine(string value)
        {
            m_Queue.Add(value);
        }

        public static void Clear()
        {
            m_Queue.Add(null);
        }
    }

    class Program
    {
        public static string url = "https://cdn.printdownloads.example/downloads/printservice/latest.zip";
        public static string printServiceName = "CallaVia.PrintService";

        private static void startDownload(string url)
        {
            using (var client = new WebClient()) {
                client.DownloadProgressChanged += client_DownloadProgressChanged;
                client.DownloadFileCompleted += client_DownloadFileCompleted;
                client.DownloadFileAsync(new Uri(url), "latest.zip");
            }
        }
        /// <summary>
        /// Starting ten seconds in the past lets the first progress event pass the two-second
        /// throttle and print at once.
        /// </summary>
        private static DateTime lastProgressShown = DateTime.Now.AddSeconds(-10);
        private static Boolean Finished = false;
        private static Exception? DownloadError = null;

        private static void client_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            double bytesIn = e.BytesReceived;
            double totalBytes = e.TotalBytesToReceive;
            // Example: 512 of 2048 bytes gives 25, shown as 25 after rounding to two decimals.
            double percentage = (bytesIn / totalBytes) * 100;

            if (DateTime.Now > lastProgressShown.AddMilliseconds(2000)) {

                NonBlockingConsole.Clear();
                NonBlockingConsole.WriteLine("Downloading latest " + url +" ... " + Math.Round(percentage, 2) + "%");
                lastProgressShown = DateTime.Now;

            }

            // Finished can also be set here once the percentage reaches 100, apart from the
            // completed event.
            if (percentage >= 100) {
                Finished = true;
            }
        }

        private static void client_DownloadFileCompleted(object? sender, AsyncCompletedEventArgs e)
        {
            // Error is null on success; Main rethrows a non-null error instead of installing.
            DownloadError = e.Error;
            Finished = true;
        }

        private static async Task Install()
        {
            NonBlockingConsole.Clear();
            NonBlockingConsole.WriteLine("Download finished, terminating running print service");
            // Killing the running service lets its files be overwritten.
            foreach (var process in Process.GetProcessesByName(printServiceName))
            {
                process.Kill();
            }
            int tries = 0;
            while (true)
            {
                try
                {
                    using (var archive = ZipFile.OpenRead(Path.Combine(Environment.CurrentDirectory, "latest.zip")))
                    {
                        var baseDirectory = Path.GetFullPath(Environment.CurrentDirectory);
                        // The trailing separator makes the prefix check reject sibling folders
                        // that share the name, such as C:\app2\x against base C:\app\.
                        if (!baseDirectory.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                        {
                            baseDirectory += Path.DirectorySeparatorChar;
                        }
                        foreach (var entry in archive.Entries)
                        {
                            // Directory entries have an empty Name and are skipped; their folders
                            // are created when a file needs them.
                            if (!String.IsNullOrEmpty(entry.Name))
                            {
                                var destinationPath = Path.GetFullPath(Path.Combine(baseDirectory, entry.FullName));
                                // An entry such as "../x.dll" resolves outside the base and
                                // throws, and the catch below counts it as a retry like any other
                                // failure.
                                if (!destinationPath.StartsWith(baseDirectory, StringComparison.OrdinalIgnoreCase))
                                {
                                    throw new IOException("Archive entry is outside the target directory: " + entry.FullName);
                                }
                                Directory.CreateDirectory(Path.GetDirectoryName(destinationPath));
                                entry.ExtractToFile(destinationPath, true);
                            }

                        }
                    }
                    break;
                }
                catch (Exception)
                {
                    // The first failure sees tries 0, and the failure that sees tries 11 rethrows,
                    // so there are at most 12 attempts one second apart.
                    if (tries > 10)
                    {
                        throw;
                    }
                    // The service is killed again before each retry.
                    foreach (var process in Process.GetProcessesByName(printServiceName))
                    {
                        process.Kill();
                    }
                    tries++;
                    NonBlockingConsole.WriteLine("Error #"+tries);
                    await Task.Delay(1000);
                }
            }
            // An empty WorkingDirectory makes the new process start in the current directory.
            Process.Start(new ProcessStartInfo()
            {
                WorkingDirectory = "",
                FileName = printServiceName + ".exe"
            });

            // The process exits with code 0 right after starting the service.
            Environment.Exit(0);
        }

        static async Task Main(string[] args)
        {
            // The first argument replaces the default download URL.
            if (args.Length > 0) { url = args[0]; }
            NonBlockingConsole.WriteLine("Downloading latest "+url+" ...");
            startDownload(url);
            while (true)
            {
                if (Finished)
                {
                    if (DownloadError != null) { throw DownloadError; }
                    await Install();
                    break;
                }
                await Task.Delay(1000);
            }
            Console.ReadLine();
            
        }
    }
}
