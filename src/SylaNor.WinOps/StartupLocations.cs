/*
 * Value records naming registry Run keys, with their approval subkeys, and startup folders by
 * hive.
 */
using Microsoft.Win32;

internal readonly record struct RunLocation(RegistryHive Hive, string RunSubKey, string ApprovedSubKey, string Source, string Location);

internal readonly record struct StartupFolderLocation(string Path, RegistryHive Hive);
