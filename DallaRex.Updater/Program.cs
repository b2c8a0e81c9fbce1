/*
 * Stops a running application, installs an update package into its install folder, and checks the
 * version on disk against a target version. Main parses the command line, writes a flag file,
 * waits for the calling process, then kills matching processes in several passes so their files
 * are free. After that it runs an installer executable or extracts a ZIP. If that fails or the
 * version check fails, it extracts a local portable ZIP instead. Last, it clears download marks,
 * can relaunch the app, deletes the flag, and returns 0 only when the version check passed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;

namespace DallaRex.Updater
{
    /// <summary>
    /// Everything is static and runs once per process, so all state is local to Main apart from the
    /// log path.
    /// </summary>
    internal class Program
    {
        /// <summary>
        /// The temp folder holding this log also holds the flag file and is searched first for
        /// fallback ZIPs, so moving it changes all three.
        /// </summary>
        private static string _logFile = Path.Combine(Path.GetTempPath(), "DallaRex_Update", "updater_exec.log");
        
        /// <summary>
        /// Creates the log folder on demand and appends one line with a millisecond timestamp; any
        /// failure is swallowed so logging can never abort an update.
        /// </summary>
        private static void Log(string message)
        {
            try
            {
                string dir = Path.GetDirectoryName(_logFile) ?? "";
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                string timestampedMessage = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}";
                File.AppendAllText(_logFile, timestampedMessage + Environment.NewLine, System.Text.Encoding.UTF8);
            }
            catch { /* Silent fail */ }
        }

        /// <summary>
        /// Returns 0 when the installed executable's version satisfies the target and 1 otherwise.
        /// A failed relaunch does not change the result.
        /// </summary>
        static int Main(string[] args)
        {
            Log("==================================================================");
            Log("DallaRex v5.0.45 Standalone Cold Updater Initialized");
            Log("Command Line: " + string.Join(" ", args));

            string targetDir = string.Empty;
            int pidToWait = 0;
            string packagePath = string.Empty;
            string targetVersion = "5.0.45";
            bool restartApp = false;

            // Unknown arguments are ignored. A value flag only consumes the next argument when one
            // exists, and ++i skips that value so it is not read again as a flag; a trailing
            // "--pid" with no value is ignored.
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                if (arg.Equals("--target-dir", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                {
                    // Surrounding single or double quotes are stripped because callers may pass
                    // already quoted paths.
                    targetDir = args[++i].Trim('"', '\'');
                }
                else if (arg.Equals("--pid", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                {
                    // A non-numeric PID leaves pidToWait at 0, which later skips the wait
                    // entirely.
                    int.TryParse(args[++i], out pidToWait);
                }
                else if (arg.Equals("--package", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                {
                    packagePath = args[++i].Trim('"', '\'');
                }
                else if (arg.Equals("--target-version", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                {
                    targetVersion = args[++i].Trim('"', '\'');
                }
                else if (arg.Equals("--restart", StringComparison.OrdinalIgnoreCase))
                {
                    restartApp = true;
                }
            }

            // Default to a known install location if path is empty or missing
            if (string.IsNullOrWhiteSpace(targetDir))
            {
                // Four install folders are tried in fixed order; the last one is chosen even if it
                // does not exist, so the later steps may create it.
                if (Directory.Exists(@"C:\Program Files\DallaRex"))
                {
                    targetDir = @"C:\Program Files\DallaRex";
                }
                else if (Directory.Exists(@"C:\Program Files\ZALLENOR SRL OPTIMIZER"))
                {
                    targetDir = @"C:\Program Files\ZALLENOR SRL OPTIMIZER";
                }
                else
                {
                    string localApp = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "DallaRex");
                    if (Directory.Exists(localApp))
                    {
                        targetDir = localApp;
                    }
                    else
                    {
                        targetDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "ZALLENOR SRL OPTIMIZER");
                    }
                }
            }

            Log($"Target Application Directory: '{targetDir}'");
            Log($"Caller Process ID to wait: {pidToWait}");
            Log($"Package Path: '{packagePath}'");
            Log($"Target Version: '{targetVersion}'");
            Log($"Restart Application: {restartApp}");

            // Write upgrade-in-progress flag file
            try
            {
                string flagFile = Path.Combine(Path.GetTempPath(), "DallaRex_Update", "upgrade_in_progress.flag");
                if (!Directory.Exists(Path.GetDirectoryName(flagFile)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(flagFile)!);
                }
                // The flag holds the UTC start time in round-trip format and stays in place until
                // the end of Main, so other code can see that an update is running.
                File.WriteAllText(flagFile, DateTime.UtcNow.ToString("O"));
            }
            catch { }

            // Wait for caller process to exit (up to 8 seconds)
            if (pidToWait > 0)
            {
                try
                {
                    // GetProcessById throws when the PID is no longer running, which lands in the
                    // catch and is logged as already exited.
                    var caller = Process.GetProcessById(pidToWait);
                    Log($"Waiting for process PID {pidToWait} ({caller.ProcessName}) to exit...");
                    // The caller gets 8000 ms to exit by itself; after that it and its child
                    // processes are killed.
                    if (!caller.WaitForExit(8000))
                    {
                        Log($"Process {pidToWait} did not exit within 8s. Terminating caller...");
                        caller.Kill(entireProcessTree: true);
                    }
                }
                catch (Exception ex)
                {
                    Log($"Caller process {pidToWait} already exited or inaccessible: {ex.Message}");
                }
            }

            // Terminate all application-related executables and WebView2 instances
            Log("Ensuring application processes are closed...");
            // The full path without a trailing separator is the prefix used to recognize embedded
            // browser processes started from the install folder.
            string normalizedTargetDir = Path.GetFullPath(targetDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // Up to five passes find and kill processes, 300 ms apart, because killed processes
            // can respawn helpers or take time to disappear; the loop ends early on the first pass
            // that finds nothing.
            for (int attempt = 0; attempt < 5; attempt++)
            {
                var candidates = Process.GetProcesses()
                    .Where(p =>
                    {
                        string name = p.ProcessName;
                        return name.Equals("DallaRex", StringComparison.OrdinalIgnoreCase) ||
                               name.Equals("DallaRex_LicenseGen", StringComparison.OrdinalIgnoreCase) ||
                               name.Equals("FTPSyncDrive", StringComparison.OrdinalIgnoreCase);
                    })
                    .ToList();

                try
                {
                    foreach (var p in Process.GetProcessesByName("msedgewebview2"))
                    {
                        try
                        {
                            // MainModule can throw for processes of other users or bitness; such
                            // processes are skipped rather than killed.
                            string? webViewExePath = p.MainModule?.FileName;
                            if (!string.IsNullOrEmpty(webViewExePath) && webViewExePath.StartsWith(normalizedTargetDir, StringComparison.OrdinalIgnoreCase))
                            {
                                candidates.Add(p);
                            }
                        }
                        catch { }
                    }
                }
                catch { }

                if (candidates.Count == 0)
                {
                    break;
                }

                foreach (var p in candidates)
                {
                    try
                    {
                        Log($"Terminating process: {p.ProcessName} (PID: {p.Id})");
                        p.Kill(entireProcessTree: true);
                    }
                    catch { }
                }
                Thread.Sleep(300);
            }

            // Extract or Execute
            bool extractedSuccessfully = false;
            // A missing or empty package path skips straight to version checking, so the fallback
            // ZIP path then decides the outcome.
            if (!string.IsNullOrWhiteSpace(packagePath) && File.Exists(packagePath))
            {
                if (packagePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                {
                    Log($"Executing Inno Setup installer: '{packagePath}' with /DIR=\"{targetDir}\"...");
                    try
                    {
                        // Quotes are removed from the folder so the /DIR value cannot break out of
                        // its own quoting; the switches run the installer silently without its own
                        // close-apps or reboot prompts.
                        var startInfo = new ProcessStartInfo
                        {
                            FileName = packagePath,
                            Arguments = $"/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /SP- /NOCLOSEAPPLICATIONS /DIR=\"{targetDir.Replace("\"", string.Empty)}\"",
                            UseShellExecute = true,
                            WindowStyle = ProcessWindowStyle.Hidden
                        };
                        using (var proc = Process.Start(startInfo))
                        {
                            if (proc != null)
                            {
                                // Wait max 90s. An installer still running then is ended, so it
                                // writes nothing while a fallback ZIP is extracted.
                                if (!proc.WaitForExit(90000))
                                {
                                    Log("Inno Setup did not finish within 90 s, terminating it.");
                                    proc.Kill(entireProcessTree: true);
                                    proc.WaitForExit();
                                }
                                Log($"Inno Setup finished with exit code: {proc.ExitCode}");
                                // Only exit code 0 counts as success; a killed or failing
                                // installer leaves extractedSuccessfully false and triggers the
                                // fallback.
                                if (proc.ExitCode == 0)
                                {
                                    extractedSuccessfully = true;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log("Inno Setup execution error: " + ex.Message);
                    }
                }
                else if (packagePath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                {
                    Log($"Extracting ZIP package directly: '{packagePath}' -> '{targetDir}'...");
                    // Any other extension is neither run nor extracted and falls through to the
                    // fallback search.
                    extractedSuccessfully = ExtractZipWithRetries(packagePath, targetDir);
                }
            }

            // Verify and fallback to local ZIP if target version not met
            string exePath = Path.Combine(targetDir, "DallaRex.exe");
            // An empty string here means the executable is missing or unreadable, which
            // IsTargetVersion treats as not verified.
            string currentVersion = GetFileVersion(exePath);
            Log($"Version detected on disk for '{exePath}': {currentVersion} (Target: {targetVersion})");

            bool verified = IsTargetVersion(currentVersion, targetVersion);

            // The fallback also runs when installation reported success but the version on disk is
            // still too old.
            if (!extractedSuccessfully || !verified)
            {
                Log($"Target version not met ({currentVersion} vs {targetVersion}). Checking local fallback ZIP...");
                
                // Search for fallback package
                string updateDir = Path.GetDirectoryName(_logFile) ?? Path.GetTempPath();
                // Versioned names come before unversioned ones, so an exact package for the target
                // version wins over a generic one.
                string[] fallbackCandidates = new[]
                {
                    "DallaRex_v" + targetVersion + "_Portable.zip",
                    "ZallenorSrlOptimizer_v" + targetVersion + "_Portable.zip",
                    "DallaRex_Portable.zip",
                    "ZallenorSrlOptimizer_Portable.zip"
                };

                string foundZip = string.Empty;
                // For each name the temp update folder is checked before the package's folder, and
                // the first existing file found ends the search.
                foreach (var candidate in fallbackCandidates)
                {
                    string path = Path.Combine(updateDir, candidate);
                    if (File.Exists(path))
                    {
                        foundZip = path;
                        break;
                    }
                    
                    // Also check in directory of the passed packagePath
                    if (!string.IsNullOrEmpty(packagePath))
                    {
                        // GetDirectoryName can return null for a root path; "" then makes Combine
                        // yield just the file name, resolved against the working directory.
                        string besidePackagePath = Path.Combine(Path.GetDirectoryName(packagePath) ?? "", candidate);
                        if (File.Exists(besidePackagePath))
                        {
                            foundZip = besidePackagePath;
                            break;
                        }
                    }
                }

                // When nothing was found foundZip stays empty and File.Exists is false, so the
                // fallback is skipped silently.
                if (File.Exists(foundZip))
                {
                    Log("Applying fallback ZIP extraction from '" + foundZip + "'...");
                    // The version is only rechecked after a fully successful extraction; a partial
                    // one leaves the earlier verified value.
                    if (ExtractZipWithRetries(foundZip, targetDir))
                    {
                        currentVersion = GetFileVersion(exePath);
                        verified = IsTargetVersion(currentVersion, targetVersion);
                        Log("Version after fallback ZIP: " + currentVersion);
                    }
                }
            }

            // Unblock copied files
            try
            {
                // Runs whether or not the update succeeded, so files already on disk lose their
                // download marks either way.
                UnblockDirectory(targetDir);
            }
            catch (Exception ex)
            {
                Log("Unblock warning: " + ex.Message);
            }

            // Restart application
            if (restartApp)
            {
                string launchTarget = exePath;
                if (!File.Exists(launchTarget))
                {
                    // exePath is listed first only as a harmless repeat; if no candidate exists,
                    // launchTarget stays exePath and the missing-file branch below logs it.
                    launchTarget = new[]
                    {
                        exePath,
                        @"C:\Program Files\DallaRex\DallaRex.exe",
                        @"C:\Program Files\ZALLENOR SRL OPTIMIZER\DallaRex.exe",
                        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "DallaRex", "DallaRex.exe"),
                        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "ZALLENOR SRL OPTIMIZER", "DallaRex.exe")
                    }.FirstOrDefault(File.Exists) ?? exePath;
                }

                if (File.Exists(launchTarget))
                {
                    Log("Relaunching application from: '" + launchTarget + "'...");
                    try
                    {
                        // The runas verb requests elevation, so a declined prompt throws and falls
                        // into the catch below.
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = launchTarget,
                            Arguments = "--minimized",
                            UseShellExecute = true,
                            Verb = "runas" // Ensure elevated privileges
                        });
                        Log("Application relaunched successfully.");
                    }
                    catch (Exception ex)
                    {
                        // The second attempt starts the app without elevation and without the
                        // --minimized argument.
                        Log("Relaunch with runas failed: " + ex.Message + ". Trying standard Process.Start...");
                        try
                        {
                            Process.Start(new ProcessStartInfo
                            {
                                FileName = launchTarget,
                                UseShellExecute = true
                            });
                        }
                        catch (Exception ex2)
                        {
                            Log("Standard Process.Start failed: " + ex2.Message);
                        }
                    }
                }
                else
                {
                    Log("Error: Could not find target executable '" + launchTarget + "' to relaunch.");
                }
            }

            // Remove upgrade flag file
            try
            {
                // Deleted after relaunch so a newly started app can still see the update as in
                // progress.
                string flagFile = Path.Combine(Path.GetTempPath(), "DallaRex_Update", "upgrade_in_progress.flag");
                if (File.Exists(flagFile))
                {
                    File.Delete(flagFile);
                }
            }
            catch { }

            Log("==================================================================");
            Log($"Updater completed execution. Version matches: {verified}");
            // The result reflects only the version check, not whether extraction or relaunch
            // succeeded.
            return verified ? 0 : 1;
        }

        /// <summary>
        /// Extracts entry by entry instead of in one call so locked files can be retried and one
        /// bad entry does not stop the rest. It returns false if any entry was rejected or could
        /// not be written, or if any other exception ends extraction early.
        /// </summary>
        private static bool ExtractZipWithRetries(string zipPath, string destinationDirectory)
        {
            try
            {
                string destDir = Path.GetFullPath(destinationDirectory);
                // The trailing separator makes the prefix check below exact: with "C:\App\" as
                // base, an entry resolving to "C:\App2\x" does not match.
                if (!destDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    destDir += Path.DirectorySeparatorChar;
                }

                if (!Directory.Exists(destDir))
                {
                    Directory.CreateDirectory(destDir);
                }

                bool errorOccurred = false;
                // Opening the archive throws on a missing or corrupt file, which the outer catch
                // turns into false.
                using (var archive = ZipFile.OpenRead(zipPath))
                {
                    foreach (var entry in archive.Entries)
                    {
                        // GetFullPath resolves ".." segments, so an entry like "../x.dll" yields a
                        // path outside destDir that the next check rejects.
                        string destinationPath = Path.GetFullPath(Path.Combine(destDir, entry.FullName));

                        // Zip Slip protection
                        if (!destinationPath.StartsWith(destDir, StringComparison.OrdinalIgnoreCase))
                        {
                            Log($"Zip Slip attempt blocked: '{entry.FullName}' -> '{destinationPath}'");
                            errorOccurred = true;
                            continue;
                        }

                        // Handle directories (ZIP entries ending with '/')
                        if (string.IsNullOrEmpty(entry.Name))
                        {
                            if (!Directory.Exists(destinationPath))
                            {
                                Directory.CreateDirectory(destinationPath);
                            }
                            continue;
                        }

                        // Ensure parent directory exists
                        string? parentDir = Path.GetDirectoryName(destinationPath);
                        if (!string.IsNullOrEmpty(parentDir) && !Directory.Exists(parentDir))
                        {
                            Directory.CreateDirectory(parentDir);
                        }

                        bool extracted = false;
                        // Only IOException, typical of a file still held open, is retried: five
                        // tries 200 ms apart, about one second per file. Other exceptions leave
                        // the loop and abort the whole extraction via the outer catch.
                        for (int retry = 0; retry < 5; retry++)
                        {
                            try
                            {
                                entry.ExtractToFile(destinationPath, overwrite: true);
                                extracted = true;
                                break;
                            }
                            catch (IOException)
                            {
                                Thread.Sleep(200);
                            }
                        }

                        // A file that stays locked is logged and marked as an error, but the
                        // remaining entries are still extracted.
                        if (!extracted)
                        {
                            Log($"Error: Failed to overwrite locked file '{destinationPath}' after 5 attempts.");
                            errorOccurred = true;
                        }
                    }
                }

                // The caller gets false even though most files may have been written, so a partly
                // updated folder is possible.
                if (errorOccurred)
                {
                    Log($"ZIP extraction completed with errors in '{destinationDirectory}'.");
                    return false;
                }

                Log($"Successfully extracted ZIP to '{destinationDirectory}'.");
                return true;
            }
            catch (Exception ex)
            {
                Log("Extraction error: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Accepts the current version when it equals the target, is numerically greater or equal,
        /// or, if either is not a plain dotted version, starts with the target. Trace:
        /// "v5.0.46+abc" becomes "5.0.46" and passes against "5.0.45", while "5.0.45-beta" fails
        /// Version.TryParse and passes on prefix.
        /// </summary>
        private static bool IsTargetVersion(string currentVersion, string targetVersion)
        {
            if (string.IsNullOrWhiteSpace(currentVersion)) return false;

            // Build metadata ("+commit") is left out of the comparison.
            string curr = currentVersion.Trim().TrimStart('v', 'V').Split('+')[0];
            string targ = targetVersion.Trim().TrimStart('v', 'V').Split('+')[0];

            if (curr.Equals(targ, StringComparison.OrdinalIgnoreCase))
                return true;

            // Version compares component by component, so "5.0.100" counts as newer than "5.0.45"
            // although it is smaller as text.
            if (Version.TryParse(curr, out Version? vCurr) && Version.TryParse(targ, out Version? vTarg))
            {
                return vCurr >= vTarg;
            }

            // Fallback: check if prefix matches
            return curr.StartsWith(targ, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns ProductVersion in preference to FileVersion, "Unknown" when neither is set, and
        /// an empty string when the file is missing or cannot be read.
        /// </summary>
        private static string GetFileVersion(string filePath)
        {
            try
            {
                if (File.Exists(filePath))
                {
                    var info = FileVersionInfo.GetVersionInfo(filePath);
                    return info.ProductVersion ?? info.FileVersion ?? "Unknown";
                }
            }
            catch { }
            return string.Empty;
        }

        /// <summary>
        /// Removes the Zone.Identifier alternate data stream that Windows attaches to downloaded
        /// files, so extracted executables and libraries are not treated as coming from the
        /// internet; failures on single files are ignored.
        /// </summary>
        private static void UnblockDirectory(string directory)
        {
            if (!Directory.Exists(directory)) return;
            try
            {
                string[] files = Directory.GetFiles(directory, "*.*", SearchOption.AllDirectories);
                foreach (var file in files)
                {
                    try
                    {
                        // Appending ":Zone.Identifier" addresses the named NTFS stream of the file
                        // rather than a separate file.
                        string adsPath = file + ":Zone.Identifier";
                        if (File.Exists(adsPath))
                        {
                            File.Delete(adsPath);
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }
    }
}
