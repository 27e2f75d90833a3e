/*
 * Builds one inventory of uninstallable apps from registry uninstall keys and from packaged-app
 * listings fetched through PowerShell, keyed by a hashed app id, and classifies each entry for an
 * uninstall workflow. BuildAppsById reads the registry first and then three packaged-app sources,
 * and every entry gets its app_id from BuildAppId and its block and risk fields from
 * SetUninstallerFields. SerializeForList turns an entry into a list row, FindCurrentAppByIdentity
 * finds a saved app again in a fresh inventory, and ValidateSilentRequest screens the uninstall
 * command. Entries are plain string-keyed dictionaries, so their key names are the contract
 * between these methods.
 */
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Text.Json;
using Microsoft.Win32;

internal partial class Program {
  /// <summary>
  /// Returns every app keyed by app_id, compared case-insensitively. Duplicate ids go through
  /// TryAdd, so the first entry added wins: registry entries come before packaged apps, and
  /// current-user packages come before all-user and provisioned ones.
  /// </summary>
  internal static Dictionary<string, Dictionary<string, object?>> BuildAppsById() {
    var apps = new Dictionary<string, Dictionary<string, object?>>(StringComparer.OrdinalIgnoreCase);
    foreach (var hive in GetUninstallLocations()) {
      // A location that cannot be opened returns null and is skipped, so a missing hive or view
      // only shrinks the inventory.
      using var root = OpenOmniReg(hive.Hive, hive.View, hive.SubKey, false, false);
      if (root is null) continue;
      foreach (var subKeyName in root.GetSubKeyNames()) {
        using var key = root.OpenSubKey(subKeyName);
        if (key is null) continue;
        var rawDisplayName = RegistryString(key, "DisplayName", "").Trim();
        var installLocation = RegistryString(key, "InstallLocation", "");
        var missingDisplayName = string.IsNullOrWhiteSpace(rawDisplayName);
        // Fallback order is subkey name, then the last folder of InstallLocation, then a fixed
        // label. Trailing separators are trimmed first, because Path.GetFileName of "C:\Apps\Foo\"
        // returns an empty string, while "C:\Apps\Foo" gives "Foo".
        var fallbackName = !string.IsNullOrWhiteSpace(subKeyName) ? subKeyName : !string.IsNullOrWhiteSpace(installLocation) ? Path.GetFileName(installLocation.TrimEnd('\\', '/')) : "Unnamed uninstall entry";
        var name = missingDisplayName ? fallbackName : rawDisplayName;
        var entry = new Dictionary<string, object?> {
          ["backend"] = "registry",
          ["registry_hive"] = hive.HiveName,
          ["registry_view"] = string.IsNullOrWhiteSpace(hive.RegistryViewName) ? hive.HiveName : hive.RegistryViewName,
          ["registry_key_name"] = subKeyName,
          ["registry_path"] = $"{hive.HiveName}\\{hive.RegistryPathSubKey}\\{subKeyName}",
          ["user_sid"] = hive.UserSid,
          ["user_profile"] = hive.UserProfile,
          ["current_user_context"] = hive.CurrentUserContext,
          ["name"] = name,
          ["publisher"] = RegistryString(key, "Publisher", "Unknown"),
          ["version"] = RegistryString(key, "DisplayVersion", ""),
          ["install_date"] = RegistryString(key, "InstallDate", ""),
          ["install_location"] = installLocation,
          ["uninstall_string"] = RegistryString(key, "UninstallString", ""),
          ["quiet_uninstall_string"] = RegistryString(key, "QuietUninstallString", ""),
          ["modify_path"] = RegistryString(key, "ModifyPath", ""),
          ["windows_installer"] = RegistryDword(key, "WindowsInstaller") != 0,
          ["system_component"] = RegistryDword(key, "SystemComponent") != 0,
          ["no_remove"] = RegistryDword(key, "NoRemove") != 0,
          ["estimated_size_kb"] = RegistryDword(key, "EstimatedSize"),
          ["display_name_missing"] = missingDisplayName,
          ["orphaned_entry"] = missingDisplayName,
        };
        // The id must be computed after every field above is set, because BuildAppId hashes
        // backend, registry_path, name, publisher and uninstall_string. A change to any of these
        // in the registry gives the app a new id.
        entry["app_id"] = BuildAppId(entry);
        SetUninstallerFields(entry);
        apps.TryAdd(Convert.ToString(entry["app_id"]) ?? "", entry);
      }
    }

    // The packaged list is materialized because it is enumerated twice, first to build the name
    // set and then to add entries. A lazy iterator would run the PowerShell query a second time.
    var appxPackages = GetInstalledAppxPackages().ToList();
    // Full names are trimmed and lower-cased so that the Contains checks in the all-users and
    // provisioned readers match the same normalization.
    var currentUserPackageFullNames = appxPackages
      .Select(entry => Convert.ToString(entry.GetValueOrDefault("package_full_name"))?.Trim().ToLowerInvariant() ?? "")
      .Where(value => !string.IsNullOrWhiteSpace(value))
      .ToHashSet(StringComparer.OrdinalIgnoreCase);
    foreach (var entry in appxPackages) {
      apps.TryAdd(Convert.ToString(entry["app_id"]) ?? "", entry);
    }
    foreach (var entry in GetInstalledAppxPackagesAllUsers(currentUserPackageFullNames)) {
      apps.TryAdd(Convert.ToString(entry["app_id"]) ?? "", entry);
    }
    foreach (var entry in GetProvisionedAppxPackages(currentUserPackageFullNames)) {
      apps.TryAdd(Convert.ToString(entry["app_id"]) ?? "", entry);
    }
    return apps;
  }

  /// <summary>
  /// Yields one current-user packaged-app entry for each row returned by Get-AppxPackage, with
  /// backend "appx".
  /// </summary>
  internal static IEnumerable<Dictionary<string, object?>> GetInstalledAppxPackages() {
    foreach (var row in RunPowerShellJsonRows("Get-AppxPackage | Select-Object Name, PackageFullName, Publisher, Version, InstallLocation, IsFramework, NonRemovable | ConvertTo-Json -Compress -Depth 3")) {
      yield return AppxPackageEntry(row, "appx", JsonString(row, "Name"), JsonString(row, "PackageFullName"));
    }
  }

  internal static IEnumerable<Dictionary<string, object?>> GetInstalledAppxPackagesAllUsers(HashSet<string> currentUserPackageFullNames) {
    // Packages already listed for the current user are skipped, so an all-users row only adds
    // packages the current user does not have.
    foreach (var row in RunPowerShellJsonRows("Get-AppxPackage -AllUsers | Select-Object Name, PackageFullName, Publisher, Version, InstallLocation, IsFramework, NonRemovable, PackageUserInformation | ConvertTo-Json -Compress -Depth 4")) {
      var packageFullName = JsonString(row, "PackageFullName");
      if (currentUserPackageFullNames.Contains(packageFullName.Trim().ToLowerInvariant())) continue;
      yield return AppxPackageEntry(row, "appx_all_users", JsonString(row, "Name"), packageFullName);
    }
  }

  internal static IEnumerable<Dictionary<string, object?>> GetProvisionedAppxPackages(HashSet<string> currentUserPackageFullNames) {
    // Provisioned packages are compared by PackageName against the same current-user set, so an
    // image package that is also installed for this user appears only once, under "appx".
    foreach (var row in RunPowerShellJsonRows("Get-AppxProvisionedPackage -Online | Select-Object DisplayName, PackageName, PublisherId, Version, InstallLocation | ConvertTo-Json -Compress -Depth 3")) {
      var packageName = JsonString(row, "PackageName");
      if (currentUserPackageFullNames.Contains(packageName.Trim().ToLowerInvariant())) continue;
      yield return AppxPackageEntry(row, "appx_provisioned", JsonString(row, "DisplayName"), packageName);
    }
  }

  // One uninstall entry for a packaged app row of Get-AppxPackage or Get-AppxProvisionedPackage.
  internal static Dictionary<string, object?> AppxPackageEntry(JsonElement row, string backend, string name, string packageFullName) {
    // Only the all-users query selects PackageUserInformation, so entries from the other two
    // sources get an empty user list and a user count of 0.
    var users = GetAppxPackageUsers(row);
    var publisher = JsonString(row, "Publisher");
    var entry = new Dictionary<string, object?> {
      ["backend"] = backend,
      ["name"] = string.IsNullOrWhiteSpace(name) ? packageFullName : name,
      ["publisher"] = string.IsNullOrWhiteSpace(publisher) ? JsonString(row, "PublisherId") : publisher,
      ["version"] = JsonString(row, "Version"),
      ["install_location"] = JsonString(row, "InstallLocation"),
      ["package_full_name"] = packageFullName,
      ["provisioned_package_name"] = backend == "appx_provisioned" ? packageFullName : "",
      ["package_users"] = users,
      ["package_user_count"] = users.Count,
      ["current_user_context"] = backend == "appx",
      ["is_framework"] = string.Equals(JsonString(row, "IsFramework"), "true", StringComparison.OrdinalIgnoreCase),
      ["non_removable"] = string.Equals(JsonString(row, "NonRemovable"), "true", StringComparison.OrdinalIgnoreCase),
    };
    entry["app_id"] = BuildAppId(entry);
    SetUninstallerFields(entry);
    return entry;
  }

  // Text of a JSON property: strings as they are, numbers and booleans as written, null or missing as "".
  internal static string JsonString(JsonElement row, string name) {
    // A non-object row or a missing property returns "" instead of throwing, so callers can read
    // optional columns without checking first.
    if (row.ValueKind != JsonValueKind.Object || !row.TryGetProperty(name, out var value)) return "";
    return value.ValueKind switch {
      JsonValueKind.String => value.GetString() ?? "",
      JsonValueKind.Null or JsonValueKind.Undefined => "",
      _ => value.GetRawText(),
    };
  }

  /// <summary>
  /// Reads the per-user install records of one package row, keeping the SID and install state of
  /// each record.
  /// </summary>
  internal static List<Dictionary<string, object?>> GetAppxPackageUsers(JsonElement row) {
    var users = new List<Dictionary<string, object?>>();
    if (row.ValueKind != JsonValueKind.Object || !row.TryGetProperty("PackageUserInformation", out var packageUserInfo)) return users;
    // PackageUserInformation may be a single object or an array, and both shapes are handled. A
    // single object is wrapped in a one-item list.
    var items = packageUserInfo.ValueKind == JsonValueKind.Array ? packageUserInfo.EnumerateArray().ToList() : new List<JsonElement> { packageUserInfo };
    foreach (var item in items) {
      var userSid = JsonString(item, "UserSecurityId");
      var installState = JsonString(item, "InstallState");
      // A record is kept when at least one of SID or state is present. Records that are not
      // objects give two empty strings and are dropped.
      if (!string.IsNullOrWhiteSpace(userSid) || !string.IsNullOrWhiteSpace(installState)) {
        users.Add(new Dictionary<string, object?> {
          ["user_sid"] = userSid,
          ["install_state"] = installState,
        });
      }
    }
    return users;
  }

  /// <summary>
  /// Sets uninstaller_kind, blocked, blocked_reason and risk_level in place. In each branch the
  /// checks run in order and the first reason that matches is the one reported.
  /// </summary>
  internal static void SetUninstallerFields(Dictionary<string, object?> entry) {
    var backend = (Convert.ToString(entry.GetValueOrDefault("backend")) ?? "").ToLowerInvariant();
    // Matches "appx", "appx_all_users" and "appx_provisioned". Packaged apps that are not blocked
    // are always rated "high" risk.
    if (backend.StartsWith("appx", StringComparison.Ordinal)) {
      var blocked = true;
      var blockedReason = "";
      if (backend == "appx_provisioned") {
        blockedReason = "This packaged app is provisioned for new Windows users. SylaNor reports it but does not remove provisioned packages in the general uninstaller.";
      } else if (Equals(entry.GetValueOrDefault("current_user_context"), false)) {
        blockedReason = "This packaged app belongs to another Windows user or all-user package context. Switch to that Windows user or use a dedicated administrator package workflow.";
      } else if (Equals(entry.GetValueOrDefault("non_removable"), true) || Equals(entry.GetValueOrDefault("is_framework"), true)) {
        blockedReason = "Windows marks this packaged app as protected, framework, or non-removable.";
      } else {
        blocked = false;
      }
      entry["uninstaller_kind"] = "appx";
      entry["blocked"] = blocked;
      entry["blocked_reason"] = blockedReason;
      entry["risk_level"] = blocked ? "blocked" : "high";
      return;
    }

    var name = Convert.ToString(entry["name"]) ?? "";
    var publisher = Convert.ToString(entry["publisher"]) ?? "";
    var installLocation = Convert.ToString(entry["install_location"]) ?? "";
    // Name, publisher and location are lower-cased and joined into one text, so the term checks
    // below match any of the three fields.
    var haystack = $"{name} {publisher} {installLocation}".ToLowerInvariant();
    var blockedReasonRegistry = "";
    // A product code found by RegistryUninstallGuid counts as an uninstaller even when
    // UninstallString is empty, and it also makes the kind "msi".
    var msiProductCode = RegistryUninstallGuid(entry);
    if (Equals(entry.GetValueOrDefault("current_user_context"), false)) {
      blockedReasonRegistry = "This uninstall entry belongs to another Windows user profile. Switch to that Windows account or use a dedicated administrator uninstall workflow.";
    } else if (Equals(entry.GetValueOrDefault("display_name_missing"), true)) {
      blockedReasonRegistry = "Registry uninstall entry is missing DisplayName. SylaNor reports it for inventory awareness but does not automate nameless or orphaned uninstall records.";
    } else if (string.IsNullOrWhiteSpace(Convert.ToString(entry["uninstall_string"])) && string.IsNullOrWhiteSpace(msiProductCode)) {
      blockedReasonRegistry = "No official uninstaller was found.";
    } else if (haystack.Contains("sylanor") || haystack.Contains("quatalio")) {
      blockedReasonRegistry = "SylaNor protects itself from uninstall through AI tools.";
    } else if (Equals(entry["system_component"], true) || Equals(entry["no_remove"], true)) {
      blockedReasonRegistry = "Windows marks this application as protected or non-removable.";
    } else if (BlockedTerms(haystack, ["driver", "chipset", "firmware", "runtime", "redistributable", "visual c++", ".net", "webview2"])) {
      blockedReasonRegistry = "Drivers and shared runtimes are blocked from AI-driven uninstall.";
    } else if (BlockedTerms(haystack, ["antivirus", "anti-virus", "endpoint", "malware", "defender", "firewall", "security", "vpn", "edr", "crowdstrike", "sentinelone", "bitdefender", "norton", "mcafee", "kaspersky", "avast", "avg", "sophos", "eset", "malwarebytes", "trend micro"])) {
      blockedReasonRegistry = "Security and protection software must be uninstalled manually by the user.";
    } else if (publisher.StartsWith("Microsoft", StringComparison.OrdinalIgnoreCase) || name.StartsWith("Microsoft ", StringComparison.OrdinalIgnoreCase)) {
      blockedReasonRegistry = "Microsoft system applications are blocked in the general uninstaller MVP.";
    }
    entry["uninstaller_kind"] = string.IsNullOrWhiteSpace(msiProductCode) ? "exe" : "msi";
    entry["blocked"] = !string.IsNullOrWhiteSpace(blockedReasonRegistry);
    entry["blocked_reason"] = blockedReasonRegistry;
    // Risk levels, in order: blocked, then "high" for an empty publisher or the "Unknown" default,
    // then "medium" when the install location is empty, then "low". For example, publisher "Acme"
    // with no location gives "medium".
    entry["risk_level"] = !string.IsNullOrWhiteSpace(blockedReasonRegistry) ? "blocked" : string.IsNullOrWhiteSpace(publisher) || publisher == "Unknown" ? "high" : string.IsNullOrWhiteSpace(installLocation) ? "medium" : "low";
  }

  // A term matches where it starts a word of the haystack ("eset" blocks "ESET Security", not "Reset Tool").
  internal static bool BlockedTerms(string haystack, string[] terms) {
    // Only the start of the term is anchored, so "runtime" also matches "runtimes". Terms must be
    // lower-case because the haystack is lower-cased.
    return terms.Any(term => Regex.IsMatch(haystack, "(?<![a-z0-9])" + Regex.Escape(term)));
  }

  /// <summary>
  /// Builds the list row for one entry. Keys that one backend never sets get defaults, for example
  /// packaged apps get empty registry fields and registry entries get an empty package user list.
  /// </summary>
  internal static Dictionary<string, object?> SerializeForList(Dictionary<string, object?> entry) {
    // Silent mode is offered when there is a quiet uninstall command or a product code, since an
    // MSI product can be removed without a UI.
    var silentAvailable = !string.IsNullOrWhiteSpace(Convert.ToString(entry.GetValueOrDefault("quiet_uninstall_string"))) || !string.IsNullOrWhiteSpace(RegistryUninstallGuid(entry));
    var modes = silentAvailable ? new List<string> { "interactive", "silent" } : new List<string> { "interactive" };
    return new Dictionary<string, object?> {
      ["app_id"] = entry.GetValueOrDefault("app_id") ?? "",
      ["registry_identity"] = RegistryIdentity(entry),
      ["registry_path"] = entry.GetValueOrDefault("registry_path") ?? "",
      ["registry_hive"] = entry.GetValueOrDefault("registry_hive") ?? "",
      ["registry_view"] = entry.GetValueOrDefault("registry_view") ?? "",
      ["registry_key_name"] = entry.GetValueOrDefault("registry_key_name") ?? "",
      ["user_sid"] = entry.GetValueOrDefault("user_sid") ?? "",
      ["user_profile"] = entry.GetValueOrDefault("user_profile") ?? "",
      ["current_user_context"] = entry.GetValueOrDefault("current_user_context") ?? true,
      ["package_full_name"] = entry.GetValueOrDefault("package_full_name") ?? "",
      ["package_users"] = entry.GetValueOrDefault("package_users") ?? new List<Dictionary<string, object?>>(),
      ["package_user_count"] = entry.GetValueOrDefault("package_user_count") ?? 0,
      ["provisioned_package_name"] = entry.GetValueOrDefault("provisioned_package_name") ?? "",
      ["name"] = entry.GetValueOrDefault("name") ?? "",
      ["publisher"] = entry.GetValueOrDefault("publisher") ?? "Unknown",
      ["version"] = entry.GetValueOrDefault("version") ?? "",
      ["install_date"] = entry.GetValueOrDefault("install_date") ?? "",
      ["install_location"] = entry.GetValueOrDefault("install_location") ?? "",
      ["backend"] = entry.GetValueOrDefault("backend") ?? "registry",
      ["uninstaller_kind"] = entry.GetValueOrDefault("uninstaller_kind") ?? "exe",
      ["silent_uninstall_available"] = silentAvailable,
      ["uninstall_modes_available"] = modes,
      ["risk_level"] = entry.GetValueOrDefault("risk_level") ?? "medium",
      ["blocked"] = entry.GetValueOrDefault("blocked") ?? false,
      ["blocked_reason"] = entry.GetValueOrDefault("blocked_reason") ?? "",
      ["display_name_missing"] = entry.GetValueOrDefault("display_name_missing") ?? false,
      ["orphaned_entry"] = Equals(entry.GetValueOrDefault("orphaned_entry"), true) || Equals(entry.GetValueOrDefault("display_name_missing"), true),
    };
  }

  /// <summary>
  /// The result reports success true while removal_verified is null, meaning the uninstaller launch
  /// was accepted but the app may still be installed.
  /// </summary>
  internal static Dictionary<string, object?> NotVerifiedResult(string appId, Dictionary<string, object?> app) {
    return new Dictionary<string, object?> {
      ["success"] = true,
      ["app_id"] = appId,
      ["app"] = app,
      ["state"] = "not confirmed removal",
      ["status"] = "not_checked",
      ["removal_verified"] = null,
      ["message"] = "The official uninstaller was launched or requested, but removal has not been verified yet.",
    };
  }

  internal static List<Dictionary<string, object?>> GetChildProcesses(int parentPid) {
    // A pid of zero or below returns an empty list without starting PowerShell. The pid is an int,
    // so only digits go into the filter text.
    if (parentPid <= 0) return [];
    var script = $"Get-CimInstance Win32_Process -Filter \"ParentProcessId = {parentPid}\" -ErrorAction SilentlyContinue |\n    Select-Object ProcessId, Name, ExecutablePath, CommandLine |\n    ConvertTo-Json -Compress -Depth 3";
    var rows = RunPowerShellJsonRows(script);
    var processes = new List<Dictionary<string, object?>>();
    foreach (var row in rows) {
      // If ProcessId is missing or cannot be parsed, the child is still listed, with pid 0.
      _ = int.TryParse(JsonString(row, "ProcessId"), out var childPid);
      processes.Add(new Dictionary<string, object?> {
        ["pid"] = childPid,
        ["name"] = JsonString(row, "Name"),
        ["executable_path"] = JsonString(row, "ExecutablePath"),
        ["command_line"] = JsonString(row, "CommandLine"),
      });
    }
    return processes;
  }

  internal static Dictionary<string, object?>? FindCurrentAppByIdentity(
    Dictionary<string, Dictionary<string, object?>> apps,
    string appId,
    JsonElement payload) {
    // Turns the request payload into a snapshot with BuildAppSnapshotForVerification and searches
    // with that snapshot.
    return FindCurrentAppByIdentity(apps, appId, BuildAppSnapshotForVerification(payload, appId));
  }

  internal static Dictionary<string, object?>? FindCurrentAppByIdentity(
    Dictionary<string, Dictionary<string, object?>> apps,
    string appId,
    Dictionary<string, object?> app) {
    // An exact id match wins outright. Ids change when hashed fields change, so the loop below
    // falls back to stable identity fields.
    if (apps.TryGetValue(appId, out var exact)) return exact;

    var registryIdentity = StringValue(app, "registry_identity").ToLowerInvariant();
    var registryPath = StringValue(app, "registry_path").ToLowerInvariant();
    var registryHive = StringValue(app, "registry_hive").ToLowerInvariant();
    var registryKeyName = StringValue(app, "registry_key_name").ToLowerInvariant();
    var packageFullName = StringValue(app, "package_full_name").Trim().ToLowerInvariant();
    var name = StringValue(app, "name").Trim().ToLowerInvariant();
    var publisher = StringValue(app, "publisher").Trim().ToLowerInvariant();
    var installLocation = StringValue(app, "install_location").Trim().ToLowerInvariant();

    // Each candidate is tested in turn, strongest key first: package full name, then registry
    // identity, then registry path, then hive plus key name, then name. The first candidate that
    // matches any key is returned.
    foreach (var candidate in apps.Values) {
      // A candidate of the wrong backend or user context is skipped before any key is compared.
      if (!EntryMatchesSnapshotKind(candidate, app)) continue;

      if (!string.IsNullOrWhiteSpace(packageFullName) &&
          string.Equals(Convert.ToString(candidate.GetValueOrDefault("package_full_name"))?.Trim().ToLowerInvariant(), packageFullName, StringComparison.Ordinal)) {
        return candidate;
      }
      if (!string.IsNullOrWhiteSpace(registryIdentity) && RegistryIdentity(candidate) == registryIdentity) return candidate;
      if (!string.IsNullOrWhiteSpace(registryPath) && string.Equals(Convert.ToString(candidate.GetValueOrDefault("registry_path"))?.ToLowerInvariant(), registryPath, StringComparison.Ordinal)) return candidate;
      if (!string.IsNullOrWhiteSpace(registryHive) && !string.IsNullOrWhiteSpace(registryKeyName) &&
          string.Equals(Convert.ToString(candidate.GetValueOrDefault("registry_hive"))?.ToLowerInvariant(), registryHive, StringComparison.Ordinal) &&
          string.Equals(Convert.ToString(candidate.GetValueOrDefault("registry_key_name"))?.ToLowerInvariant(), registryKeyName, StringComparison.Ordinal)) {
        return candidate;
      }

      if (!string.IsNullOrWhiteSpace(name)) {
        var candidateName = (Convert.ToString(candidate.GetValueOrDefault("name")) ?? "").Trim().ToLowerInvariant();
        // A name mismatch skips this candidate, and so does a mismatch on publisher or location,
        // but only when the snapshot has a value for them. An empty publisher or location in the
        // snapshot matches any candidate.
        if (!string.Equals(candidateName, name, StringComparison.Ordinal)) continue;
        if (!string.IsNullOrWhiteSpace(publisher)) {
          var candidatePublisher = (Convert.ToString(candidate.GetValueOrDefault("publisher")) ?? "").Trim().ToLowerInvariant();
          if (!string.Equals(candidatePublisher, publisher, StringComparison.Ordinal)) continue;
        }
        if (!string.IsNullOrWhiteSpace(installLocation)) {
          var candidateInstallLocation = (Convert.ToString(candidate.GetValueOrDefault("install_location")) ?? "").Trim().ToLowerInvariant();
          if (!string.Equals(candidateInstallLocation, installLocation, StringComparison.Ordinal)) continue;
        }
        return candidate;
      }
    }
    // Null means no candidate matched any key.
    return null;
  }

  /// <summary>
  /// Rules: a current-user snapshot (flag missing or true) rejects other-user candidates, an "appx"
  /// snapshot needs an "appx" candidate, and "appx_all_users" or "appx_provisioned" needs the same
  /// backend. A registry or empty backend accepts any candidate, for example an "appx" entry.
  /// </summary>
  internal static bool EntryMatchesSnapshotKind(Dictionary<string, object?> entry, Dictionary<string, object?> snapshot) {
    var snapshotBackend = StringValue(snapshot, "backend").Trim().ToLowerInvariant();
    var candidateBackend = (Convert.ToString(entry.GetValueOrDefault("backend")) ?? "").Trim().ToLowerInvariant();
    var snapshotCurrentUser = !Equals(snapshot.GetValueOrDefault("current_user_context"), false);
    var candidateCurrentUser = !Equals(entry.GetValueOrDefault("current_user_context"), false);
    if (snapshotCurrentUser && !candidateCurrentUser) return false;
    if (snapshotBackend == "appx" && candidateBackend != "appx") return false;
    if (snapshotBackend.StartsWith("appx_", StringComparison.Ordinal) && candidateBackend != snapshotBackend) return false;
    return true;
  }

  internal static string StringValue(Dictionary<string, object?> snapshot, string key) {
    // A missing or null value reads as "".
    return Convert.ToString(snapshot.GetValueOrDefault(key)) ?? "";
  }

  /// <summary>
  /// Returns whether the entry's uninstall route may run and, if not, why. Packaged apps only need
  /// a package full name, and an "msi" entry with a product code is allowed without checking any
  /// command text.
  /// </summary>
  internal static (bool Allowed, string Reason) ValidateSilentRequest(Dictionary<string, object?> entry, bool preferSilent = false) {
    if (Equals(entry.GetValueOrDefault("uninstaller_kind"), "appx")) {
      return string.IsNullOrWhiteSpace(Convert.ToString(entry.GetValueOrDefault("package_full_name")))
        ? (false, "Windows packaged app identity is missing.")
        : (true, "");
    }
    var msiProductCode = RegistryUninstallGuid(entry);
    if (Equals(entry.GetValueOrDefault("uninstaller_kind"), "msi") && !string.IsNullOrWhiteSpace(msiProductCode)) {
      return (true, "");
    }
    var quietValue = (Convert.ToString(entry.GetValueOrDefault("quiet_uninstall_string")) ?? "").Trim();
    // The quiet command is used only when the caller prefers silent and one exists. Otherwise the
    // normal uninstall string is checked.
    var value = preferSilent && !string.IsNullOrWhiteSpace(quietValue)
      ? quietValue
      : (Convert.ToString(entry.GetValueOrDefault("uninstall_string")) ?? "").Trim();
    if (string.IsNullOrWhiteSpace(value)) return (false, "No official uninstaller command is available.");
    var lower = value.ToLowerInvariant();
    // Spaces are added at both ends so that word patterns such as " del " also match at the very
    // start or end of the command. For example "del x" becomes " del x ".
    var padded = " " + lower + " ";
    string[] deletionPatterns = [
      "remove-item", " rmdir ", " rd ", " del ", " erase ", " format ", "cipher /w",
    ];
    // Any PowerShell command whose text contains "remove-" is rejected, not only Remove-Item.
    if ((lower.StartsWith("powershell", StringComparison.Ordinal) || lower.StartsWith("pwsh", StringComparison.Ordinal)) && lower.Contains("remove-", StringComparison.Ordinal)) {
      return (false, "PowerShell deletion-style uninstall commands are blocked.");
    }
    if (
      lower.StartsWith("cmd /c del", StringComparison.Ordinal) ||
      lower.StartsWith("cmd.exe /c del", StringComparison.Ordinal) ||
      lower.StartsWith("cmd /c rd", StringComparison.Ordinal) ||
      lower.StartsWith("cmd.exe /c rd", StringComparison.Ordinal)
    ) {
      return (false, "Raw deletion uninstall commands are blocked.");
    }
    if (deletionPatterns.Any(pattern => padded.Contains(pattern, StringComparison.Ordinal))) {
      return (false, "Deletion-style uninstall commands are blocked.");
    }
    return (true, "");
  }

  /// <summary>
  /// App ids are a prefix plus the first 24 hex digits (12 bytes) of a SHA-256 hash of "|"-joined
  /// fields, so they stay the same across runs only while those fields stay the same.
  /// </summary>
  internal static string BuildAppId(Dictionary<string, object?> entry) {
    var backend = (Convert.ToString(entry.GetValueOrDefault("backend")) ?? "").ToLowerInvariant();
    if (backend.StartsWith("appx", StringComparison.Ordinal)) {
      var packageFullName = Convert.ToString(entry.GetValueOrDefault("package_full_name")) ?? "";
      var raw = string.Join("|", new[] {
        backend,
        packageFullName,
        Convert.ToString(entry.GetValueOrDefault("user_sid")) ?? "",
        Convert.ToString(entry.GetValueOrDefault("provisioned_package_name")) ?? "",
      });
      var digest = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(raw));
      // All-users and provisioned entries keep their backend as the prefix. Any other packaged
      // backend gets the "appx" prefix.
      var prefix = (backend == "appx_all_users" || backend == "appx_provisioned") ? backend : "appx";
      return prefix + ":" + Convert.ToHexString(digest).ToLowerInvariant()[..24];
    }
    // The registry branch reads keys with the indexer, which throws on a missing key, so callers
    // must set all five fields before calling.
    var rawFallback = string.Join("|", new[] {
      Convert.ToString(entry["backend"]) ?? "",
      Convert.ToString(entry["registry_path"]) ?? "",
      Convert.ToString(entry["name"]) ?? "",
      Convert.ToString(entry["publisher"]) ?? "",
      Convert.ToString(entry["uninstall_string"]) ?? "",
    });
    var digestFallback = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(rawFallback));
    return "registry:" + Convert.ToHexString(digestFallback).ToLowerInvariant()[..24];
  }
}
