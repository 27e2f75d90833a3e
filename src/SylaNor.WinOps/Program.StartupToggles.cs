/*
 * Turns startup entries on or off in three ways: Run registry values, files in the per-user and
 * all-users Startup folders, and StartupTask entries read through AppModel snapshots. The registry
 * and folder paths take the same steps: find the entry, rewrite its binary StartupApproved value
 * so the first byte is 2 (enable) or 3 (disable), then read it back with
 * VerifyStartupApprovedState. The StartupTask path resolves an identity, checks a snapshot,
 * applies the change and polls for the new status. Every path returns a dictionary: success goes
 * through Succeed, and failure goes through Fail or a hand-built map with "success" false.
 * FindTaskInFolder is a separate recursive search over a COM folder tree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Text.Json;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Win32;

internal partial class Program
{
/// <summary>
/// Searches this folder's tasks, then each subfolder depth-first, matching the name or the full
/// path without regard to case. It returns the first match, or null. The caller owns the returned
/// task and must release it.
/// </summary>
internal static object FindTaskInFolder(dynamic folder, string itemName) {
    try {
        foreach (var task in folder.GetTasks(1)) {
            var name = Convert.ToString(task.Name) ?? "";
            var path = Convert.ToString(task.Path) ?? "";
            // A null Name or Path becomes "", so it only matches an empty itemName.
            if (string.Equals(name, itemName, StringComparison.OrdinalIgnoreCase) || string.Equals(path, itemName, StringComparison.OrdinalIgnoreCase)) { return task; }
            // Only tasks that do not match are released here, because the matched task goes back
            // to the caller still live.
            ReleaseComObject(task);
        }
        // Each child folder is released by the finally in its own recursive call, so this loop
        // never releases it.
        foreach (var child in folder.GetFolders(0)) { object found = FindTaskInFolder(child, itemName); if (found != null) { return found; } }
    } finally { ReleaseComObject(folder); }
    return null;
}

/// <summary>
/// A blank source or "registry" keeps every Run location; any other value keeps locations whose
/// Source matches it. If nothing matches, it falls back to all locations, so a source such as "foo"
/// still searches everywhere. Locations whose Run key has no value named itemName are skipped. The
/// first one that has it gets its StartupApproved value rewritten, and the method returns there. An
/// existing value of 12 or more bytes is copied with only byte 0 replaced. A shorter or missing
/// value becomes 12 zero bytes with byte 0 set, so disabling gives 3 followed by eleven zeros.
/// </summary>
internal static Dictionary<string, object> StartupApprovedToggle(string itemName, bool enable, string source) { var locations = RunLocations().Where(loc => string.IsNullOrWhiteSpace(source) || source == "registry" || string.Equals(loc.Source, source, StringComparison.OrdinalIgnoreCase)).ToList(); if (locations.Count == 0) { locations = RunLocations().ToList(); } foreach (var loc in locations) { using (var runKey = OpenOmniReg(loc.Hive, RegistryView.Registry64, loc.RunSubKey, false, false)) { if (runKey?.GetValue(itemName) == null) { continue; } using (var approved = OpenOmniReg(loc.Hive, RegistryView.Registry64, loc.ApprovedSubKey, true, true)) { if (approved == null) { return Fail($"Could not open StartupApproved key for {itemName}."); } var oldValue = approved.GetValue(itemName) as byte[]; var oldState = DecodeStartupApprovedState(oldValue).Status; var bytes = oldValue != null && oldValue.Length >= 12 ? oldValue.ToArray() : new byte[12]; bytes[0] = enable ? (byte)2 : (byte)3; approved.SetValue(itemName, bytes, RegistryValueKind.Binary); var postState = VerifyStartupApprovedState(approved, itemName, enable); if (!Equals(postState["post_state_verified"], true)) { return new Dictionary<string, object> { ["success"] = false, ["native_helper"] = true, ["item"] = itemName, ["source"] = "StartupApproved\\Run (" + loc.Source + ")", ["old_state"] = oldState, ["new_state"] = postState["post_state"], ["post_state"] = postState["post_state"], ["post_state_raw"] = postState["post_state_raw"], ["post_state_verified"] = postState["post_state_verified"], ["expected_status"] = postState["expected_status"], ["request_accepted"] = true, ["error"] = $"Startup item enable/disable request ran, but {itemName} did not verify as {postState["expected_status"]}; current state is {postState["post_state"]}." }; } return Succeed(new Dictionary<string, object> { ["item"] = itemName, ["source"] = "StartupApproved\\Run (" + loc.Source + ")", ["old_state"] = oldState, ["new_state"] = enable ? "enabled" : "disabled", ["post_state"] = postState["post_state"], ["post_state_raw"] = postState["post_state_raw"], ["post_state_verified"] = postState["post_state_verified"], ["expected_status"] = postState["expected_status"], ["request_accepted"] = true }); } } } return Fail($"Startup item '{itemName}' not found in Run startup registry locations ({string.Join(", ", locations.Select(l => l.Source))}).");
}

internal static Dictionary<string, object> StartupFolderToggle(string itemName, bool enable) {
    // The per-user Startup folder is paired with the CurrentUser hive and the common one with
    // LocalMachine. Because the user folder is checked first, a match there wins.
    foreach (var location in new[] { new StartupFolderLocation(Environment.GetFolderPath(Environment.SpecialFolder.Startup), RegistryHive.CurrentUser), new StartupFolderLocation(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), RegistryHive.LocalMachine) }) {
        // A special folder that resolves to an empty path, or a directory that does not exist, is
        // skipped rather than treated as an error.
        if (string.IsNullOrWhiteSpace(location.Path) || !Directory.Exists(location.Path)) { continue; }
        var files = Directory.GetFiles(location.Path);
        // An exact match on the file name or the name without its extension comes first: "Foo"
        // matches "Foo.lnk". Only then is a substring match tried, so "oo" would also pick
        // "Foo.lnk", taking the first hit in the order GetFiles returns.
        var file = files.FirstOrDefault(path => string.Equals(Path.GetFileName(path), itemName, StringComparison.OrdinalIgnoreCase) || string.Equals(Path.GetFileNameWithoutExtension(path), itemName, StringComparison.OrdinalIgnoreCase)) ?? files.FirstOrDefault(path => Path.GetFileName(path).Contains(itemName, StringComparison.OrdinalIgnoreCase));
        if (file == null) { continue; }
        // The StartupApproved value is keyed by the full file name with its extension, and it is
        // also reported as "item".
        var valueName = Path.GetFileName(file);
        using (var approved = OpenOmniReg(location.Hive, RegistryView.Registry64, @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\StartupFolder", true, true)) {
            if (approved == null) { return Fail($"Could not open StartupApproved\\StartupFolder for {itemName}."); }
            var oldValue = approved.GetValue(valueName) as byte[];
            var oldState = DecodeStartupApprovedState(oldValue).Status;
            // Bytes after byte 0 are kept from an existing value of 12 bytes or more; otherwise a
            // new 12-byte zero buffer is used.
            var bytes = oldValue != null && oldValue.Length >= 12 ? oldValue.ToArray() : new byte[12];
            bytes[0] = enable ? (byte)2 : (byte)3;
            approved.SetValue(valueName, bytes, RegistryValueKind.Binary);
            var postState = VerifyStartupApprovedState(approved, valueName, enable);
            // The write is reported as accepted but failed when the value read back does not match
            // the requested state.
            if (!Equals(postState["post_state_verified"], true)) {
                return new Dictionary<string, object> { ["success"] = false, ["native_helper"] = true, ["item"] = valueName, ["source"] = "startup_folder", ["old_state"] = oldState, ["new_state"] = postState["post_state"], ["post_state"] = postState["post_state"], ["post_state_raw"] = postState["post_state_raw"], ["post_state_verified"] = postState["post_state_verified"], ["expected_status"] = postState["expected_status"], ["request_accepted"] = true, ["error"] = $"Startup item enable/disable request ran, but {valueName} did not verify as {postState["expected_status"]}; current state is {postState["post_state"]}." };
            }
            return Succeed(new Dictionary<string, object> { ["item"] = valueName, ["source"] = "startup_folder", ["old_state"] = oldState, ["new_state"] = enable ? "enabled" : "disabled", ["post_state"] = postState["post_state"], ["post_state_raw"] = postState["post_state_raw"], ["post_state_verified"] = postState["post_state_verified"], ["expected_status"] = postState["expected_status"], ["request_accepted"] = true });
        }
    }
    return Fail($"Startup folder item '{itemName}' was not found.");
}

internal static Dictionary<string, object> ModernStartupTaskToggle(string itemName, bool enable) {
    var identity = ResolveStartupTaskIdentity(itemName);
    // Item3 of the resolved identity carries an error message; any non-blank text ends the call
    // before anything is read.
    if (!string.IsNullOrWhiteSpace(identity.Item3)) {
        return Fail(identity.Item3);
    }

    var before = ReadAppModelStartupTaskSnapshot(identity.Item1, identity.Item2);
    // Only a snapshot whose "exists" is boxed true goes on; a missing key or any other value
    // counts as not found.
    if (!Equals(before.GetValueOrDefault("exists"), true)) {
        return new Dictionary<string, object> {
            ["success"] = false,
            ["native_helper"] = true,
            ["item"] = itemName,
            ["source"] = "modern_startup_task",
            ["old_state"] = before.GetValueOrDefault("status") ?? "unknown",
            ["state"] = before.GetValueOrDefault("state"),
            ["error"] = $"Modern StartupTask '{itemName}' was not found in AppModel startup state."
        };
    }

    // The "as int?" cast turns any state that is not a boxed int into null, which the next check
    // refuses.
    var state = before.GetValueOrDefault("state") as int?;
    if (!state.HasValue) {
        return new Dictionary<string, object> {
            ["success"] = false,
            ["native_helper"] = true,
            ["item"] = itemName,
            ["source"] = "modern_startup_task",
            ["old_state"] = before.GetValueOrDefault("status") ?? "unknown",
            ["state"] = before.GetValueOrDefault("state"),
            ["error"] = $"Modern StartupTask '{itemName}' has unknown state and cannot be safely changed."
        };
    }

    // States 3 and 4 are refused before any write, with the policy-controlled message.
    if (state.Value == 3 || state.Value == 4) {
        return new Dictionary<string, object> {
            ["success"] = false,
            ["native_helper"] = true,
            ["item"] = itemName,
            ["source"] = "modern_startup_task",
            ["old_state"] = before.GetValueOrDefault("status") ?? "unknown",
            ["state"] = state,
            ["error"] = $"Modern StartupTask '{itemName}' is policy-controlled and cannot be changed by SylaNor."
        };
    }

    var expected = enable ? "enabled" : "disabled";
    // An exception from the apply step becomes a failure map that still carries the state from
    // before the change.
    try {
        ApplyAppModelStartupTaskState(identity.Item1, identity.Item2, enable);
    } catch (Exception ex) {
        return new Dictionary<string, object> {
            ["success"] = false,
            ["native_helper"] = true,
            ["item"] = itemName,
            ["source"] = "modern_startup_task",
            ["old_state"] = before.GetValueOrDefault("status") ?? "unknown",
            ["state"] = before.GetValueOrDefault("state"),
            ["error"] = $"Failed to update modern StartupTask state for '{itemName}': {ex.Message}"
        };
    }

    var after = new Dictionary<string, object>();
    // Reads at most five snapshots and stops at the first whose status equals the expected word
    // without regard to case. The 100 ms sleep also runs after the fifth miss, so the worst case
    // waits about 500 ms.
    for (var i = 0; i < 5; i++) {
        after = ReadAppModelStartupTaskSnapshot(identity.Item1, identity.Item2);
        if (string.Equals(Convert.ToString(after.GetValueOrDefault("status")), expected, StringComparison.OrdinalIgnoreCase)) { break; }
        Thread.Sleep(100);
    }

    // A missing or null status is reported as "unknown", which never equals "enabled" or
    // "disabled".
    var postState = Convert.ToString(after.GetValueOrDefault("status")) ?? "unknown";
    if (!string.Equals(postState, expected, StringComparison.OrdinalIgnoreCase)) {
        return new Dictionary<string, object> {
            ["success"] = false,
            ["native_helper"] = true,
            ["item"] = itemName,
            ["source"] = "modern_startup_task",
            ["old_state"] = before.GetValueOrDefault("status") ?? "unknown",
            ["new_state"] = postState,
            ["post_state"] = postState,
            ["post_state_verified"] = false,
            ["expected_status"] = expected,
            ["state"] = after.GetValueOrDefault("state"),
            ["user_enabled_startup_once"] = after.GetValueOrDefault("user_enabled_startup_once"),
            ["request_accepted"] = true,
            ["error"] = $"Modern StartupTask request ran, but {itemName} did not verify as {expected}; current state is {postState}."
        };
    }

    // On success, "state" and "user_enabled_startup_once" come from the last snapshot polled, not
    // from the one read before the change.
    return Succeed(new Dictionary<string, object> {
        ["item"] = itemName,
        ["source"] = "modern_startup_task",
        ["old_state"] = before.GetValueOrDefault("status") ?? "unknown",
        ["new_state"] = expected,
        ["post_state"] = postState,
        ["post_state_verified"] = true,
        ["expected_status"] = expected,
        ["state"] = after.GetValueOrDefault("state"),
        ["user_enabled_startup_once"] = after.GetValueOrDefault("user_enabled_startup_once"),
        ["request_accepted"] = true
    });
}
}
