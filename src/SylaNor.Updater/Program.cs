/*
 * Replaces an installed Windows app with a new build and can relaunch it afterwards. Main parses
 * the arguments, writes a lock file under the app's data folder and stops the app, its backend
 * service and its bundled Android tools. It then extracts the zip unless a pre-extracted folder
 * was passed, stops those processes again, and copies every file except user data over the
 * install. Finally it checks for the key executables, deletes outdated layout files and the update
 * inputs, and relaunches or shows a completion screen. A separate mode only stops the helper
 * processes.
 */
using System.Diagnostics;
using System.IO.Compression;

internal class Program
{
    private static int Main(string[] args)
    {
        if (!OperatingSystem.IsWindows())
        {
            Console.Error.WriteLine("SylaNor updater is Windows-only.");
            return 1;
        }

        // Helper-only mode needs exactly one more argument, the app folder, and runs none of the
        // update steps.
        if (args.Length >= 1 && string.Equals(args[0], "--cleanup-owned-helpers", StringComparison.OrdinalIgnoreCase))
        {
            if (args.Length != 2 || string.IsNullOrWhiteSpace(args[1]))
            {
                Console.Error.WriteLine("Usage: sylanor-updater.exe --cleanup-owned-helpers <app-dir>");
                return 1;
            }

            return CleanupOwnedHelpers(Path.GetFullPath(args[1]));
        }

        if (args.Length < 4)
        {
            Console.Error.WriteLine("Usage: sylanor-updater.exe <zip-path> <app-dir> <exe-name> <pending-json> [pre-extracted-dir] [parent-owns-success] [--relaunch-after-success]");
            return 1;
        }

        string zipPath = Path.GetFullPath(args[0]);
        string appDir = Path.GetFullPath(args[1]);
        string exeName = args[2];
        // A blank fourth argument disables deletion of the pending file, because
        // CleanupUpdateFiles skips a null path.
        string pendingFile = string.IsNullOrWhiteSpace(args[3]) ? null : Path.GetFullPath(args[3]);
        // The fifth argument is ignored when it is one of the two flags, so a caller can pass a
        // flag in that position without supplying a pre-extracted folder.
        string tempExtract = args.Length >= 5 && !string.IsNullOrWhiteSpace(args[4]) && !IsControlArg(args[4])
            ? Path.GetFullPath(args[4])
            : null;
        // Both flags are matched anywhere in the argument list, case-insensitively, not only after
        // the positional arguments.
        bool parentOwnsSuccess = args.Any(arg => string.Equals(arg, "parent-owns-success", StringComparison.OrdinalIgnoreCase));
        bool relaunchAfterSuccess = args.Any(arg => string.Equals(arg, "--relaunch-after-success", StringComparison.OrdinalIgnoreCase));

        void ShowHeader()
        {
            Console.Title = "SylaNor Updater";
            Console.WriteLine();
            Console.WriteLine(" +============================================================+");
            Console.WriteLine(" |                     SylaNor Updater                      |");
            Console.WriteLine(" +============================================================+");
            Console.WriteLine();
            Console.WriteLine("  Installing a new version of SylaNor.");
            Console.WriteLine("  Please leave this window open until the update finishes.");
            Console.WriteLine();
            Console.WriteLine("  SylaNor may close during the update. That is expected.");
            Console.WriteLine();
            Console.WriteLine(" +============================================================+");
            Console.WriteLine();
        }

        void ShowSuccessMessage()
        {
            Console.WriteLine();
            Console.WriteLine(" +============================================================+");
            Console.WriteLine(" |                  SylaNor Update Complete                 |");
            Console.WriteLine(" +============================================================+");
            Console.WriteLine();
            Console.WriteLine("  SylaNor has been updated successfully.");
            Console.WriteLine();
            Console.WriteLine("  You can now open SylaNor from your desktop shortcut");
            Console.WriteLine("  or the Start Menu and enjoy the new version.");
            Console.WriteLine();
            Console.WriteLine("  Press any key to close this updater window.");
            Console.WriteLine();
            // ReadKey cannot be used when input is redirected, so ReadLine is used to pause
            // instead.
            if (Console.IsInputRedirected) Console.ReadLine(); else Console.ReadKey(true);
        }

        // The lock lives under data, which ShouldPreserve excludes from copying, so applying the
        // update never overwrites it.
        string lockFile = Path.Combine(appDir, "data", "updater.lock");
        string extractedDir = tempExtract;
        // Set only when this run creates the temporary folder, so a pre-extracted folder supplied
        // by the caller is never deleted here.
        bool ownsExtractDir = false;
        try
        {
            ShowHeader();
            CreateLock(lockFile);
            Console.WriteLine("[SylaNor Updater] Waiting for app to close...");
            // Passing true means same-named processes whose path cannot be read are also treated
            // as the app and can be killed.
            WaitForImageExit(exeName, appDir, TimeSpan.FromSeconds(30), "app", killUnknownPath: true);
            Console.WriteLine("[SylaNor Updater] App closed. Waiting for backend...");
            WaitForImageExit("sylanor_service.exe", appDir, TimeSpan.FromSeconds(15), "backend service", killUnknownPath: true);
            // Runs even after the waits because the waits cover only two image names, while this
            // also stops adb and fastboot started from the install.
            StopAppOwnedProcesses(appDir);

            if (string.IsNullOrWhiteSpace(extractedDir))
            {
                Console.WriteLine();
                Console.WriteLine("[SylaNor Updater] Extracting update (this may take a minute or two)...");
                Console.WriteLine();
                if (!File.Exists(zipPath))
                {
                    return Fail(2, $"Update zip not found: {zipPath}");
                }

                // A random GUID suffix gives each run its own extraction folder under the user's
                // temp directory.
                extractedDir = Path.Combine(Path.GetTempPath(), "sylanor-update-" + Guid.NewGuid().ToString("N"));
                ownsExtractDir = true;
                Directory.CreateDirectory(extractedDir);
                ZipFile.ExtractToDirectory(zipPath, extractedDir, overwriteFiles: true);
            }

            if (!Directory.Exists(extractedDir))
            {
                return Fail(2, $"Extracted update directory not found: {extractedDir}");
            }

            // Extraction can take minutes, so the same checks run again and catch any instance
            // started in the meantime before files are overwritten.
            Console.WriteLine("[SylaNor Updater] Verifying app is closed before applying...");
            WaitForImageExit(exeName, appDir, TimeSpan.FromSeconds(30), "app", killUnknownPath: true);
            WaitForImageExit("sylanor_service.exe", appDir, TimeSpan.FromSeconds(15), "backend service", killUnknownPath: true);
            StopAppOwnedProcesses(appDir);

            Console.WriteLine("[SylaNor Updater] Applying update...");
            Console.WriteLine($"[SylaNor Updater]   Source: {extractedDir}");
            Console.WriteLine($"[SylaNor Updater]   Target: {appDir}");

            // Verification runs before any old layout is removed, so a copy that left out the new
            // backend throws and deletes nothing.
            CopyAppUpdate(extractedDir, appDir);
            VerifyUpdate(appDir, exeName);
            CleanBackendLayout(appDir);
            RemoveObsoleteBundledDrivers(appDir);
            // The zip, pending file and temporary folder are removed only on this success path, so
            // they remain after any failure.
            CleanupUpdateFiles(zipPath, pendingFile, lockFile, extractedDir, ownsExtractDir);

            if (relaunchAfterSuccess)
            {
                Console.WriteLine("[SylaNor Updater] Relaunching SylaNor...");
                // If the relaunch fails, the completion screen is shown instead, unless the parent
                // handles success.
                if (!TryRelaunch(appDir, exeName))
                {
                    if (!parentOwnsSuccess)
                    ShowSuccessMessage();
                }
            }
            else if (!parentOwnsSuccess)
            {
                ShowSuccessMessage();
            }

            return 0;
        }
        catch (InvalidDataException ex)
        {
            // The zip library throws InvalidDataException for a corrupt archive, which maps to
            // exit code 2, as for a missing input.
            return Fail(2, "Could not extract update zip.", ex);
        }
        catch (IOException ex)
        {
            return Fail(3, "File copy failed.", ex);
        }
        catch (UnauthorizedAccessException ex)
        {
            return Fail(3, "File copy failed because access was denied.", ex);
        }
        catch (Exception ex)
        {
            // Errors thrown by VerifyUpdate land here and give exit code 3.
            return Fail(3, "Updater failed.", ex);
        }
        finally
        {
            // Runs on every exit, including early Fail returns, after their keypress wait; on
            // success the lock is already gone and the delete does nothing.
            RemoveLock(lockFile);
        }
    }

    private static bool IsControlArg(string arg)
    {
        return string.Equals(arg, "parent-owns-success", StringComparison.OrdinalIgnoreCase)
            || string.Equals(arg, "--relaunch-after-success", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns false when the executable is missing or starting it throws, so the caller can fall
    /// back to the completion screen.
    /// </summary>
    private static bool TryRelaunch(string appDir, string exeName)
    {
        string exePath = Path.Combine(appDir, exeName);
        if (!File.Exists(exePath))
        {
            Console.WriteLine($"[SylaNor Updater] Could not relaunch; app executable not found: {exePath}");
            return false;
        }

        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = exePath,
                WorkingDirectory = appDir,
                UseShellExecute = true
            });
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine("[SylaNor Updater] Could not relaunch SylaNor: " + ex.Message);
            return false;
        }
    }

    private static void CreateLock(string lockFile)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(lockFile)!);
        // The content is the local time in round-trip ISO 8601 form; only the file's presence is
        // used here.
        File.WriteAllText(lockFile, DateTimeOffset.Now.ToString("O"));
    }

    private static int CleanupOwnedHelpers(string appDir)
    {
        Console.WriteLine("[SylaNor Updater] Cleaning app-owned helper processes...");
        StopAppOwnedProcesses(appDir);
        // Returns 0 whatever was or was not stopped.
        return 0;
    }

    /// <summary>
    /// Polls once a second until the deadline. After it, the process list is taken again and each
    /// remaining match is killed, then a 2 second pause lets handles close. For example, with a 30
    /// second wait the app gets about 30 polls before being force-stopped.
    /// </summary>
    private static void WaitForImageExit(string imageName, string appDir, TimeSpan wait, string label, bool killUnknownPath)
    {
        var deadline = DateTimeOffset.Now.Add(wait);
        while (DateTimeOffset.Now < deadline)
        {
            if (!AnyImageProcesses(imageName, appDir, killUnknownPath))
            {
                return;
            }
            Thread.Sleep(TimeSpan.FromSeconds(1));
        }

        var remaining = GetImageProcesses(imageName, appDir, killUnknownPath).ToList();
        if (remaining.Count == 0)
        {
            return;
        }

        Console.WriteLine($"[SylaNor Updater] {label} still running, force-stopping...");
        foreach (var process in remaining)
        {
            ForceKill(process);
            process.Dispose();
        }
        Thread.Sleep(TimeSpan.FromSeconds(2));
    }

    /// <summary>
    /// The adb server is asked to shut down first, while adb.exe still exists. The backend, adb and
    /// fastboot are then closed or killed in that order.
    /// </summary>
    private static void StopAppOwnedProcesses(string appDir)
    {
        // Passing false means only adb processes whose path is readable and inside the app folder
        // count, so adb from other installs is left running.
        if (AnyImageProcesses("adb.exe", appDir, killUnknownPath: false))
        {
            StopAdbServerIfPresent(appDir);
        }
        StopImageProcesses("sylanor_service.exe", "backend service", appDir, killUnknownPath: true);
        StopImageProcesses("adb.exe", "Android bridge", appDir, killUnknownPath: false);
        StopImageProcesses("fastboot.exe", "Android fastboot", appDir, killUnknownPath: false);
    }

    /// <summary>
    /// Callers only need a yes or no, so every matched process is disposed at once.
    /// </summary>
    private static bool AnyImageProcesses(string imageName, string appDir, bool killUnknownPath)
    {
        var processes = GetImageProcesses(imageName, appDir, killUnknownPath).ToList();
        foreach (var process in processes)
        {
            process.Dispose();
        }
        return processes.Count > 0;
    }

    /// <summary>
    /// Uses the first candidate path that exists and waits up to 5 seconds for kill-server. It
    /// stops after that single attempt, even if starting the process throws.
    /// </summary>
    private static void StopAdbServerIfPresent(string appDir)
    {
        foreach (var adbPath in AppOwnedAdbPaths(appDir))
        {
            if (!File.Exists(adbPath)) continue;
            try
            {
                var startInfo = new ProcessStartInfo
                {
                    FileName = adbPath,
                    Arguments = "kill-server",
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                using var process = Process.Start(startInfo);
                process?.WaitForExit(5000);
                return;
            }
            catch
            {
                return;
            }
        }
    }

    /// <summary>
    /// Two candidate locations are tried in this order.
    /// </summary>
    private static IEnumerable<string> AppOwnedAdbPaths(string appDir)
    {
        yield return Path.Combine(appDir, "resources", "drivers", "adb", "adb.exe");
        yield return Path.Combine(appDir, "drivers", "adb", "adb.exe");
    }

    /// <summary>
    /// Each match first gets a close request, then a 2 second pause. Anything still found after
    /// that is killed, followed by another pause before returning.
    /// </summary>
    private static void StopImageProcesses(string imageName, string label, string appDir, bool killUnknownPath)
    {
        var processes = GetImageProcesses(imageName, appDir, killUnknownPath).ToList();
        if (processes.Count == 0) return;

        Console.WriteLine($"[SylaNor Updater] Stopping {label}...");
        foreach (var process in processes)
        {
            RequestCloseOrKill(process);
        }
        Thread.Sleep(TimeSpan.FromSeconds(2));

        var remaining = GetImageProcesses(imageName, appDir, killUnknownPath).ToList();
        if (remaining.Count == 0) return;

        Console.WriteLine($"[SylaNor Updater] Force-stopping {label}...");
        foreach (var process in remaining)
        {
            ForceKill(process);
            process.Dispose();
        }
        Thread.Sleep(TimeSpan.FromSeconds(2));
    }

    /// <summary>
    /// Matching uses the name without extension, as process names are listed. Processes that are
    /// not owned are disposed here, and the caller must dispose those returned.
    /// </summary>
    private static IEnumerable<Process> GetImageProcesses(string imageName, string appDir, bool killUnknownPath)
    {
        var processName = Path.GetFileNameWithoutExtension(imageName);
        var processes = Process.GetProcessesByName(processName);
        foreach (var process in processes)
        {
            if (IsOwnedProcess(process, appDir, killUnknownPath))
            {
                yield return process;
            }
            else
            {
                process.Dispose();
            }
        }
    }

    /// <summary>
    /// A readable main module path decides ownership. If reading it throws, such as when access is
    /// denied, the caller's flag decides whether the process counts as owned.
    /// </summary>
    private static bool IsOwnedProcess(Process process, string appDir, bool includeUnknownPath)
    {
        try
        {
            var path = process.MainModule?.FileName;
            return path is not null && IsUnderDirectory(path, appDir);
        }
        catch
        {
            return includeUnknownPath;
        }
    }

    /// <summary>
    /// Both paths are normalised and stripped of trailing separators, and a separator is required
    /// after the folder. For example, with folder C:\App, C:\App\x.exe matches but C:\AppData\x.exe
    /// does not. Comparison ignores case, as Windows paths do.
    /// </summary>
    private static bool IsUnderDirectory(string candidate, string directory)
    {
        var fullCandidate = Path.GetFullPath(candidate).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var fullDirectory = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return fullCandidate.Equals(fullDirectory, StringComparison.OrdinalIgnoreCase)
            || fullCandidate.StartsWith(fullDirectory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            || fullCandidate.StartsWith(fullDirectory + Path.AltDirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    private static void RequestCloseOrKill(Process process)
    {
        // The using block disposes the process on every path out of this method.
        using (process)
        {
            try
            {
                // CloseMainWindow returns false for a process without a main window, so background
                // helpers skip straight to ForceKill.
                if (process.CloseMainWindow() && process.WaitForExit(2000))
                {
                    return;
                }
            }
            catch
            {
            }

            ForceKill(process);
        }
    }

    /// <summary>
    /// Kills the whole process tree and waits up to 5 seconds. Errors are ignored, for example when
    /// the process exits between the check and the kill.
    /// </summary>
    private static void ForceKill(Process process)
    {
        try
        {
            if (!process.HasExited)
            {
                process.Kill(entireProcessTree: true);
                process.WaitForExit(5000);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// The folder tree under the source is rebuilt under the target, and existing files are
    /// overwritten. Target files with no match in the source are left in place.
    /// </summary>
    private static void CopyAppUpdate(string sourceDir, string targetDir)
    {
        foreach (var sourcePath in Directory.EnumerateFiles(sourceDir, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(sourceDir, sourcePath);
            if (ShouldPreserve(relative))
            {
                continue;
            }

            var targetPath = Path.Combine(targetDir, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
            CopyWithRetry(sourcePath, targetPath);
        }
    }

    /// <summary>
    /// Anything under a top-level data folder is preserved, as is a portable.flag at the root. For
    /// example, data\settings.json and portable.flag are skipped, but tools\portable.flag is
    /// copied.
    /// </summary>
    private static bool ShouldPreserve(string relativePath)
    {
        var parts = relativePath.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (parts.Length == 0)
        {
            return false;
        }
        if (string.Equals(parts[0], "data", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        return parts.Length == 1 && string.Equals(parts[0], "portable.flag", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Makes up to four attempts with 5 seconds between them, so a locked file gets about 15
    /// seconds to free up. The fourth failure is not caught and reaches Main's handlers.
    /// </summary>
    private static void CopyWithRetry(string sourcePath, string targetPath)
    {
        const int maxAttempts = 4;
        for (int attempt = 1; attempt <= maxAttempts; attempt++)
        {
            try
            {
                if (File.Exists(targetPath))
                {
                    // Clearing attributes such as read-only first, because overwriting a read-only
                    // target throws.
                    File.SetAttributes(targetPath, FileAttributes.Normal);
                }
                File.Copy(sourcePath, targetPath, overwrite: true);
                return;
            }
            catch when (attempt < maxAttempts)
            {
                Thread.Sleep(TimeSpan.FromSeconds(5));
            }
        }
    }

    /// <summary>
    /// Throws InvalidOperationException, which Main reports as a general failure with exit code 3.
    /// </summary>
    private static void VerifyUpdate(string appDir, string exeName)
    {
        if (!File.Exists(Path.Combine(appDir, exeName)))
        {
            throw new InvalidOperationException($"{exeName} missing after update.");
        }
        if (!File.Exists(Path.Combine(appDir, "resources", "sylanor_service", "sylanor_service.exe")))
        {
            throw new InvalidOperationException("Backend service missing after update.");
        }
    }

    /// <summary>
    /// Removes the old flat service executable and the crash_backend folder under resources, both
    /// of which the copy step leaves in place.
    /// </summary>
    private static void CleanBackendLayout(string appDir)
    {
        var oldServicePath = Path.Combine(appDir, "resources", "sylanor_service.exe");
        if (File.Exists(oldServicePath))
        {
            Console.WriteLine("[SylaNor Updater] Cleaning up old backend layout...");
            DeleteFileIfPresent(oldServicePath);
        }

        var oldBackendPath = Path.Combine(appDir, "resources", "crash_backend");
        if (Directory.Exists(oldBackendPath))
        {
            Console.WriteLine("[SylaNor Updater] Removing old crash_backend directory...");
            DeleteDirectoryIfPresent(oldBackendPath);
        }
    }

    private static void RemoveObsoleteBundledDrivers(string appDir)
    {
        var obsoleteWifiDriverArchive = Path.Combine(appDir, "resources", "drivers", "DP_WLAN-WiFi_26031.7z");
        if (File.Exists(obsoleteWifiDriverArchive))
        {
            Console.WriteLine("[SylaNor Updater] Removing obsolete bundled Wi-Fi driver archive...");
            DeleteFileIfPresent(obsoleteWifiDriverArchive);
        }
    }

    /// <summary>
    /// The temporary extraction folder is removed only when this run created it.
    /// </summary>
    private static void CleanupUpdateFiles(string zipPath, string pendingJson, string lockFile, string tempExtract, bool ownsExtractDir)
    {
        if (!string.IsNullOrWhiteSpace(pendingJson))
        {
            DeleteFileIfPresent(pendingJson);
        }
        DeleteFileIfPresent(zipPath);
        DeleteFileIfPresent(lockFile);
        if (ownsExtractDir)
        {
            DeleteDirectoryIfPresent(tempExtract);
        }
    }

    /// <summary>
    /// A null or blank path does nothing, and delete errors are ignored, so cleanup cannot fail the
    /// update after the files have been applied.
    /// </summary>
    private static void DeleteFileIfPresent(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        try
        {
            if (File.Exists(path))
            {
                File.SetAttributes(path, FileAttributes.Normal);
                File.Delete(path);
            }
        }
        catch
        {
        }
    }

    private static void DeleteDirectoryIfPresent(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, recursive: true);
            }
        }
        catch
        {
        }
    }

    private static void RemoveLock(string lockFile)
    {
        DeleteFileIfPresent(lockFile);
    }

    /// <summary>
    /// Prints the message and any exception text with recovery hints, then waits for a key so the
    /// window stays open, and returns the given exit code to the caller.
    /// </summary>
    private static int Fail(int exitCode, string message, Exception? ex = null)
    {
        Console.WriteLine();
        Console.WriteLine("[SylaNor Updater] " + message);
        if (ex is not null)
        {
            Console.WriteLine("[SylaNor Updater] " + ex.Message);
        }
        Console.WriteLine("[SylaNor Updater] Your backup is in data\\backups\\");
        Console.WriteLine("[SylaNor Updater] Run restore.bat to roll back.");
        Console.WriteLine();
        Console.WriteLine("Press any key to close this updater window.");
        if (Console.IsInputRedirected) Console.ReadLine(); else Console.ReadKey(true);
        return exitCode;
    }
}
