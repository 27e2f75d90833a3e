/*
 * Two immutable value records hold data: one places a registry key by hive, view and optional user
 * details, the other holds a status report.
 */
using Microsoft.Win32;

/// <summary>
/// Omitted trailing fields default to empty strings, and CurrentUserContext defaults to true unless
/// set.
/// </summary>
internal readonly record struct UninstallLocation(
    RegistryHive Hive,
    RegistryView View,
    string HiveName,
    string SubKey,
    string RegistryPathSubKey,
    string RegistryViewName = "",
    string UserSid = "",
    string UserProfile = "",
    bool CurrentUserContext = true);

/// <summary>
/// A nullable Enabled lets the status say "unknown", apart from true or false.
/// </summary>
internal readonly record struct StartupStatePayload(
    string Status,
    bool? Enabled,
    string Source,
    string Confidence,
    bool EffectiveAutostartWithoutDisabledFlag);
