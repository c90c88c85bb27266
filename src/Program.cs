/*
 * Updates a launcher executable that sits next to this program and then starts it. Main first
 * kills any running launcher process so its file can be overwritten. It then downloads a fresh
 * copy over HTTPS, falling back to plain HTTP if that attempt throws. The launcher is started only
 * if one of those downloads was written to disk. The shared _filePath decides both where the
 * download is saved and what gets started.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace CoreUpdater
{
    internal class Program
    {
        /// <summary>
        /// Resolves next to this program's own base directory, not the working directory, so the
        /// same file is overwritten and then launched.
        /// </summary>
        private static string _filePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, LauncherExe);
        private const string LauncherExe = "Launcher.exe";
        private const string DownloadUrl = "https://updates.example/updatelauncher/Launcher.exe";

        static async Task Main()
        {
            Console.WriteLine("CoreUpdater started.");

            // Enable TLS 1.1/1.2
            // This must be done before making any HTTPS requests
            System.Net.ServicePointManager.SecurityProtocol =
                System.Net.SecurityProtocolType.Tls |
                System.Net.SecurityProtocolType.Tls11 |
                System.Net.SecurityProtocolType.Tls12;

            // Check if Launcher.exe is running
            Console.WriteLine("Checking if Launcher.exe is running...");
            if (IsLauncherRunning())
            {
                Console.WriteLine("Launcher is running. Closing it...");
                CloseLauncher();
                // Wait for the process to exit and release the file lock
                System.Threading.Thread.Sleep(2000);
            }

            // Download Launcher.exe as a fresh file
            Console.WriteLine("Downloading Launcher update...");
            bool downloaded = await DownloadLauncherAsync();
            if (!downloaded)
            {
                Console.WriteLine("Update failed.");
                Console.WriteLine("Press any key to exit...");
                Console.ReadKey();
                return;
            }

            Console.WriteLine("Update complete. Launching new Launcher.exe...");
            StartLauncher();
            Console.WriteLine("CoreUpdater finished. Exiting...");
        }

        private static bool IsLauncherRunning()
        {
            // The process name is the file name without its extension, here "Launcher", because
            // process names carry no ".exe".
            return Process.GetProcessesByName(Path.GetFileNameWithoutExtension(LauncherExe)).Any();
        }

        private static void CloseLauncher()
        {
            // Each matching process is killed and awaited in turn; a failure on one is logged and
            // the loop moves on to the rest.
            foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(LauncherExe)))
            {
                try
                {
                    process.Kill();
                    process.WaitForExit();
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error closing launcher process: " + ex.Message);
                }
            }
        }

        private static async Task<bool> DownloadLauncherAsync()
        {
            using (var client = new HttpClient())
            {
                // Request a new version of Launcher.exe, bypassing cache
                client.DefaultRequestHeaders.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue
                {
                    NoCache = true,
                    NoStore = true
                };

                // The tick count changes on every run, so each request has a distinct URL and
                // caches cannot serve an earlier copy.
                var downloadUrl = DownloadUrl + "?v=" + DateTime.Now.Ticks;

                try
                {
                    var fileBytes = await client.GetByteArrayAsync(downloadUrl);
                    // The whole file is held in memory and replaces the existing file at once. A
                    // write error here is caught like a network error and also triggers the HTTP
                    // retry.
                    File.WriteAllBytes(_filePath, fileBytes);
                    Console.WriteLine("Launcher.exe downloaded successfully (HTTPS).");
                    return true;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("HTTPS download failed: " + ex.Message + ". Trying HTTP...");
                    // Try HTTP if HTTPS fails
                    if (downloadUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    {
                        // DownloadUrl contains the scheme only once, so this changes just the
                        // prefix and keeps the path and query.
                        var httpUrl = downloadUrl.Replace("https://", "http://");
                        try
                        {
                            var fileBytes = await client.GetByteArrayAsync(httpUrl);
                            File.WriteAllBytes(_filePath, fileBytes);
                            Console.WriteLine("Launcher.exe downloaded successfully (HTTP).");
                            return true;
                        }
                        catch (Exception ex2)
                        {
                            Console.WriteLine("HTTP download also failed: " + ex2.Message);
                        }
                    }
                }
            }
            // Reached when both attempts throw, or when the URL did not start with https and no
            // retry was made.
            return false;
        }

        private static void StartLauncher()
        {
            // Shell execution starts the launcher as its own process; Main does not wait for it
            // and returns right after.
            Process.Start(new ProcessStartInfo(_filePath) { UseShellExecute = true });
        }
    }
}
