/*
 * Runs the built updater under mono in a fresh temporary folder, then checks its console output
 * and the files it leaves. Each test places a Launcher.exe in its folder and calls RunUpdater,
 * which points both proxy variables at one local port. With the file server listening there, the
 * updater is expected to fall back from HTTPS to HTTP and replace the launcher. With nothing
 * listening, both downloads are expected to fail. Every process goes through Start, so Dispose can
 * end it before the folder is deleted.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace CoreUpdater.Tests
{
    // Runs the built CoreUpdater.exe under mono in a temporary folder, as its users run it.
    public class UpdaterTests : IDisposable
    {
        /// <summary>
        /// Four levels up from a tests/bin/&lt;config&gt;/&lt;framework&gt; output folder, which is
        /// the repository root.
        /// </summary>
        private static readonly string _root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
        private static readonly string _newLauncher = Path.Combine(_root, "stubs/updates/updatelauncher/Launcher.exe");
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own empty folder.
        /// </summary>
        private readonly string _folder = Directory.CreateTempSubdirectory().FullName;
        private readonly List<Process> _processes = new List<Process>();

        private string Launcher => Path.Combine(_folder, "Launcher.exe");
        private string Record => Path.Combine(_folder, "launcher-started");

        public UpdaterTests()
        {
            File.Copy(Path.Combine(_root, "src/bin/Debug/net48/CoreUpdater.exe"), Path.Combine(_folder, "CoreUpdater.exe"));
        }

        [Fact]
        public void ClosesLauncherDownloadsOverHttpFallbackAndStartsIt()
        {
            // A copy of sleep runs for 600 seconds from Launcher.exe, so a live process holds the
            // file the updater must close and overwrite.
            File.Copy("/bin/sleep", Launcher);
            var oldLauncher = Start(new ProcessStartInfo(Launcher, "600"));
            var port = FreePort();
            var server = Start(new ProcessStartInfo("dotnet", $"\"{_root}/stubs/UpdateServer/bin/Debug/net10.0/UpdateServer.dll\" \"{_root}/stubs/updates\" {port}") { RedirectStandardOutput = true });
            // The server prints this line only after its listener has started, so reading it waits
            // until the port accepts requests.
            server.StandardOutput.ReadLine();

            var output = RunUpdater(port);

            Assert.True(oldLauncher.HasExited);
            Assert.Equal(File.ReadAllBytes(_newLauncher), File.ReadAllBytes(Launcher));
            Assert.True(SpinWait.SpinUntil(() => File.Exists(Record), 10000), output);
            Assert.Contains("HTTPS download failed", output);
            Assert.Contains("Trying HTTP...", output);
            Assert.Contains("downloaded successfully (HTTP)", output);
        }

        [Fact]
        public void SaysUpdateFailedAndWaitsForKeyWhenBothDownloadsFail()
        {
            File.Copy(_newLauncher, Launcher);

            var output = RunUpdater(FreePort());

            Assert.Contains("Update failed.", output);
            Assert.Contains("Press any key to exit...", output);
            Assert.Equal(File.ReadAllBytes(_newLauncher), File.ReadAllBytes(Launcher));
            // Gives a launcher that was started by mistake time to write its record before the
            // test asserts that the record is absent.
            Thread.Sleep(1000);
            Assert.False(File.Exists(Record));
        }

        private string RunUpdater(int port)
        {
            var info = new ProcessStartInfo("mono", "CoreUpdater.exe") { WorkingDirectory = _folder, RedirectStandardInput = true, RedirectStandardOutput = true };
            // Both variables name the same port, so every request goes to whatever listens there,
            // or fails when nothing does.
            info.Environment["http_proxy"] = info.Environment["https_proxy"] = "http://127.0.0.1:" + port;
            var updater = Start(info);
            // Closing input makes a wait for a key see end of input instead of blocking.
            updater.StandardInput.Close();
            // Reading the output to its end before waiting keeps the updater from stalling on a
            // full output pipe.
            var output = updater.StandardOutput.ReadToEnd();
            Assert.True(updater.WaitForExit(60000), output);
            return output;
        }

        private Process Start(ProcessStartInfo info)
        {
            var process = Process.Start(info);
            _processes.Add(process);
            return process;
        }

        private static int FreePort()
        {
            // Port 0 lets the system pick an unused port, which is released again before the
            // number is returned.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            foreach (var process in _processes)
            {
                if (!process.HasExited)
                {
                    // Kills the whole process tree, including any children the process started.
                    process.Kill(true);
                }
                process.WaitForExit();
            }
            Directory.Delete(_folder, true);
        }
    }
}
