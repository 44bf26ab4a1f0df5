using IxdeLia.Services;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxdeLia.Tests
{
    public class UpdateServiceTests : IDisposable
    {
        private const string AgentRegistryKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Elrelio\RoarAgent";
        private static readonly string TempDirectory = Path.Combine(Path.GetTempPath(), "ixdelia-tests");
        /// <summary>
        /// Installer bytes served for downloads; Offer's default checksum is their SHA-256.
        /// </summary>
        private static readonly byte[] Msi = Encoding.ASCII.GetBytes("agent installer");
        private readonly HttpListener _listener = new HttpListener();
        /// <summary>
        /// Where the 2.0.0 installer is expected; the name stays agent-2.0.0.msi even when the
        /// offered URL carries a query string.
        /// </summary>
        private readonly string _cachedMsi = Path.Combine(SettingsService.CacheDirectory, "agent-2.0.0.msi");
        private string _availableUpdate;
        /// <summary>
        /// Incremented on the listener thread, read by tests after Execute returns.
        /// </summary>
        private int _downloads;

        /// <summary>
        /// The environment is set once before any test, so UpdateService reads the redirected
        /// registry and credential locations.
        /// </summary>
        static UpdateServiceTests()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(TempDirectory, "registry"));
            Environment.SetEnvironmentVariable("CREDENTIAL_STORE", TempDirectory);
        }

        /// <summary>
        /// xUnit builds a new instance per test, so every test starts with no cache, version 1.5.0
        /// and a fresh listener.
        /// </summary>
        public UpdateServiceTests()
        {
            if (Directory.Exists(SettingsService.CacheDirectory))
            {
                Directory.Delete(SettingsService.CacheDirectory, true);
            }
            Directory.CreateDirectory(TempDirectory);
            // Credential file named after the agent key, holding key then secret;
            // MissingCredentialStopsTheRun deletes it.
            File.WriteAllText(Path.Combine(TempDirectory, "agent-1"), "agent-1\nsecret-1\n");
            Registry.SetValue(AgentRegistryKey, "AgentKey", "agent-1");
            Registry.SetValue(AgentRegistryKey, "ProductVersion", "1.5.0");
            // Port must match the host in Offer's MSILocation URL.
            _listener.Prefixes.Add("http://127.0.0.1:8086/");
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            // Closing the listener makes GetContext throw, which ends Serve.
            _listener.Close();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                // Any path other than /available-update is treated as an installer download.
                byte[] body = Msi;
                if (context.Request.Url.AbsolutePath == "/available-update")
                {
                    // A 401 still writes the update body, so only the status reveals wrong
                    // headers.
                    bool authorized = context.Request.Headers["X-Agent-Key"] == "agent-1" && context.Request.Headers["X-Agent-Secret"] == "secret-1";
                    context.Response.StatusCode = authorized ? 200 : 401;
                    body = Encoding.UTF8.GetBytes(_availableUpdate);
                }
                else
                {
                    _downloads++;
                }
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        private void Offer(string autoUpdate, string location = "agent-2.0.0.msi", string checksum = null)
        {
            // Default is the lowercase hex SHA-256 of Msi (64 characters); "0000" forces a
            // mismatch.
            checksum = checksum ?? string.Concat(SHA256.Create().ComputeHash(Msi).Select(b => b.ToString("x2")));
            // LatestVersion is fixed at 2.0.0; location is appended to the listener root, so ".."
            // or a query string reaches the server URL.
            _availableUpdate = $"{{\"LatestVersion\":\"2.0.0\",\"AutoUpdate\":\"{autoUpdate}\",\"MSILocation\":\"http://127.0.0.1:8086/{location}\",\"Checksum\":\"{checksum}\"}}";
        }

        private string WaitForInstallerLog(int seconds)
        {
            // Polls every 100 ms, so 5 seconds means up to 50 checks.
            for (int i = 0; i < seconds * 10; i++)
            {
                // A log file in the cache is taken as proof the installer was launched.
                string log = Directory.GetFiles(SettingsService.CacheDirectory, "*.log").FirstOrDefault();
                if (log != null)
                {
                    return log;
                }
                Thread.Sleep(100);
            }
            return null;
        }

        [Fact]
        public void ProgramStartsAndLogsAMissingAgentKey()
        {
            // The child process gets an empty registry, so AgentKey lookup fails.
            string emptyRegistry = Path.Combine(TempDirectory, "empty-registry");
            Directory.CreateDirectory(emptyRegistry);
            var startInfo = new ProcessStartInfo("mono", "IxdeLia.exe")
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            startInfo.EnvironmentVariables["MONO_REGISTRY_PATH"] = emptyRegistry;
            using (Process process = Process.Start(startInfo))
            {
                // Reading all output before WaitForExit keeps a full pipe from blocking the child.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Contains("Started", output);
                Assert.Contains("Failed to fetch agent key from registry", output);
                Assert.Contains("GlobalExceptionHandler", output);
            }
        }

        /// <summary>
        /// The query-string case checks that the cached file name ignores URL parameters.
        /// </summary>
        [Theory]
        [InlineData("agent-2.0.0.msi")]
        [InlineData("agent-2.0.0.msi?signature=1")]
        public void NewerVersionIsDownloadedVerifiedAndInstalled(string location)
        {
            Offer("on", location);
            new UpdateService().Execute();
            Assert.Equal(Msi, File.ReadAllBytes(_cachedMsi));
            string log = WaitForInstallerLog(5);
            Assert.NotNull(log);
            Assert.Contains("agent-2.0.0.msi", File.ReadAllText(log));
        }

        [Fact]
        public void DisabledAutoUpdateDownloadsNothing()
        {
            // With "off", the update is never downloaded.
            Offer("off");
            new UpdateService().Execute();
            Assert.Equal(0, _downloads);
        }

        [Fact]
        public void FourPartVersionMatchingLatestIsUpToDate()
        {
            Registry.SetValue(AgentRegistryKey, "ProductVersion", "2.0.0.7");
            Offer("once");
            new UpdateService().Execute();
            Assert.Equal(0, _downloads);
        }

        [Fact]
        public void MissingCredentialStopsTheRun()
        {
            File.Delete(Path.Combine(TempDirectory, "agent-1"));
            Exception e = Assert.Throws<Exception>(() => new UpdateService().Execute());
            Assert.Equal("Failed to fetch agent credential from credential manager. Process will not be started.", e.Message);
        }

        [Fact]
        public void ValidCachedMsiIsReused()
        {
            // Seeding the cache with bytes whose hash matches the default checksum lets Execute
            // install without downloading.
            Directory.CreateDirectory(SettingsService.CacheDirectory);
            File.WriteAllBytes(_cachedMsi, Msi);
            Offer("on");
            new UpdateService().Execute();
            Assert.Equal(0, _downloads);
            Assert.NotNull(WaitForInstallerLog(5));
        }

        [Fact]
        public void ChecksumMismatchLaunchesNothing()
        {
            // The file is downloaded once, then rejected, so no installer log appears within 2
            // seconds.
            Offer("on", checksum: "0000");
            new UpdateService().Execute();
            Assert.Equal(1, _downloads);
            Assert.Null(WaitForInstallerLog(2));
        }

        [Fact]
        public void NameOutsideTheCacheIsRefused()
        {
            // MSILocation ends in "..", which must not produce any file in the cache.
            Offer("on", location: "..");
            new UpdateService().Execute();
            Assert.Empty(Directory.GetFileSystemEntries(SettingsService.CacheDirectory));
        }

        [Fact]
        public void CacheFilesOlderThanThreeMonthsAreDeleted()
        {
            string oldFile = Path.Combine(SettingsService.CacheDirectory, "old.msi");
            string newFile = Path.Combine(SettingsService.CacheDirectory, "new.msi");
            Directory.CreateDirectory(SettingsService.CacheDirectory);
            File.WriteAllBytes(oldFile, Msi);
            File.WriteAllBytes(newFile, Msi);
            // Four months exceeds the three-month limit; cleanup runs even with auto-update off.
            File.SetLastWriteTime(oldFile, DateTime.Now.AddMonths(-4));
            Offer("off");
            new UpdateService().Execute();
            Assert.False(File.Exists(oldFile));
            Assert.True(File.Exists(newFile));
        }
    }
}
