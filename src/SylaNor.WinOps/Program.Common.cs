/*
 * Turns raw startup and uninstall data, gathered from the registry, packaged-app state and the
 * Task Scheduler, into flat string-keyed dictionaries for reporting and for later toggle calls.
 * Startup entries pass through DecorateStatusReporting, which adds status flags and the control
 * source, name and id that the toggle path needs. SummarizeStartupGroup and SummarizeItems then
 * bucket and count those entries. Registry, COM and PowerShell helpers return empty, zero or null
 * values when something fails, instead of throwing. The only exceptions are
 * ParseWindowsCommandLine and OpenOmniReg.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;

internal partial class Program
{
    /// <summary>
    /// Builds a lower-cased key from backend, registry_path, name and publisher, joined by '|', so
    /// entries can be compared case-insensitively. For example, backend "x", path "HKLM\A", name
    /// "App" and no publisher give "x|hklm\a|app|".
    /// </summary>
    internal static string RegistryIdentity(Dictionary<string, object?> entry)
    {
        return string.Join(
            "|",
            Convert.ToString(entry.GetValueOrDefault("backend")) ?? "",
            Convert.ToString(entry.GetValueOrDefault("registry_path")) ?? "",
            Convert.ToString(entry.GetValueOrDefault("name")) ?? "",
            Convert.ToString(entry.GetValueOrDefault("publisher")) ?? ""
        ).ToLowerInvariant();
    }

    /// <summary>
    /// Returns a braced product GUID, or "" when none can be found.
    /// </summary>
    internal static string RegistryUninstallGuid(Dictionary<string, object?> entry)
    {
        var keyNameText = Convert.ToString(entry.GetValueOrDefault("registry_key_name")) ?? "";
        // First case: for Windows Installer entries, the registry key name is used directly, but
        // only if the whole name is one braced GUID.
        if (
            object.Equals(entry.GetValueOrDefault("windows_installer"), true)
            && Regex.IsMatch(
                keyNameText,
                "^\\{[0-9A-Fa-f]{8}(?:-[0-9A-Fa-f]{4}){3}-[0-9A-Fa-f]{12}\\}$"
            )
        )
        {
            return keyNameText;
        }

        // Second case: uninstall_string and modify_path are joined and searched together, so a
        // GUID found in either one counts.
        var argsText =
            $"{entry.GetValueOrDefault("uninstall_string")} {entry.GetValueOrDefault("modify_path")}";
        // The word msiexec, with or without .exe, must appear, matched ignoring case. For example,
        // "MsiExec.exe /X{…}" passes, while a vendor uninstaller that happens to carry a GUID
        // gives "".
        if (
            !Regex.IsMatch(
                argsText,
                "\\bmsiexec(?:\\.exe)?\\b",
                RegexOptions.IgnoreCase
            )
        )
        {
            return "";
        }

        // Only the first braced GUID in the joined text is returned.
        var guidMatch = Regex.Match(
            argsText,
            "\\{[0-9A-Fa-f]{8}(?:-[0-9A-Fa-f]{4}){3}-[0-9A-Fa-f]{12}\\}"
        );
        return guidMatch.Success ? guidMatch.Value : "";
    }

    internal static Dictionary<string, object?> SummarizeStartupGroup(
        IEnumerable<Dictionary<string, object?>> sourceItems,
        string group
    )
    {
        // Each item is decorated before sorting. The sort key is display_name, falling back to
        // name, compared with the default string comparer.
        var items = sourceItems
            .Select(i => DecorateStatusReporting(i, group))
            .OrderBy(i =>
                Convert.ToString(
                    i.GetValueOrDefault("display_name") ?? i.GetValueOrDefault("name")
                ) ?? ""
            )
            .ToList();
        return SummarizeItems(items, group, group);
    }

    internal static Dictionary<string, object?> SummarizeItems(
        List<Dictionary<string, object?>> items,
        string group,
        string scope
    )
    {
        // Items are bucketed by their enabled value. Only true, false and null count here. Any
        // other value, such as the string "true", lands in none of the three buckets, so the three
        // counts can add up to less than total_items.
        var enabled = items
            .Where(i => Equals(i.GetValueOrDefault("enabled"), true))
            .ToList();
        var disabled = items
            .Where(i => Equals(i.GetValueOrDefault("enabled"), false))
            .ToList();
        var unknown = items
            .Where(i => i.GetValueOrDefault("enabled") == null)
            .ToList();
        return new Dictionary<string, object?>
        {
            ["scope"] = scope,
            ["reporting_group"] = group,
            ["total_items"] = items.Count,
            ["enabled_count"] = enabled.Count,
            ["disabled_count"] = disabled.Count,
            ["unknown_count"] = unknown.Count,
            ["high_impact_count"] = enabled.Count(i => Equals(i.GetValueOrDefault("impact"), "High")),
            ["source_counts"] = items
                .GroupBy(i =>
                    Convert.ToString(i.GetValueOrDefault("source")) ?? "unknown"
                )
                .ToDictionary(g => g.Key, g => (object?)g.Count()),
            ["items"] = items,
            ["enabled_items"] = enabled,
            ["disabled_items"] = disabled,
            ["unknown_items"] = unknown,
        };
    }

    internal static Dictionary<string, object?> DecorateStatusReporting(
        Dictionary<string, object?> item,
        string group
    )
    {
        // The item is copied into a new dictionary, so the caller's dictionary is left unchanged.
        // Nested values are still shared between the two.
        var decorated = new Dictionary<string, object?>(item);
        var enabledValue = item.GetValueOrDefault("enabled");
        var controlSource = StartupSourceToControlSource(item);
        var controlName = StartupControlName(item);
        decorated["reporting_group"] = group;
        // Exactly one of the three report_as flags is true when enabled is a bool or null.
        decorated["report_as_enabled"] = Equals(enabledValue, true);
        decorated["report_as_disabled"] = Equals(enabledValue, false);
        decorated["report_as_unknown"] = enabledValue == null;
        decorated["state_known"] = enabledValue != null;
        decorated["status_reporting_rule"] =
            enabledValue == null
                ? "report_as_unknown_not_enabled_or_disabled"
                : "report_from_enabled_boolean";
        // Only the exact group name "startup_scheduled_tasks" marks an entry as a scheduled-task
        // surface. Every other group is reported as a startup app.
        decorated["startup_surface"] =
            group == "startup_scheduled_tasks"
                ? "startup_scheduled_task"
                : "task_manager_startup_app";
        decorated["startup_item_id"] = StartupControlUiId(item);
        // control_id mirrors startup_item_id, so both keys hold the same id.
        decorated["control_id"] = decorated["startup_item_id"];
        decorated["control_source"] = controlSource;
        decorated["control_name"] = controlName;
        // An item can be toggled only when both its control source and its name are non-blank. An
        // unrecognised source maps to "", which makes can_toggle false.
        decorated["can_toggle"] =
            !string.IsNullOrWhiteSpace(controlSource)
            && !string.IsNullOrWhiteSpace(controlName);
        // The toggle arguments are filled only for toggleable items. Other items get an empty
        // dictionary, never null.
        decorated["control_args"] = (bool)decorated["can_toggle"]!
            ? new Dictionary<string, object?>
            {
                ["item_name"] = controlName,
                ["source"] = controlSource,
            }
            : new Dictionary<string, object?>();
        decorated["status_evidence"] = StartupStatusEvidenceText(item);
        return decorated;
    }

    /// <summary>
    /// Maps an item's source to the source name used for control. Matching is exact and
    /// case-sensitive, and any source not listed here gives "". For example, "hkcu_run" yields "".
    /// </summary>
    internal static string StartupSourceToControlSource(Dictionary<string, object?> item)
    {
        var source = Convert.ToString(item.GetValueOrDefault("source")) ?? "";
        return source switch
        {
            "scheduled_task" => "scheduled_task",
            "startup_folder" => "startup_folder",
            "modern_startup_task" => "modern_startup_task",
            "HKCU_RunOnce32" => source,
            "HKLM_RunOnce32" => source,
            "HKCU_Run" => source,
            "HKLM_Run" => source,
            "HKCU_Run32" => source,
            "HKLM_Run32" => source,
            "HKCU_RunOnce" => source,
            "HKLM_RunOnce" => source,
            _ => "",
        };
    }

    /// <summary>
    /// Finds the name a control call uses for this item, which depends on the source.
    /// </summary>
    internal static string StartupControlName(Dictionary<string, object?> item)
    {
        var source = Convert.ToString(item.GetValueOrDefault("source")) ?? "";
        if (source == "scheduled_task")
        {
            // Scheduled tasks prefer the full task_uri and fall back to name.
            return Convert.ToString(
                       item.GetValueOrDefault("task_uri")
                       ?? item.GetValueOrDefault("name")
                   ) ?? "";
        }

        if (source == "modern_startup_task")
        {
            // Packaged tasks are named "family!taskid". For example, family "Pkg_abc" and task
            // "Tray" give "Pkg_abc!Tray". If a part is missing it is left empty, so "!Tray" is
            // possible.
            return
                $"{item.GetValueOrDefault("package_family") ?? ""}!{item.GetValueOrDefault("task_id") ?? ""}";
        }

        // All other sources use name and then display_name.
        return Convert.ToString(
                   item.GetValueOrDefault("name") ?? item.GetValueOrDefault("display_name")
               ) ?? "";
    }

    /// <summary>
    /// Builds the UI id as "source|control name". For example, "HKCU_Run|Updater". A null source
    /// becomes "unknown|…".
    /// </summary>
    internal static string StartupControlUiId(Dictionary<string, object?> item)
    {
        if ((Convert.ToString(item.GetValueOrDefault("source")) ?? "") == "modern_startup_task")
        {
            // The packaged form repeats what StartupControlName builds, with a fixed source
            // prefix.
            return
                $"modern_startup_task|{item.GetValueOrDefault("package_family") ?? ""}!{item.GetValueOrDefault("task_id") ?? ""}";
        }

        return $"{item.GetValueOrDefault("source") ?? "unknown"}|{StartupControlName(item)}";
    }

    /// <summary>
    /// Checks status_source before source. A scheduled task whose status_source is
    /// "startupapproved" therefore gets the StartupApproved text.
    /// </summary>
    internal static string StartupStatusEvidenceText(Dictionary<string, object?> item)
    {
        var statusSource = Convert.ToString(item.GetValueOrDefault("status_source")) ?? "";
        if (statusSource == "startupapproved")
        {
            return $"StartupApproved raw: {item.GetValueOrDefault("approved_raw")}";
        }

        if (statusSource == "startupapproved_missing")
        {
            return "Startup entry exists, but Windows has no StartupApproved state recorded for it.";
        }

        if (statusSource == "modern_startup_task")
        {
            return $"Packaged StartupTask state: {item.GetValueOrDefault("state")}";
        }

        if ((Convert.ToString(item.GetValueOrDefault("source")) ?? "") == "scheduled_task")
        {
            return $"Scheduled Task state: {item.GetValueOrDefault("state")}";
        }

        // Falls back to the raw status_source text, which may be "".
        return statusSource;
    }

    /// <summary>
    /// Reads only the first byte of a StartupApproved value and ignores the rest. For example,
    /// {0x03, …} gives "disabled" with enabled false. An unlisted first byte, or no bytes at all,
    /// gives "unknown" with null enabled.
    /// </summary>
    internal static StartupStatePayload DecodeStartupApprovedState(byte[]? bytes)
    {
        if (bytes == null || bytes.Length == 0)
        {
            return new StartupStatePayload(
                "unknown",
                null,
                "startupapproved_unknown",
                "startupapproved_unreadable",
                false
            );
        }

        var statusWord = bytes[0] switch
        {
            0x02 or 0x04 or 0x06 => "enabled",
            0x01 or 0x03 or 0x07 => "disabled",
            _ => "unknown",
        };

        bool? enabled =
            statusWord == "enabled" ? true : statusWord == "disabled" ? false : null;
        return new StartupStatePayload(
            statusWord,
            enabled,
            statusWord == "unknown"
                ? "startupapproved_unknown"
                : "startupapproved",
            statusWord == "unknown"
                ? "startupapproved_unreadable"
                : "startupapproved_raw",
            false
        );
    }

    /// <summary>
    /// This state is used when a startup entry exists but has no StartupApproved value. It is the
    /// only payload built in this code whose last flag is true.
    /// </summary>
    internal static StartupStatePayload StartupApprovedMissingState()
    {
        return new StartupStatePayload(
            "unknown",
            null,
            "startupapproved_missing",
            "startup_entry_exists_without_task_manager_state",
            true
        );
    }

    /// <summary>
    /// Maps a status word back to a nullable bool. Any word other than "enabled" or "disabled",
    /// including "unknown", gives null.
    /// </summary>
    internal static bool? StartupBoolFromStatus(string status)
    {
        return status switch
        {
            "enabled" => true,
            "disabled" => false,
            _ => null,
        };
    }

    /// <summary>
    /// Maps an integer scheduled task state to a word. 1 gives disabled, 2 to 4 give enabled, and
    /// anything else gives unknown.
    /// </summary>
    internal static string ScheduledTaskStateWord(int state)
    {
        return state switch
        {
            1 => "disabled",
            2 or 3 or 4 => "enabled",
            _ => "unknown",
        };
    }

    /// <summary>
    /// Maps a packaged task's state to a word, using the second value only when the state is 2.
    /// </summary>
    internal static string StartupAppModelStateWord(
        int? state,
        int? userEnabledStartupOnce
    )
    {
        if (state == null)
        {
            return "unknown";
        }

        if (state.Value == 2)
        {
            // With state 2, a null second value or 1 gives "enabled", and any other value gives
            // "disabled". For example, state 2 with 0 gives "disabled".
            return userEnabledStartupOnce == null
                ? "enabled"
                : userEnabledStartupOnce.Value == 1
                    ? "enabled"
                    : "disabled";
        }

        if (state.Value == 4)
        {
            return "enabled";
        }

        if (state.Value is 0 or 1 or 3)
        {
            return "disabled";
        }

        return "unknown";
    }

    /// <summary>
    /// Picks a label for a packaged startup task, trying sources in order: fixed labels by package
    /// family, then a task-id marker, then a usable display name, then the task id, then the
    /// family, then a generic text.
    /// </summary>
    internal static string? GuessPackagedStartupTaskDisplayName(
        string? packageFamily,
        string? taskId,
        string? displayName
    )
    {
        var family = (packageFamily ?? "").ToLowerInvariant();
        var id = (taskId ?? "").ToLowerInvariant();
        var globalFallbacks = new[]
        {
            ("msteams_", "Microsoft Teams"),
            ("openai.chatgpt-desktop_", "ChatGPT"),
            ("claude_", "Claude"),
            ("microsoft.windowsterminal_", "Terminal"),
            ("microsoft.yourphone_", "Phone Link"),
            ("microsoftwindows.crossdevice_", "Mobile devices"),
            ("microsoft.gamingapp_", "Xbox"),
            ("microsoft.powerautomatedesktop_", "Power Automate Desktop"),
            ("appup.intelgraphicsexperience_", "Intel Graphics Command Center"),
            ("microsoft.6365217ce6eb4_", "Microsoft Defender"),
            ("io.mountainduck_", "Mountain Duck"),
        };

        foreach (var (prefix, label) in globalFallbacks)
        {
            // The lower-cased family is searched for each prefix anywhere in the text, not only at
            // its start. The first match in table order wins.
            if (family.Contains(prefix, StringComparison.Ordinal))
            {
                return label;
            }
        }

        if (id.Contains("hpaudioswitch", StringComparison.Ordinal))
        {
            return "HP System Tray";
        }

        var resolvedName = (displayName ?? "").Trim();
        // A display name is rejected when it is blank or still an unresolved resource reference,
        // meaning it starts with "ms-resource:" or "@{".
        if (!string.IsNullOrWhiteSpace(resolvedName)
            && !resolvedName.StartsWith("ms-resource:", StringComparison.OrdinalIgnoreCase)
            && !resolvedName.StartsWith("@{", StringComparison.OrdinalIgnoreCase))
        {
            return resolvedName;
        }

        // The task id and family are returned in their original case, not lower-cased.
        return string.IsNullOrWhiteSpace(taskId)
            ? (string.IsNullOrWhiteSpace(packageFamily) ? "Packaged startup task" : packageFamily)
            : taskId;
    }

    /// <summary>
    /// Returns the folder part of a task path, including its trailing backslash. For example,
    /// "\Vendor\Updater" gives "\Vendor\". Both "\Task" and "Task" give "\".
    /// </summary>
    internal static string TaskFolderPath(string taskPath)
    {
        var lastSeparator = taskPath.LastIndexOf('\\');
        return lastSeparator > 0 ? taskPath[..(lastSeparator + 1)] : "\\";
    }

    internal static RegistryKey? OpenOmniReg(
        RegistryHive hive,
        RegistryView view,
        string subKey,
        bool writable,
        bool create = false
    )
    {
        // With create, the subkey is made if it is absent. Without it, null is returned when the
        // subkey is absent. The caller disposes the key that is returned.
        var baseKey = RegistryKey.OpenBaseKey(hive, view);
        return create ? baseKey.CreateSubKey(subKey, writable) : baseKey.OpenSubKey(subKey, writable);
    }

    internal static Dictionary<string, byte[]?> RegistryValuesForSubKey(
        RegistryHive hive,
        RegistryView view,
        string subKey
    )
    {
        // Value names are matched ignoring case. A value that is not binary is stored as null
        // under its name. A missing key gives an empty dictionary.
        var values = new Dictionary<string, byte[]?>(StringComparer.OrdinalIgnoreCase);
        using var key = OpenOmniReg(hive, view, subKey, writable: false);
        if (key == null)
        {
            return values;
        }

        foreach (var name in key.GetValueNames())
        {
            values[name] = key.GetValue(name) as byte[];
        }

        return values;
    }

    internal static string RegistryString(RegistryKey key, string name, string fallback = "")
    {
        // Returns the trimmed text of the value, or the fallback when the value is absent.
        return key.GetValue(name) is { } value ? Convert.ToString(value)?.Trim() ?? fallback : fallback;
    }

    internal static int RegistryDword(RegistryKey key, string name)
    {
        // A DWORD value is used as is. Other values are parsed from their text, so the string "5"
        // gives 5. An absent or unparseable value gives 0.
        var raw = key.GetValue(name);
        return raw is int dword
            ? dword
            : int.TryParse(Convert.ToString(raw), out var parsed)
                ? parsed
                : 0;
    }

    /// <summary>
    /// Works like RegistryDword, except that an absent or unparseable value gives null instead of
    /// 0. This keeps "not set" apart from a stored 0.
    /// </summary>
    internal static int? RegistryDwordNullable(RegistryKey key, string name)
    {
        var raw = key.GetValue(name);
        return raw == null
            ? null
            : raw is int dword
                ? dword
                : int.TryParse(Convert.ToString(raw), out var parsed)
                    ? parsed
                    : null;
    }

    /// <summary>
    /// Yields the eight Run and RunOnce locations in a fixed order. Each pairs a hive, the Run key,
    /// its StartupApproved key, a source tag and a display path. The RunOnce entries share the
    /// StartupApproved Run or Run32 key with the matching Run entry. The source tags are the ones
    /// StartupSourceToControlSource accepts.
    /// </summary>
    internal static IEnumerable<RunLocation> RunLocations()
    {
        yield return new RunLocation(RegistryHive.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Run", @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run", "HKCU_Run", @"HKCU\Software\Microsoft\Windows\CurrentVersion\Run");
        yield return new RunLocation(RegistryHive.LocalMachine, @"Software\Microsoft\Windows\CurrentVersion\Run", @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run", "HKLM_Run", @"HKLM\Software\Microsoft\Windows\CurrentVersion\Run");
        yield return new RunLocation(RegistryHive.LocalMachine, @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run", @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run32", "HKLM_Run32", @"HKLM\Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run");
        yield return new RunLocation(RegistryHive.CurrentUser, @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run", @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run32", "HKCU_Run32", @"HKCU\Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run");
        yield return new RunLocation(RegistryHive.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\RunOnce", @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run", "HKCU_RunOnce", @"HKCU\Software\Microsoft\Windows\CurrentVersion\RunOnce");
        yield return new RunLocation(RegistryHive.LocalMachine, @"Software\Microsoft\Windows\CurrentVersion\RunOnce", @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run", "HKLM_RunOnce", @"HKLM\Software\Microsoft\Windows\CurrentVersion\RunOnce");
        yield return new RunLocation(RegistryHive.CurrentUser, @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\RunOnce", @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run32", "HKCU_RunOnce32", @"HKCU\Software\WOW6432Node\Microsoft\Windows\CurrentVersion\RunOnce");
        yield return new RunLocation(RegistryHive.LocalMachine, @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\RunOnce", @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run32", "HKLM_RunOnce32", @"HKLM\Software\WOW6432Node\Microsoft\Windows\CurrentVersion\RunOnce");
    }

    internal static IEnumerable<UninstallLocation> GetAdditionalUninstallLocations()
    {
        // SIDs are collected into a list first, because C# does not allow yield return inside a
        // try block that has a catch clause.
        var userSids = new List<Dictionary<string, object?>>();
        try
        {
            var currentUserSid = System.Security.Principal.WindowsIdentity.GetCurrent().User?.Value ?? "";
            using var profileRoot = OpenOmniReg(
                RegistryHive.LocalMachine,
                RegistryView.Registry64,
                @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList",
                writable: false
            );
            foreach (var subKeyName in profileRoot?.GetSubKeyNames() ?? Array.Empty<string>())
            {
                var sid = subKeyName.Trim();
                // Only SIDs that start with "S-1-5-21-" are kept, and the current user's SID is
                // skipped.
                if (!sid.StartsWith("S-1-5-21-", StringComparison.OrdinalIgnoreCase) || string.Equals(sid, currentUserSid, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                using var profileKey = OpenOmniReg(
                    RegistryHive.LocalMachine,
                    RegistryView.Registry64,
                    @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\" + sid,
                    writable: false
                );
                userSids.Add(new Dictionary<string, object?>
                {
                    ["sid"] = sid,
                    ["root"] = profileKey == null
                        ? ""
                        : RegistryString(profileKey, "ProfileImagePath"),
                });
            }
        }
        catch
        {
        }

        // Each other user yields two locations under HKEY_USERS\<sid>, one for the 64-bit registry
        // view and one for the 32-bit view. The profile root is "" when ProfileImagePath could not
        // be read.
        foreach (var userSid in userSids)
        {
            var sid = Convert.ToString(userSid["sid"]) ?? "";
            var profileRoot = Convert.ToString(userSid["root"]) ?? "";
            yield return new UninstallLocation(
                RegistryHive.Users,
                RegistryView.Registry64,
                "HKU_" + sid,
                sid + @"\Software\Microsoft\Windows\CurrentVersion\Uninstall",
                @"Software\Microsoft\Windows\CurrentVersion\Uninstall",
                "HKU64",
                sid,
                profileRoot,
                CurrentUserContext: false
            );
            yield return new UninstallLocation(
                RegistryHive.Users,
                RegistryView.Registry32,
                "HKU_" + sid,
                sid + @"\Software\Microsoft\Windows\CurrentVersion\Uninstall",
                @"Software\Microsoft\Windows\CurrentVersion\Uninstall",
                "HKU32",
                sid,
                profileRoot,
                CurrentUserContext: false
            );
        }
    }

    /// <summary>
    /// Returns a SID's ProfileImagePath, or "" when the key is missing or reading it throws.
    /// </summary>
    internal static string ProfileImagePathForSid(string sid)
    {
        try
        {
            using var profileKey = OpenOmniReg(
                RegistryHive.LocalMachine,
                RegistryView.Registry64,
                @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\" + sid,
                writable: false
            );
            return profileKey == null ? "" : RegistryString(profileKey, "ProfileImagePath");
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Expands environment variables and makes the path absolute, then trims trailing separators.
    /// For example, "%SystemRoot%\System32\" becomes "C:\Windows\System32". If GetFullPath throws,
    /// the expanded text is kept as it is.
    /// </summary>
    internal static string NormalizeDir(string path)
    {
        var expanded = Environment.ExpandEnvironmentVariables((path ?? "").Trim());
        if (string.IsNullOrWhiteSpace(expanded))
        {
            return "";
        }

        try
        {
            expanded = Path.GetFullPath(expanded);
        }
        catch
        {
        }

        return expanded.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    /// <summary>
    /// Creates the Task Scheduler service through its COM ProgID and returns null when the ProgID
    /// is not registered. The object should later be passed to ReleaseComObject.
    /// </summary>
    internal static object? NewTaskSchedulerComObject()
    {
        var type = Type.GetTypeFromProgID("Schedule.Service");
        return type == null ? null : Activator.CreateInstance(type);
    }

    /// <summary>
    /// Each Safe getter runs a COM property read and turns any exception into a default. Here a
    /// null result or an exception gives 0.
    /// </summary>
    internal static int SafeComInt(Func<object?> getter)
    {
        try
        {
            return Convert.ToInt32(getter() ?? 0);
        }
        catch
        {
            return 0;
        }
    }

    internal static string SafeComString(Func<object?> getter)
    {
        try
        {
            // A null result gives "". Other results are trimmed.
            return (Convert.ToString(getter()) ?? "").Trim();
        }
        catch
        {
            return "";
        }
    }

    internal static bool SafeComBool(Func<object?> getter)
    {
        try
        {
            // Convert.ToBoolean(null) returns false, so a null result and an exception both give
            // false.
            return Convert.ToBoolean(getter());
        }
        catch
        {
            return false;
        }
    }

    internal static void ReleaseComObject(object? comObject)
    {
        try
        {
            // Null values and objects that are not COM are ignored. Errors during release are
            // swallowed.
            if (comObject != null && Marshal.IsComObject(comObject))
            {
                Marshal.ReleaseComObject(comObject);
            }
        }
        catch
        {
        }
    }

    internal static string ResolvePowerShellExe()
    {
        var systemRoot = Environment.GetEnvironmentVariable("SystemRoot");
        // Uses the Windows PowerShell executable under SystemRoot, or under C:\Windows when that
        // variable is blank. If the file does not exist, the bare name is used and the system
        // search path finds it.
        var preferred = Path.Combine(
            string.IsNullOrWhiteSpace(systemRoot) ? @"C:\Windows" : systemRoot,
            "System32",
            "WindowsPowerShell",
            "v1.0",
            "powershell.exe"
        );
        return File.Exists(preferred) ? preferred : "powershell.exe";
    }

    internal static string EncodePowerShellCommand(string script)
    {
        // -EncodedCommand expects Base64 of UTF-16LE text, which is what Encoding.Unicode
        // produces. This avoids any command-line quoting of the script.
        return Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
    }

    internal static string QuotePowerShellLiteral(string value)
    {
        // Makes a single-quoted PowerShell literal by doubling embedded quotes. For example,
        // O'Brien becomes 'O''Brien'.
        return "'" + value.Replace("'", "''", StringComparison.Ordinal) + "'";
    }

    /// <summary>
    /// Runs a script that writes JSON and returns its rows. A timeout, a nonzero exit, empty
    /// output, bad JSON or any exception gives an empty list.
    /// </summary>
    internal static List<JsonElement> RunPowerShellJsonRows(string script)
    {
        var results = new List<JsonElement>();
        try
        {
            using var process = new Process();
            process.StartInfo = new ProcessStartInfo
            {
                FileName = ResolvePowerShellExe(),
                Arguments = JoinProcessArguments(
                    [
                        "-NoProfile",
                        "-ExecutionPolicy",
                        "Bypass",
                        "-EncodedCommand",
                        EncodePowerShellCommand(script),
                    ]
                ),
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            process.Start();
            // Both output streams are read asynchronously before waiting. Otherwise a child that
            // fills a pipe buffer would block, and the wait would never finish.
            var stdoutTask = process.StandardOutput.ReadToEndAsync();
            _ = process.StandardError.ReadToEndAsync();
            // The wait is limited to 15 seconds. On timeout the whole process tree is killed.
            if (!process.WaitForExit(15000))
            {
                try
                {
                    process.Kill(true);
                }
                catch
                {
                }

                return results;
            }

            var stdout = stdoutTask.Result;

            if (process.ExitCode != 0 || string.IsNullOrWhiteSpace(stdout))
            {
                return results;
            }

            using var document = JsonDocument.Parse(stdout);
            if (document.RootElement.ValueKind == JsonValueKind.Array)
            {
                // Elements are cloned so they stay valid after the JsonDocument is disposed. A
                // root that is a single object becomes one row, and scalar roots give no rows.
                results.AddRange(document.RootElement.EnumerateArray().Select(item => item.Clone()));
            }
            else if (document.RootElement.ValueKind == JsonValueKind.Object)
            {
                results.Add(document.RootElement.Clone());
            }
        }
        catch
        {
            return results;
        }

        return results;
    }

    /// <summary>
    /// Splits a command line with the Windows CommandLineToArgvW rules after expanding environment
    /// variables. Blank input gives an empty list, and a parse failure throws.
    /// </summary>
    internal static List<string> ParseWindowsCommandLine(string commandLine)
    {
        commandLine = Environment.ExpandEnvironmentVariables(commandLine.Trim());
        if (string.IsNullOrWhiteSpace(commandLine))
        {
            return [];
        }

        var argv = CommandLineToArgvW(commandLine, out var argc);
        if (argv == IntPtr.Zero)
        {
            throw new InvalidOperationException("Could not parse uninstall command line.");
        }

        try
        {
            var args = new List<string>();
            for (var i = 0; i < argc; i++)
            {
                // argv is an array of argc pointers to UTF-16 strings, so each pointer is read at
                // an offset of i times the pointer size.
                args.Add(Marshal.PtrToStringUni(Marshal.ReadIntPtr(argv, i * IntPtr.Size)) ?? "");
            }

            return args;
        }
        finally
        {
            // The whole array is one allocation, which must be freed with LocalFree even when
            // reading throws.
            _ = LocalFree(argv);
        }
    }

    internal static string JoinProcessArguments(IEnumerable<string> args)
    {
        return string.Join(" ", args.Select(QuoteProcessArgument));
    }

    /// <summary>
    /// Quotes one argument so the Windows argument parser gives back the same text. Backslashes are
    /// held back until the next character shows whether they need escaping. An empty argument
    /// becomes "".
    /// </summary>
    internal static string QuoteProcessArgument(string arg)
    {
        if (arg.Length == 0)
        {
            return "\"\"";
        }

        var sb = new StringBuilder();
        sb.Append('"');
        var backslashes = 0;
        foreach (var ch in arg)
        {
            if (ch == '\\')
            {
                backslashes++;
                continue;
            }

            if (ch == '"')
            {
                // Backslashes before a quote are doubled, and one more escapes the quote. For
                // example, a\"b becomes "a\\\"b".
                sb.Append('\\', backslashes * 2 + 1);
                sb.Append('"');
                backslashes = 0;
                continue;
            }

            // Backslashes that are not followed by a quote are written unchanged.
            sb.Append('\\', backslashes);
            backslashes = 0;
            sb.Append(ch);
        }

        // Trailing backslashes are doubled so the closing quote is not escaped. For example,
        // C:\dir\ becomes "C:\dir\\".
        sb.Append('\\', backslashes * 2);
        sb.Append('"');
        return sb.ToString();
    }
}
