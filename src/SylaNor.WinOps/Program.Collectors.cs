/*
 * Gathers autostart entries from four sources: the Run registry keys, the per-user and common
 * Startup folders, packaged-app startup tasks under AppModel, and the Task Scheduler. Each entry
 * becomes a string-keyed dictionary row. Registry and folder rows get their enabled state from
 * StartupApproved values decoded by DecodeStartupApprovedState, or from a missing-state fallback
 * when no value exists. Task Scheduler collection creates one COM service, connects, and walks
 * folders from the root. It reports failures as warning strings instead of throwing, so callers
 * receive whatever rows were gathered before an error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Win32;

internal partial class Program
{
    /// <summary>
    /// Reads every value under each Run key from RunLocations in the 64-bit view and pairs it with
    /// the same-named value under that location's StartupApproved key. modernPackageMarkers are
    /// matched as substrings against lowercased text, so they only hit when written in lowercase.
    /// </summary>
    internal static List<Dictionary<string, object>> CollectRunKeys(IReadOnlyCollection<string> modernPackageMarkers)
    {
        var rows = new List<Dictionary<string, object>>();
        foreach (var location in RunLocations())
        {
            // A location whose Run key cannot be opened contributes nothing, and its approved
            // values are never read.
            using var run = OpenOmniReg(location.Hive, RegistryView.Registry64, location.RunSubKey, writable: false);
            if (run is null) continue;
            var approved = RegistryValuesForSubKey(location.Hive, RegistryView.Registry64, location.ApprovedSubKey);
            foreach (var name in run.GetValueNames())
            {
                var command = Convert.ToString(run.GetValue(name)) ?? "";
                StartupStatePayload startup;
                // When no approved value exists, TryGetValue leaves payload null, so approved_raw
                // below becomes an empty string.
                if (approved.TryGetValue(name, out var payload))
                {
                    startup = DecodeStartupApprovedState(payload);
                }
                else
                {
                    startup = StartupApprovedMissingState();
                }
                var combinedIdentity = $"{name} {command}".ToLowerInvariant();
                // Only entries with no StartupApproved record are dropped on a marker match; an
                // entry that has an approved record is kept even when its name or command contains
                // a marker.
                if (startup.Source == "startupapproved_missing" && modernPackageMarkers.Any(marker => combinedIdentity.Contains(marker)))
                    continue;
                // Marker matching above used the full command, but the row stores at most 200
                // characters; state_known is true only when the decoded state carries a definite
                // enabled flag.
                rows.Add(new Dictionary<string, object>
                {
                    ["name"] = name,
                    ["command"] = Truncate(command, 200),
                    ["source"] = location.Source,
                    ["location"] = location.Location,
                    ["enabled"] = startup.Enabled,
                    ["status"] = startup.Status,
                    ["status_source"] = startup.Source,
                    ["state_known"] = startup.Enabled.HasValue,
                    ["state_confidence"] = startup.Confidence,
                    ["effective_autostart_without_disabled_flag"] = startup.EffectiveAutostartWithoutDisabledFlag,
                    ["approved_raw"] = RawHex(payload),
                    ["impact"] = InferMechanismImpact(name, command),
                });
            }
        }
        return rows;
    }

    /// <summary>
    /// Keeps the first maxLength characters, so a 250-character command with maxLength 200 keeps
    /// characters 0 through 199; value must not be null.
    /// </summary>
    internal static string Truncate(string value, int maxLength)
    {
        return value.Length <= maxLength ? value : value[..maxLength];
    }

    /// <summary>
    /// Null becomes an empty string; otherwise bytes render as lowercase hex with no separators, so
    /// {0x02, 0x0A} gives "020a".
    /// </summary>
    internal static string RawHex(byte[]? bytes)
    {
        return bytes == null ? "" : Convert.ToHexStringLower(bytes);
    }

    // Rough startup impact from what the item runs: "High" / "Medium" / "Low".
    internal static string InferMechanismImpact(string name, string command)
    {
        // Matching is plain substring search and the High list wins: "OneDrive Updater" is High
        // via "onedrive", while "MyApp Updater" falls to Medium because it contains "update".
        var text = $"{name} {command}".ToLowerInvariant();
        if (new[] { "teams", "onedrive", "steam", "discord", "spotify", "dropbox", "adobe", "zoom", "skype", "epicgames" }.Any(text.Contains)) return "High";
        if (new[] { "update", "helper", "agent", "tray", "launcher", "sync" }.Any(text.Contains)) return "Medium";
        return "Low";
    }

    /// <summary>
    /// Lists only top-level files of the per-user and all-users Startup folders; each folder reads
    /// StartupApproved\StartupFolder from the hive matching its scope, CurrentUser or LocalMachine.
    /// </summary>
    internal static List<Dictionary<string, object>> CollectStartupFolders()
    {
        var rows = new List<Dictionary<string, object>>();
        foreach (var location in new[] {
            new StartupFolderLocation(Environment.GetFolderPath(Environment.SpecialFolder.Startup), RegistryHive.CurrentUser),
            new StartupFolderLocation(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), RegistryHive.LocalMachine)})
        {
            // An empty path or a missing directory is skipped, since enumerating a directory that
            // does not exist would throw.
            if (string.IsNullOrWhiteSpace(location.Path) || !Directory.Exists(location.Path)) continue;
            var approved = RegistryValuesForSubKey(location.Hive, RegistryView.Registry64, @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\StartupFolder");
            foreach (var file in Directory.EnumerateFiles(location.Path))
            {
                var fileName = Path.GetFileName(file);
                var attrs = File.GetAttributes(file);
                // Files flagged Hidden or System are excluded, and desktop.ini is excluded by name
                // whatever its attributes.
                if ((attrs & (FileAttributes.Hidden | FileAttributes.System)) != 0 ||
                    string.Equals(fileName, "desktop.ini", StringComparison.OrdinalIgnoreCase))
                    continue;
                var displayName = Path.GetFileNameWithoutExtension(file);
                StartupStatePayload startup;
                byte[]? payload;
                // The approval lookup uses the full file name, while the row name drops the
                // extension: "Tool.lnk" is looked up as "Tool.lnk" but shown as "Tool".
                if (approved.TryGetValue(fileName, out payload))
                {
                    startup = DecodeStartupApprovedState(payload);
                }
                else
                {
                    startup = StartupApprovedMissingState();
                }
                rows.Add(new Dictionary<string, object>
                {
                    ["name"] = displayName,
                    ["command"] = file,
                    ["source"] = "startup_folder",
                    ["location"] = location.Path,
                    ["enabled"] = startup.Enabled,
                    ["status"] = startup.Status,
                    ["status_source"] = startup.Source,
                    ["state_known"] = startup.Enabled.HasValue,
                    ["state_confidence"] = startup.Confidence,
                    ["effective_autostart_without_disabled_flag"] = startup.EffectiveAutostartWithoutDisabledFlag,
                    ["approved_raw"] = RawHex(payload),
                    ["impact"] = InferMechanismImpact(displayName, file),
                });
            }
        }
        return rows;
    }

    /// <summary>
    /// Walks the current user's AppModel SystemAppData tree, treating each subkey as a package
    /// family and each of its subkeys as a possible startup task; returns an empty list when the
    /// root key is absent.
    /// </summary>
    internal static List<Dictionary<string, object>> CollectModernStartupTasks()
    {
        var rows = new List<Dictionary<string, object>>();
        using var appModel = OpenOmniReg(RegistryHive.CurrentUser, RegistryView.Registry64, @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\SystemAppData", writable: false);
        if (appModel is null) return rows;
        foreach (var packageFamily in appModel.GetSubKeyNames())
        {
            using var package = appModel.OpenSubKey(packageFamily);
            if (package is null) continue;
            // Each OEM/vendor MSIX owns several startup tasks, all living under
            // one AppModel package-family key and sharing one friendly app name.
            // Resolve that name once per package rather than re-opening and
            // re-walking SplashScreen for every child task below.
            var packageAppName = ResolvePackageAppName(package);
            foreach (var taskId in package.GetSubKeyNames())
            {
                using var approval = package.OpenSubKey(taskId);
                if (approval is null) continue;
                var state = RegistryDwordNullable(approval, "State");
                // Children without a State DWORD produce no row. When UserEnabledStartupOnce is
                // present, StartupAppModelStateWord combines it with State to form the status
                // word.
                if (!state.HasValue) continue;
                var onceOverride = RegistryDwordNullable(approval, "UserEnabledStartupOnce");
                var status = StartupAppModelStateWord(state, onceOverride);
                var name = GuessPackagedStartupTaskDisplayName(packageFamily, taskId, packageAppName);
                rows.Add(new Dictionary<string, object>
                {
                    ["name"] = name,
                    ["display_name"] = name,
                    ["task_id"] = taskId,
                    ["package_family"] = packageFamily,
                    ["command"] = $"{packageFamily}!{taskId}",
                    ["source"] = "modern_startup_task",
                    ["enabled"] = StartupBoolFromStatus(status),
                    ["status"] = status,
                    ["status_source"] = "modern_startup_task",
                    ["state_known"] = status != "unknown",
                    ["state"] = state,
                    ["user_enabled_startup_once"] = onceOverride,
                    ["last_disabled_time"] = Convert.ToString(approval.GetValue("LastDisabledTime")) ?? "",
                    ["show_notification"] = RegistryDwordNullable(approval, "ShowNotification"),
                    ["impact"] = InferMechanismImpact(name, packageFamily + " " + taskId),
                });
            }
        }
        return rows;
    }

    /// <summary>
    /// Returns the first non-blank AppName found under any locale subkey of SplashScreen, in
    /// registry enumeration order, or an empty string when SplashScreen is absent or no locale has
    /// one.
    /// </summary>
    internal static string ResolvePackageAppName(RegistryKey packageKey)
    {
        using var splashRoot = packageKey.OpenSubKey("SplashScreen");
        if (splashRoot is null) return "";
        foreach (var locale in splashRoot.GetSubKeyNames())
        {
            using var localeKey = splashRoot.OpenSubKey(locale);
            if (localeKey is null) continue;
            var appName = RegistryString(localeKey, "AppName", "");
            if (!string.IsNullOrWhiteSpace(appName)) return appName;
        }
        return "";
    }

    /// <summary>
    /// Scans the task tree through CollectTaskFolder. A missing COM object or any exception ends
    /// the scan with one warning and returns the rows collected so far.
    /// </summary>
    internal static List<Dictionary<string, object>> CollectScheduledStartupTasks(List<string> warnings)
    {
        var rows = new List<Dictionary<string, object>>();
        var service = NewTaskSchedulerComObject();
        if (service is null)
        {
            warnings.Add("Task Scheduler COM service unavailable; scheduled startup tasks could not be scanned.");
            return rows;
        }
        try
        {
            dynamic taskService = service;
            // Connect with no arguments targets the local machine as the current user and must run
            // before GetFolder.
            taskService.Connect();
            dynamic folder = taskService.GetFolder("\\");
            CollectTaskFolder(folder, rows);
        }
        catch (Exception ex)
        {
            warnings.Add($"Task Scheduler startup scan failed: {ex.Message}");
        }
        finally
        {
            // Runs after both success and failure, so the service object created above is released
            // on every path past the null check.
            ReleaseComObject(service);
        }
        return rows;
    }

    /// <summary>
    /// Uses the same connection pattern, but WalkTaskFolder adds every task unless startupOnly
    /// limits rows to tasks with a startup trigger. Per-task and per-folder failures are recorded
    /// as separate warnings rather than ending the scan.
    /// </summary>
    internal static List<Dictionary<string, object>> CollectScheduledTasks(bool startupOnly, List<string> warnings)
    {
        var rows = new List<Dictionary<string, object>>();
        var service = NewTaskSchedulerComObject();
        if (service is null)
        {
            warnings.Add("Task Scheduler COM service is unavailable.");
            return rows;
        }
        try
        {
            dynamic taskService = service;
            taskService.Connect();
            dynamic folder = taskService.GetFolder("\\");
            WalkTaskFolder(folder, rows, startupOnly, warnings);
        }
        catch (Exception ex)
        {
            warnings.Add($"Task Scheduler inventory failed: {ex.Message}");
        }
        finally
        {
            ReleaseComObject(service);
        }
        return rows;
    }

    /// <summary>
    /// Recurses depth-first, handling this folder's tasks and then each subfolder. It releases the
    /// folder it was given, including the root passed in, so callers must not use that folder
    /// afterward.
    /// </summary>
    internal static void WalkTaskFolder(dynamic folder, List<Dictionary<string, object>> tasks, bool startupOnly, List<string> warnings)
    {
        try
        {
            // Flag 1 asks Task Scheduler to include hidden tasks in the enumeration; GetFolders
            // below takes 0.
            foreach (dynamic task in folder.GetTasks(1))
            {
                try
                {
                    // A failure on one task adds a warning and moves on to the next; the task
                    // object is still released in the finally block.
                    bool startup = HasStartupTrigger(task);
                    if (!startupOnly || startup) tasks.Add(BuildTaskDict(task, startup));
                }
                catch (Exception ex)
                {
                    warnings.Add($"Could not read a scheduled task: {ex.Message}");
                }
                finally
                {
                    ReleaseComObject(task);
                }
            }
            foreach (dynamic child in folder.GetFolders(0))
            {
                WalkTaskFolder(child, tasks, startupOnly, warnings);
                ReleaseComObject(child);
            }
        }
        catch (Exception ex)
        {
            warnings.Add($"Could not read scheduled task folder: {ex.Message}");
        }
        finally
        {
            ReleaseComObject(folder);
        }
    }
}
