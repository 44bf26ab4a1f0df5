/*
 * Runs one self-update pass for the installed agent. It prunes old cached files and asks the API
 * for update information, using credentials from the credential service. When auto-update is
 * allowed and a newer version is published, it downloads the MSI into the cache, checks its
 * SHA-256 against the reported checksum and starts a silent msiexec install. State passes between
 * steps through fields, so Execute's order is required: the version check sets the response that
 * later steps read, and the download sets the file path that validation and install use.
 */
using ElrelioAgentShared.Models.API;
using ElrelioAgentShared.Models.Secrets;
using ElrelioAgentShared.Services.API;
using ElrelioAgentShared.Services.Secrets;
using log4net;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace IxdeLia.Services
{
    public class UpdateService
    {
        private ILog _log;
        /// <summary>
        /// Null until NewVersionAvailable runs, and every later step dereferences it.
        /// </summary>
        private AvailableUpdateResponse _availableUpdateResponse;
        private string _fileName;
        private string _filePath;
        private CredentialService credentialService;

        public UpdateService()
        {
            _log = LogManager.GetLogger("UpdateService");
            credentialService = new CredentialService(null);
        }
        /// <summary>
        /// Each step runs only if the previous one succeeded. Credential or API failures are not
        /// caught here and end the pass through the unhandled exception path.
        /// </summary>
        public void Execute()
        {
            CleanCache();
            bool fileOk = NewVersionAvailable();
            if (fileOk)
            {
                fileOk = DownloadMSI();
            }
            if (fileOk)
            {
                InstallMSI();
            }
        }

        private bool NewVersionAvailable()
        {
            _log.Info("Checking for new version...");
            string agentKey = FetchAgentKey();
            AgentCredential agentCredential = FetchAgentCredential(agentKey);
            AgentAuthHeader agentAuthHeader = new AgentAuthHeader(agentCredential.AgentKey, agentCredential.AgentSecret);
            var client = new ApiClient(SettingsService.URL, agentAuthHeader, null, null, null);
            _availableUpdateResponse = client.GetAvailableUpdates();
            _log.Info($"Version information: Current {SettingsService.InstalledVersion}\nReported: {_availableUpdateResponse.CurrentVersion}\nLatest: {_availableUpdateResponse.LatestVersion}");
            // AutoUpdate must be exactly on or once. Any other value, including null or different
            // casing, disables updating.
            if (Array.Exists(new string[] { "on", "once" }, E => E == _availableUpdateResponse.AutoUpdate))
            {
                // Example: latest 2.5.0 against installed 2.4.1 returns true, and equal versions
                // return false. A string that Version cannot parse throws.
                if (new Version(_availableUpdateResponse.LatestVersion) > new Version(SettingsService.InstalledVersion))
                {
                    _log.Info($"New Version Available. Current Version: {SettingsService.InstalledVersion} Available Version: {_availableUpdateResponse.LatestVersion}");
                    return true;
                }
                _log.Info($"Up to date. Current version: {SettingsService.InstalledVersion}");
                return false;
            }
            _log.Info($"Auto Updating is disabled. Current version: {SettingsService.InstalledVersion}");
            return false;
        }
        private bool DownloadMSI()
        {
            bool fileOk = false;
            // The last URL segment becomes the local name, e.g. ".../agent-2.4.1.msi" gives
            // "agent-2.4.1.msi"; a query string is not part of the name.
            _fileName = Path.GetFileName(_availableUpdateResponse.MSILocation.Split('?')[0].Split('/').Last());
            _filePath = Path.Combine(SettingsService.CacheDirectory, _fileName);
            // Rejects names that would resolve outside the cache folder, so download and install
            // only touch files directly inside it.
            if (!IsInCacheDirectory(_fileName, _filePath))
            {
                _log.Error($"Invalid MSI file name: {_fileName}");
                return false;
            }
            // A previously downloaded file whose checksum still matches is reused instead of
            // downloaded again.
            if (ValidateFile())
            {
                _log.Info("Valid MSI already detected. Download not needed.");
                fileOk = true;
            }
            else
            {
                try
                {
                    using (var client = new WebClient())
                    {
                        if (!Directory.Exists(SettingsService.CacheDirectory))
                        {
                            Directory.CreateDirectory(SettingsService.CacheDirectory);
                        }
                        client.DownloadFile(_availableUpdateResponse.MSILocation, _filePath);
                    }
                    _log.Info($"Downloaded File: {_filePath}");
                    // The new file must also pass the checksum. A mismatch returns false and
                    // leaves the file for the age-based cleanup.
                    fileOk = ValidateFile();
                }
                catch (Exception e)
                {
                    // Network and file errors are logged and reported as false rather than thrown.
                    _log.Error($"File download failed. {e.Message}");
                }
            }
            return fileOk;
        }
        private static bool IsInCacheDirectory(string fileName, string filePath)
        {
            // Empty, . and .. would name the cache folder or its parent rather than a file inside
            // it.
            if (string.IsNullOrEmpty(fileName) || fileName == "." || fileName == "..")
            {
                return false;
            }
            string cacheDirectory = Path.GetFullPath(SettingsService.CacheDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string parent = Path.GetDirectoryName(Path.GetFullPath(filePath));
            // Example: a.msi resolves to the cache folder plus a.msi, whose parent matches.
            // Trailing separators are trimmed to match GetDirectoryName's form, and case is
            // ignored.
            return string.Equals(parent, cacheDirectory, StringComparison.OrdinalIgnoreCase);
        }
        private bool ValidateFile()
        {
            bool fileOk = false;
            // A missing file counts as invalid, which on the first check just leads to a download.
            if (File.Exists(_filePath))
            {
                using (var sha256 = SHA256.Create())
                {
                    using (var stream = File.OpenRead(_filePath))
                    {
                        stream.Position = 0;
                        var hash = sha256.ComputeHash(stream);

                        StringBuilder sb = new StringBuilder();
                        for (int i = 0; i < hash.Length; i++)
                        {
                            // Gives lowercase two-digit hex, so the 64-character result matches
                            // Checksum only if that is lowercase hex too, since the comparison is
                            // case-sensitive.
                            sb.Append(hash[i].ToString("x2"));
                        }

                        if (sb.ToString() == _availableUpdateResponse.Checksum)
                        {
                            _log.Info("Checksums match");
                            fileOk = true;
                        }
                        else
                        {
                            _log.Error("Checksums do not match.");
                        }
                    }
                }
            }
            return fileOk;
        }
        private void InstallMSI()
        {
            // Swaps .msi for a timestamp plus .log, so each attempt writes its own log beside the
            // package.
            var logFile = _filePath.Replace(".msi", $"{DateTime.Now.ToString("yyyy-dd-M--HH-mm-ss")}.log");
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "msiexec.exe");
            // /i installs, /l*v writes a verbose log, REBOOT=R suppresses restarts and /QN hides
            // all UI.
            startInfo.Arguments = $@"/i ""{_filePath}"" /l*v ""{logFile}"" REBOOT=R /QN";
            startInfo.WorkingDirectory = SettingsService.CacheDirectory;
            startInfo.CreateNoWindow = true;
            Process process = new Process();
            process.StartInfo = startInfo;
            // The installer is not awaited, so the pass records only that it started, not whether
            // it succeeded.
            process.Start();
            _log.Info($"Installer Launched: {startInfo.FileName} {startInfo.Arguments}");
        }
        private void CleanCache()
        {
            try
            {
                if (!Directory.Exists(SettingsService.CacheDirectory))
                {
                    Directory.CreateDirectory(SettingsService.CacheDirectory);
                }
                foreach (var file in Directory.GetFiles(SettingsService.CacheDirectory))
                {
                    FileInfo fInfo = new FileInfo(file);
                    // Files created more than three months ago are deleted, judged by creation
                    // time rather than last use.
                    if (fInfo.CreationTime < DateTime.Now.AddMonths(-3))
                    {
                        _log.Info($"Deleting {file}");
                        fInfo.Delete();
                    }
                }
            }
            catch (Exception e)
            {
                // Cleanup failures are only logged, so the update check still runs.
                _log.Error($"Error cleaning cache: {e.Message}");
            }
        }

        private string FetchAgentKey()
        {
            try
            {
                return credentialService.FetchAgentKeyFromRegistry();
            }
            catch (Exception ex)
            {
                _log.Error("Failed to fetch agent key from registry...\r\n" + ex);

                // The original exception is logged but not attached, so callers see only this
                // message.
                throw new Exception("Failed to fetch agent key from registry. Process will not be started.");
            }
        }

        /// <summary>
        /// Follows FetchAgentKey: it logs the detail and rethrows a general exception.
        /// </summary>
        private AgentCredential FetchAgentCredential(string agentKey)
        {
            try
            {
                return credentialService.FetchAgentCredential(agentKey);
            }
            catch (Exception ex)
            {
                _log.Error("Failed to fetch agent credential from credential manager...\r\n" + ex);

                throw new Exception("Failed to fetch agent credential from credential manager. Process will not be started.");
            }
        }
    }
}
