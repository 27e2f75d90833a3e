/*
 * Manages application removal and startup-task state on Windows, taking JSON payloads and
 * returning string-keyed result dictionaries. GetUninstallInventory filters the inventory from
 * BuildAppsById, and LaunchUninstall starts the matching official uninstaller or a packaged-app
 * removal. VerifyUninstallCompletion later checks a fresh inventory to confirm removal. Every
 * removal outcome goes through the completion-candidate builders, which attach a report-only
 * leftover scan. That scan is limited by TryGetSafeInstallLocation. The startup-task helpers
 * build, read and write the per-user AppModel registry key for a PackageFamily!TaskId pair.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using Microsoft.Win32;

internal partial class Program
{
    /// <summary>
    /// Splits an identity like "Fam!Task" at its first '!' into ("Fam", "Task", ""); any failure
    /// returns two empty strings plus an error message, so callers should test Error rather than
    /// the parts.
    /// </summary>
    internal static (string PackageFamily, string TaskId, string Error) ResolveStartupTaskIdentity(string itemName)
    {
        string trimmed = (itemName ?? "").Trim();
        int separator = trimmed.IndexOf('!');
        // A '!' at index 0 ("!Task") or as the last character ("Fam!") leaves one side empty;
        // later '!' characters stay inside the task id.
        if (separator <= 0 || separator >= trimmed.Length - 1)
        {
            return (
                "",
                "",
                "modern_startup_task requires the exact PackageFamily!TaskId from scan_startup_impact.control_args."
            );
        }

        // Each side is trimmed again, so "Fam ! Task" yields "Fam" and "Task", while "Fam !" still
        // fails because nothing follows the separator.
        string packageFamily = trimmed.Substring(0, separator).Trim();
        string taskId = trimmed.Substring(separator + 1).Trim();
        if (string.IsNullOrWhiteSpace(packageFamily) || string.IsNullOrWhiteSpace(taskId))
        {
            return (
                "",
                "",
                "modern_startup_task requires the exact PackageFamily!TaskId from scan_startup_impact.control_args."
            );
        }

        // The parts are concatenated into a registry subkey path, so a backslash would address a
        // different or deeper key; slashes and NUL are rejected along with it.
        if (packageFamily.IndexOfAny(new[] { '\\', '/', '\0' }) >= 0
            || taskId.IndexOfAny(new[] { '\\', '/', '\0' }) >= 0)
        {
            return (
                "",
                "",
                "modern_startup_task PackageFamily!TaskId contains invalid characters."
            );
        }

        return (packageFamily, taskId, "");
    }

    /// <summary>
    /// No validation happens here; callers pass values already checked by
    /// ResolveStartupTaskIdentity.
    /// </summary>
    internal static string BuildAppModelStartupTaskPath(string packageFamily, string taskId)
    {
        return "Software\\Classes\\Local Settings\\Software\\Microsoft\\Windows\\CurrentVersion\\AppModel\\SystemAppData\\"
            + packageFamily
            + "\\"
            + taskId;
    }

    /// <summary>
    /// The snapshot keeps one fixed key set in every case, so consumers can read fields without
    /// checking for them; when the key is absent, "exists" stays false and "status" stays
    /// "unknown".
    /// </summary>
    internal static Dictionary<string, object?> ReadAppModelStartupTaskSnapshot(string packageFamily, string taskId)
    {
        Dictionary<string, object?> snapshot = new()
        {
            ["exists"] = false,
            ["package_family"] = packageFamily,
            ["task_id"] = taskId,
            ["state"] = null,
            ["user_enabled_startup_once"] = null,
            ["last_disabled_time"] = null,
            ["show_notification"] = null,
            ["status"] = "unknown",
            ["enabled"] = null
        };

        using RegistryKey? key = OpenOmniReg(
            RegistryHive.CurrentUser,
            RegistryView.Registry64,
            BuildAppModelStartupTaskPath(packageFamily, taskId),
            false,
            false);
        if (key is null)
        {
            return snapshot;
        }

        int? state = RegistryDwordNullable(key, "State");
        int? userEnabledStartupOnce = RegistryDwordNullable(key, "UserEnabledStartupOnce");
        // The status word is derived from State and UserEnabledStartupOnce together, and "enabled"
        // is then derived from that word rather than from the raw numbers.
        string status = StartupAppModelStateWord(state, userEnabledStartupOnce);
        snapshot["exists"] = true;
        snapshot["state"] = state;
        snapshot["user_enabled_startup_once"] = userEnabledStartupOnce;
        snapshot["last_disabled_time"] = RegistryDwordNullable(key, "LastDisabledTime");
        snapshot["show_notification"] = RegistryDwordNullable(key, "ShowNotification");
        snapshot["status"] = status;
        snapshot["enabled"] = StartupBoolFromStatus(status);
        return snapshot;
    }

    /// <summary>
    /// Opens the task key for writing and throws InvalidOperationException if it cannot be opened,
    /// so callers must catch that instead of checking a return value.
    /// </summary>
    internal static void ApplyAppModelStartupTaskState(string packageFamily, string taskId, bool enable)
    {
        using RegistryKey key = OpenOmniReg(
                RegistryHive.CurrentUser,
                RegistryView.Registry64,
                BuildAppModelStartupTaskPath(packageFamily, taskId),
                true,
                true)
            ?? throw new InvalidOperationException("Could not open AppModel StartupTask key.");

        // Enabling writes UserEnabledStartupOnce 1 and then State 2; it leaves LastDisabledTime
        // untouched.
        if (enable)
        {
            key.SetValue("UserEnabledStartupOnce", 1, RegistryValueKind.DWord);
            key.SetValue("State", 2, RegistryValueKind.DWord);
            return;
        }

        // Disabling first stamps LastDisabledTime with the current UTC time in Unix seconds, then
        // writes UserEnabledStartupOnce 0 and State 1.
        key.SetValue("LastDisabledTime", (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds(), RegistryValueKind.DWord);
        key.SetValue("UserEnabledStartupOnce", 0, RegistryValueKind.DWord);
        key.SetValue("State", 1, RegistryValueKind.DWord);
    }

    /// <summary>
    /// Reads the value back after a change and compares its decoded status with "enabled" or
    /// "disabled" case-insensitively; a missing or non-binary value is decoded from null.
    /// </summary>
    internal static Dictionary<string, object?> VerifyStartupApprovedState(RegistryKey approved, string valueName, bool enable)
    {
        byte[]? postBytes = approved.GetValue(valueName) as byte[];
        StartupStatePayload post = DecodeStartupApprovedState(postBytes);
        string expected = enable ? "enabled" : "disabled";
        return new Dictionary<string, object?>
        {
            ["post_state"] = post.Status,
            ["post_state_raw"] = RawHex(postBytes),
            ["post_state_verified"] = string.Equals(post.Status, expected, StringComparison.OrdinalIgnoreCase),
            ["expected_status"] = expected
        };
    }

    /// <summary>
    /// Returns the filtered inventory plus counters; max_results defaults to 100 and is clamped to
    /// 1–300, so a request of 0 returns one app and 500 returns at most 300.
    /// </summary>
    internal static Dictionary<string, object?> GetUninstallInventory(JsonElement payload)
    {
        // Lower-cased once so that the substring test against the lower-cased name, publisher and
        // install location is case-insensitive.
        string search = GetString(payload, "search").ToLowerInvariant();
        bool includeHighRisk = GetBool(payload, "include_high_risk");
        bool includeBlocked = GetBool(payload, "include_blocked");
        int maxResults = Math.Clamp(GetInt(payload, "max_results", 100), 1, 300);
        Dictionary<string, Dictionary<string, object?>> entries = BuildAppsById();
        List<Dictionary<string, object?>> results = [];
        int blocked = 0;
        int hidden = 0;
        foreach (Dictionary<string, object?> entry in entries.Values)
        {
            Dictionary<string, object?> app = SerializeForList(entry);
            string searchable = $"{app["name"]} {app["publisher"]} {app["install_location"]}".ToLowerInvariant();
            // The search filter runs before any counting, so blocked and hidden counts only cover
            // apps that match the search.
            if (!string.IsNullOrWhiteSpace(search) && !searchable.Contains(search))
            {
                continue;
            }
            // Blocked apps are counted even when they are then included; a blocked high-risk app
            // with include_blocked set but include_high_risk unset is counted in both counters and
            // still skipped.
            if (Equals(app["blocked"], true))
            {
                blocked++;
                if (!includeBlocked)
                {
                    continue;
                }
            }
            if (Equals(app["risk_level"], "high") && !includeHighRisk)
            {
                hidden++;
                continue;
            }
            results.Add(app);
        }

        // Counts are taken before truncation, so the totals describe the whole match set even when
        // only max_results entries are returned.
        int totalMatchingUnblocked = includeBlocked
            ? results.Count(app => !Equals(app.GetValueOrDefault("blocked"), true))
            : results.Count;
        int totalMatchingIncludingBlocked = results.Count;
        // Sorted by name with the default string comparer before truncation; a missing name sorts
        // as an empty string.
        results = results.OrderBy(a => Convert.ToString(a["name"]) ?? "").Take(maxResults).ToList();
        return Succeed(new Dictionary<string, object?>
        {
            ["apps"] = results,
            ["returned_count"] = results.Count,
            ["total_matching_unblocked"] = totalMatchingUnblocked,
            ["total_matching_including_blocked"] = totalMatchingIncludingBlocked,
            ["blocked_count"] = blocked,
            ["hidden_high_risk_count"] = hidden,
            ["include_blocked"] = includeBlocked
        });
    }

    /// <summary>
    /// Validates the app id, blocked flag and silent request, then takes one of three paths:
    /// packaged app via PowerShell, MSI via msiexec, or the registry uninstall string. Each path
    /// waits briefly and classifies the early outcome.
    /// </summary>
    internal static Dictionary<string, object?> LaunchUninstall(JsonElement payload)
    {
        string appId = GetString(payload, "app_id");
        bool preferSilent = GetBool(payload, "prefer_silent");
        if (string.IsNullOrWhiteSpace(appId))
        {
            return Fail("app_id is required.");
        }
        // The inventory is rebuilt on every call, so an id from an older listing can miss if the
        // app changed; the error message asks for a refresh.
        if (!BuildAppsById().TryGetValue(appId, out Dictionary<string, object?>? entry))
        {
            return Fail("App ID was not found. Refresh the uninstall inventory.");
        }
        if (Equals(entry["blocked"], true))
        {
            return Fail($"Uninstall is blocked for this app: {entry["blocked_reason"]}");
        }
        var (sourceReady, sourceReason) = ValidateSilentRequest(entry, preferSilent);
        if (!sourceReady)
        {
            return Fail(sourceReason);
        }

        // Packaged apps skip the MSI and uninstall-string logic entirely and are removed with
        // Remove-AppxPackage for the recorded full package name.
        if (Equals(entry.GetValueOrDefault("uninstaller_kind"), "appx"))
        {
            string packageFullName = Convert.ToString(entry.GetValueOrDefault("package_full_name"))?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(packageFullName))
            {
                return Fail("Windows packaged app identity is missing.");
            }

            string powerShellLaunch = ResolvePowerShellExe();
            string removeCommand =
                "Remove-AppxPackage -Package " + QuotePowerShellLiteral(packageFullName) + " -ErrorAction Stop";
            // The list keeps the executable as its first element so the reported args show the
            // full command line; only Skip(1) is passed as Arguments.
            List<string> powerShellCommand =
            [
                powerShellLaunch,
                "-NoProfile",
                "-ExecutionPolicy",
                "Bypass",
                "-EncodedCommand",
                EncodePowerShellCommand(removeCommand)
            ];
            try
            {
                using Process? process = Process.Start(new ProcessStartInfo
                {
                    FileName = powerShellLaunch,
                    Arguments = JoinProcessArguments(powerShellCommand.Skip(1)),
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardOutput = false,
                    RedirectStandardError = false
                });
                if (process is null)
                {
                    return Fail("Windows did not return a package removal process.");
                }
                // The 750 ms pause lets an immediately failing process exit before being judged. A
                // process still running after it is reported as a handoff rather than awaited.
                Thread.Sleep(750);
                // A non-zero early exit is a failure; an early exit with code 0 goes to
                // BuildLaunchedCompletionResult, which checks child processes and a fresh
                // inventory.
                if (process.HasExited && process.ExitCode != 0)
                {
                    return Fail($"Windows packaged app removal exited immediately with code {process.ExitCode}.");
                }

                Dictionary<string, object?> publicApp = SerializeForList(entry);
                Dictionary<string, object?> packageLaunchDetails = new()
                {
                    ["args"] = powerShellCommand,
                    ["requires_elevation"] = false,
                    ["process_exited"] = process.HasExited,
                    ["process_tracked"] = true,
                    ["package_full_name"] = packageFullName
                };
                if (process.HasExited)
                {
                    return BuildLaunchedCompletionResult(
                        appId,
                        publicApp,
                        process.Id,
                        "native_appx_remove_package",
                        packageLaunchDetails);
                }

                return Succeed(new Dictionary<string, object?>
                {
                    ["status"] = "launched_waiting_for_user",
                    ["operation_status"] = "handoff_started",
                    ["final"] = false,
                    ["claim_level"] = "launch_requested",
                    ["launched"] = true,
                    ["requires_completion_confirmation"] = true,
                    ["removal_verified"] = null,
                    ["app_id"] = appId,
                    ["pid"] = process.Id,
                    ["launch_mode"] = "native_appx_remove_package",
                    ["launch_details"] = packageLaunchDetails,
                    ["app"] = publicApp,
                    ["verification"] = NotVerifiedResult(appId, publicApp),
                    ["message"] = $"Windows accepted the request to remove packaged app {entry["name"]}. SylaNor has not verified removal yet."
                });
            }
            catch (Win32Exception exception)
            {
                return Fail("Windows refused to open packaged app removal: " + exception.Message);
            }
        }

        // The MSI path needs both a product code and uninstaller_kind "msi"; with either missing,
        // the registry command strings are used instead.
        string msiProductCode = RegistryUninstallGuid(entry);
        bool silent = false;
        List<string> parts;
        if (!string.IsNullOrWhiteSpace(msiProductCode)
            && Equals(entry["uninstaller_kind"], "msi"))
        {
            // For MSI, silence only appends /qn and /norestart to "msiexec.exe /x {code}".
            silent = preferSilent;
            parts =
            [
                "msiexec.exe",
                "/x",
                msiProductCode
            ];
            if (silent)
            {
                parts.AddRange(["/qn", "/norestart"]);
            }
        }
        else
        {
            string rawCommand = Convert.ToString(entry.GetValueOrDefault("quiet_uninstall_string"))?.Trim() ?? "";
            // The quiet uninstall string is used only when silence was requested and the entry has
            // one; otherwise the normal uninstall_string runs and silent stays false, even if
            // prefer_silent was set.
            silent = preferSilent && !string.IsNullOrWhiteSpace(rawCommand);
            string command = silent
                ? rawCommand
                : Convert.ToString(entry["uninstall_string"]) ?? "";
            parts = ParseWindowsCommandLine(command);
        }

        // An empty or unparsable command yields no parts, and that case is refused here instead of
        // starting nothing.
        if (parts.Count == 0)
        {
            return Fail("No official uninstaller command is available.");
        }

        string executable = parts[0];
        // A working directory is derived only from a rooted executable path, so "msiexec.exe" gets
        // none.
        string workingDirectory = Path.IsPathRooted(executable)
            ? Path.GetDirectoryName(executable) ?? ""
            : "";
        // Entries registered under an HKLM hive are launched elevated; any other hive, or a
        // missing one, runs unelevated.
        bool uacRequired = (Convert.ToString(entry["registry_hive"]) ?? "")
            .StartsWith("HKLM", StringComparison.OrdinalIgnoreCase);
        // The mode string encodes three choices; for example an HKLM MSI entry with silence
        // requested becomes "native_elevated_msiexec_silent".
        string launchMode = !string.IsNullOrWhiteSpace(msiProductCode) && Equals(entry["uninstaller_kind"], "msi")
            ? (uacRequired
                ? (silent ? "native_elevated_msiexec_silent" : "native_elevated_msiexec_interactive")
                : (silent ? "native_msiexec_silent" : "native_msiexec_interactive"))
            : (uacRequired
                ? (silent ? "native_elevated_registry_quiet_uninstall" : "native_elevated_uninstall")
                : (silent ? "native_registry_quiet_uninstall" : "native_registry_uninstall"));

        try
        {
            ProcessStartInfo startInfo = new()
            {
                FileName = executable,
                Arguments = JoinProcessArguments(parts.Skip(1))
            };
            // A directory that does not exist is replaced by an empty working directory so the
            // start does not fail on it, though the reported cwd still shows the computed value.
            startInfo.WorkingDirectory = Directory.Exists(workingDirectory)
                ? workingDirectory
                : "";
            // The "runas" verb only takes effect through shell execution, so shell execution is
            // switched on exactly for elevated launches.
            startInfo.UseShellExecute = uacRequired;
            startInfo.Verb = uacRequired ? "runas" : "";
            using Process? process = Process.Start(startInfo);
            if (process is null)
            {
                return Fail("Windows did not return an uninstaller process.");
            }
            Thread.Sleep(750);
            if (process.HasExited && process.ExitCode != 0)
            {
                return Fail($"Official uninstaller exited immediately with code {process.ExitCode}.");
            }

            Dictionary<string, object?> processPublicApp = SerializeForList(entry);
            // Elevated launches are never treated as tracked, so even when they exit early they
            // are reported as a handoff and not passed to BuildLaunchedCompletionResult.
            bool processTracked = !uacRequired;
            Dictionary<string, object?> processLaunchDetails = new()
            {
                ["args"] = parts,
                ["cwd"] = workingDirectory,
                ["requires_elevation"] = uacRequired,
                ["process_exited"] = process.HasExited,
                ["process_tracked"] = processTracked,
                ["silent_uninstall"] = silent
            };
            if (process.HasExited && processTracked)
            {
                return BuildLaunchedCompletionResult(
                    appId,
                    processPublicApp,
                    process.Id,
                    launchMode,
                    processLaunchDetails);
            }

            return Succeed(new Dictionary<string, object?>
            {
                ["status"] = "launched_waiting_for_user",
                ["operation_status"] = "handoff_started",
                ["final"] = false,
                ["claim_level"] = "launch_requested",
                ["launched"] = true,
                ["requires_completion_confirmation"] = true,
                ["removal_verified"] = null,
                ["app_id"] = appId,
                ["pid"] = process.Id,
                ["launch_mode"] = launchMode,
                ["launch_details"] = processLaunchDetails,
                ["silent_uninstall"] = silent,
                ["app"] = processPublicApp,
                ["verification"] = NotVerifiedResult(appId, processPublicApp),
                ["message"] = silent
                    ? $"SylaNor started the app's official silent uninstaller for {entry["name"]}. SylaNor has not verified removal yet."
                    : $"Windows accepted the request to open the official uninstaller for {entry["name"]}. SylaNor has not verified removal yet."
            });
        }
        catch (Win32Exception exception)
        {
            // Raised when the start itself fails, for example a missing executable or a declined
            // elevation prompt.
            return Fail("Windows refused to open the official uninstaller: " + exception.Message);
        }
    }

    /// <summary>
    /// Called after the user reports finishing the uninstaller. It looks the app up in a freshly
    /// built inventory, and both outcomes return success with a status of "removed" or
    /// "still_installed".
    /// </summary>
    internal static Dictionary<string, object?> VerifyUninstallCompletion(JsonElement payload)
    {
        string appId = GetString(payload, "app_id");
        if (string.IsNullOrWhiteSpace(appId))
        {
            return Fail("app_id is required.");
        }

        // The snapshot from the payload is kept because a removed app can no longer be read from
        // the inventory, and the leftover scan needs its install location.
        Dictionary<string, object?> snapshot = BuildAppSnapshotForVerification(payload, appId);
        Dictionary<string, Dictionary<string, object?>> entries = BuildAppsById();
        Dictionary<string, object?>? entry = FindCurrentAppByIdentity(entries, appId, payload);
        if (entry is not null)
        {
            return Succeed(BuildAppStillPresentCompletionCandidate(appId, entry));
        }
        return Succeed(BuildRemovedCompletionCandidate(appId, snapshot));
    }

    /// <summary>
    /// Marks removal as verified and runs the leftover scan in removed mode against the caller's
    /// snapshot.
    /// </summary>
    internal static Dictionary<string, object?> BuildRemovedCompletionCandidate(
        string appId,
        Dictionary<string, object?> snapshot)
    {
        return new Dictionary<string, object?>
        {
            ["status"] = "removed",
            ["state"] = "removed from fresh uninstall inventory",
            ["removal_verified"] = true,
            ["app_id"] = appId,
            ["app"] = snapshot,
            ["leftover_scan"] = BuildSafeLeftoverScan(snapshot, true),
            ["message"] = "The app no longer appears in the Windows uninstall inventory."
        };
    }

    internal static Dictionary<string, object?> BuildAppStillPresentCompletionCandidate(
        string appId,
        Dictionary<string, object?> entry)
    {
        Dictionary<string, object?> snapshot = SerializeForList(entry);
        // The current entry's own id may differ from the requested one; when the entry has none,
        // the requested id is used, so app_id_changed is then false.
        string currentAppId = Convert.ToString(entry.GetValueOrDefault("app_id")) ?? appId;
        return new Dictionary<string, object?>
        {
            ["status"] = "still_installed",
            ["state"] = "still installed after user completion confirmation",
            ["removal_verified"] = false,
            ["app_id"] = appId,
            ["current_app_id"] = currentAppId,
            ["app_id_changed"] = !string.Equals(appId, currentAppId, StringComparison.OrdinalIgnoreCase),
            ["app"] = snapshot,
            ["leftover_scan"] = BuildSafeLeftoverScan(snapshot, false),
            ["message"] = $"{snapshot["name"]} still appears in the Windows uninstall inventory."
        };
    }

    /// <summary>
    /// Judges a tracked process that has already exited with code 0, with three outcomes. If it
    /// spawned children it is a pending handoff; if the app is gone it is verified removal;
    /// otherwise it is a failed handoff.
    /// </summary>
    internal static Dictionary<string, object?> BuildLaunchedCompletionResult(
        string appId,
        Dictionary<string, object?> publicApp,
        int pid,
        string launchMode,
        Dictionary<string, object?> launchDetails)
    {
        // A live child means the real uninstaller may still be running, so the inventory is not
        // checked yet and the launch details are extended with the child list.
        List<Dictionary<string, object?>> childProcesses = GetChildProcesses(pid);
        if (childProcesses.Count > 0)
        {
            launchDetails["child_processes"] = childProcesses;
            launchDetails["child_process_count"] = childProcesses.Count;
            launchDetails["handoff_to_child_process"] = true;
            return Succeed(new Dictionary<string, object?>
            {
                ["status"] = "launched_waiting_for_user",
                ["operation_status"] = "handoff_started",
                ["final"] = false,
                ["claim_level"] = "launch_requested",
                ["launched"] = true,
                ["requires_completion_confirmation"] = true,
                ["removal_verified"] = null,
                ["app_id"] = appId,
                ["pid"] = pid,
                ["launch_mode"] = launchMode,
                ["launch_details"] = launchDetails,
                ["silent_uninstall"] = Equals(launchDetails.GetValueOrDefault("silent_uninstall"), true),
                ["app"] = publicApp,
                ["verification"] = NotVerifiedResult(appId, publicApp),
                ["message"] = $"The official uninstaller process for {publicApp["name"]} started a child process. Follow any uninstaller window it shows. SylaNor has not verified removal yet."
            });
        }

        // Looks the app up in a fresh inventory, matching on the id and the public app fields.
        Dictionary<string, object?>? candidate = FindCurrentAppByIdentity(BuildAppsById(), appId, publicApp);
        if (candidate is null)
        {
            Dictionary<string, object?> removed = BuildRemovedCompletionCandidate(appId, publicApp);
            return Succeed(new Dictionary<string, object?>
            {
                ["status"] = "removed",
                ["operation_status"] = "completed_immediate_verified",
                ["final"] = true,
                ["claim_level"] = "removal_verified",
                ["launched"] = true,
                ["requires_completion_confirmation"] = false,
                ["removal_verified"] = true,
                ["app_id"] = appId,
                ["pid"] = pid,
                ["launch_mode"] = launchMode,
                ["launch_details"] = launchDetails,
                ["silent_uninstall"] = Equals(launchDetails.GetValueOrDefault("silent_uninstall"), true),
                ["app"] = publicApp,
                ["verification"] = removed,
                ["leftover_scan"] = removed["leftover_scan"],
                ["message"] = $"The official uninstaller for {publicApp["name"]} exited immediately, and a fresh Windows inventory scan confirms it is removed."
            });
        }

        // This result is built directly with success false rather than through Fail so that it
        // keeps the full launch and verification fields.
        Dictionary<string, object?> stillInstalled = BuildAppStillPresentCompletionCandidate(appId, candidate);
        return new Dictionary<string, object?>
        {
            ["success"] = false,
            ["native_helper"] = true,
            ["status"] = "uninstaller_exited_without_removal",
            ["operation_status"] = "handoff_failed",
            ["final"] = true,
            ["claim_level"] = "failed_handoff",
            ["launched"] = false,
            ["requires_completion_confirmation"] = false,
            ["removal_verified"] = false,
            ["app_id"] = appId,
            ["pid"] = pid,
            ["launch_mode"] = launchMode,
            ["launch_details"] = launchDetails,
            ["silent_uninstall"] = Equals(launchDetails.GetValueOrDefault("silent_uninstall"), true),
            ["app"] = publicApp,
            ["verification"] = stillInstalled,
            ["leftover_scan"] = stillInstalled["leftover_scan"],
            ["error"] = $"The official uninstaller process for {publicApp["name"]} exited immediately, no child uninstaller process was found, and the app still appears installed.",
            ["message"] = $"The official uninstaller process for {publicApp["name"]} exited immediately, but SylaNor could not verify removal."
        };
    }

    /// <summary>
    /// Builds a case-insensitive snapshot from the payload's "app" object, starting with the
    /// requested id. A missing or non-object "app" leaves only that id.
    /// </summary>
    internal static Dictionary<string, object?> BuildAppSnapshotForVerification(
        JsonElement payload,
        string appId)
    {
        Dictionary<string, object?> snapshot = new(StringComparer.OrdinalIgnoreCase)
        {
            ["app_id"] = appId
        };

        if (payload.ValueKind != JsonValueKind.Object
            || !payload.TryGetProperty("app", out JsonElement appElement)
            || appElement.ValueKind != JsonValueKind.Object)
        {
            return snapshot;
        }

        foreach (JsonProperty property in appElement.EnumerateObject())
        {
            // The payload's own fields override the seeded id; a non-blank app_id in the payload
            // therefore replaces the requested one.
            snapshot[property.Name] = ReadJsonValue(property.Value);
        }

        // Restores the requested id when the payload supplied an empty or whitespace app_id.
        if (!snapshot.ContainsKey("app_id") || string.IsNullOrWhiteSpace(Convert.ToString(snapshot["app_id"])))
        {
            snapshot["app_id"] = appId;
        }
        return snapshot;
    }

    /// <summary>
    /// Converts a JSON value to a plain .NET value: 3 becomes the long 3, 2.5 becomes a double, and
    /// arrays or objects are kept as their raw JSON text.
    /// </summary>
    internal static object? ReadJsonValue(JsonElement value)
    {
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString() ?? "",
            JsonValueKind.Number when value.TryGetInt64(out long longValue) => longValue,
            JsonValueKind.Number when value.TryGetDouble(out double doubleValue) => doubleValue,
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Null => null,
            _ => value.GetRawText()
        };
    }

    /// <summary>
    /// Builds the scan result used when no folder scan was run, with zero candidates and cleanup
    /// marked as unsupported.
    /// </summary>
    internal static Dictionary<string, object?> LeftoverScanSkipped(string reason, string message)
    {
        return new Dictionary<string, object?>
        {
            ["scanned"] = false,
            ["status"] = "skipped",
            ["reason"] = reason,
            ["items"] = Array.Empty<Dictionary<string, object?>>(),
            ["candidate_count"] = 0,
            ["cleanup_supported"] = false,
            ["cleanup_requires_user_confirmation"] = true,
            ["message"] = message
        };
    }

    /// <summary>
    /// Reports at most one leftover, the recorded install folder, and only reports it without
    /// deleting anything. The safety check runs first, so an unsafe path is reported as such even
    /// for an app that is still installed.
    /// </summary>
    internal static Dictionary<string, object?> BuildSafeLeftoverScan(
        Dictionary<string, object?> app,
        bool appRemoved)
    {
        var (safePath, reason) = TryGetSafeInstallLocation(
            Convert.ToString(app.GetValueOrDefault("install_location")) ?? "");
        if (!string.IsNullOrWhiteSpace(reason))
        {
            // The path returned alongside an unsafe reason is discarded here, so no scan touches
            // it.
            return LeftoverScanSkipped(reason, "No safe install-location leftover scan was possible for this app snapshot.");
        }
        if (!appRemoved)
        {
            return LeftoverScanSkipped(
                "app_still_installed",
                "The app still appears installed, so its install folder is not treated as a leftover.");
        }

        // A safe path that no longer exists counts as a completed scan with nothing found, not as
        // a skip.
        if (!Directory.Exists(safePath))
        {
            return new Dictionary<string, object?>
            {
                ["scanned"] = true,
                ["status"] = "none_found",
                ["reason"] = "",
                ["items"] = Array.Empty<Dictionary<string, object?>>(),
                ["candidate_count"] = 0,
                ["cleanup_supported"] = false,
                ["cleanup_requires_user_confirmation"] = true,
                ["message"] = "The recorded install folder was not found after removal verification."
            };
        }

        Dictionary<string, object?> candidate = new()
        {
            ["path"] = safePath,
            ["kind"] = "install_location",
            ["exists"] = true,
            ["confidence"] = "high",
            ["action"] = "report_only",
            ["reason"] = "The app disappeared from uninstall inventory, but its recorded install folder still exists."
        };
        return new Dictionary<string, object?>
        {
            ["scanned"] = true,
            ["status"] = "leftovers_found",
            ["reason"] = "",
            ["items"] = new[] { candidate },
            ["candidate_count"] = 1,
            ["cleanup_supported"] = false,
            ["cleanup_requires_user_confirmation"] = true,
            ["message"] = "Removal is verified, but SylaNor found leftover files. It has not deleted them."
        };
    }

    /// <summary>
    /// Returns the expanded full path and an empty reason when usable. Otherwise it returns a
    /// reason code, with the path also filled in for the "unsafe_install_location" case.
    /// </summary>
    internal static (string ExpandedPath, string Reason) TryGetSafeInstallLocation(string rawPath)
    {
        // Registry install locations can be quoted, so surrounding quotes are removed before
        // expansion.
        rawPath = (rawPath ?? "").Trim().Trim('"');
        if (string.IsNullOrWhiteSpace(rawPath))
        {
            return ("", "install_location_missing");
        }

        string expanded = Environment.ExpandEnvironmentVariables(rawPath);
        string full;
        try
        {
            // Any exception from path resolution, such as illegal characters, is reported as an
            // invalid location instead of being thrown.
            full = Path.GetFullPath(expanded);
        }
        catch
        {
            return ("", "invalid_install_location");
        }

        if (!Path.IsPathFullyQualified(full))
        {
            return ("", "relative_install_location");
        }
        string? root = Path.GetPathRoot(full);
        // A drive root like "C:\" is rejected because treating a whole volume as an app folder
        // would be far too broad.
        if (!string.IsNullOrWhiteSpace(root) && IsSamePath(full, root))
        {
            return (full, "unsafe_install_location");
        }

        // Well-known system and profile folders are rejected only on exact match, so
        // "%ProgramFiles%" itself is refused while a subfolder of it is accepted. Unset variables
        // expand to empty strings and are skipped.
        string[] unsafeRoots =
        [
            Environment.GetEnvironmentVariable("SystemRoot") ?? "",
            Environment.GetEnvironmentVariable("WINDIR") ?? "",
            Environment.GetEnvironmentVariable("ProgramFiles") ?? "",
            Environment.GetEnvironmentVariable("ProgramFiles(x86)") ?? "",
            Environment.GetEnvironmentVariable("ProgramW6432") ?? "",
            Environment.GetEnvironmentVariable("ProgramData") ?? "",
            Environment.GetEnvironmentVariable("USERPROFILE") ?? "",
            Environment.GetEnvironmentVariable("APPDATA") ?? "",
            Environment.GetEnvironmentVariable("LOCALAPPDATA") ?? ""
        ];
        foreach (string unsafeRoot in unsafeRoots)
        {
            if (!string.IsNullOrWhiteSpace(unsafeRoot) && IsSamePath(full, unsafeRoot))
            {
                return (full, "unsafe_install_location");
            }
        }
        return (full, "");
    }

    /// <summary>
    /// Compares two paths after making both full and trimming trailing separators, ignoring case,
    /// so "C:\Windows\" matches "c:\windows". Any resolution error makes them unequal.
    /// </summary>
    internal static bool IsSamePath(string left, string right)
    {
        try
        {
            return string.Equals(
                NormalizeComparablePath(Path.GetFullPath(left)),
                NormalizeComparablePath(Path.GetFullPath(right)),
                StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Both sides are trimmed the same way, so a root such as "C:\" becomes "C:" on each side and
    /// still compares equal.
    /// </summary>
    internal static string NormalizeComparablePath(string path)
    {
        return path.Trim().TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }
}
