using Microsoft.Win32;
using Xunit;

public sealed class UninstallTests : RegistryTestBase
{
    private const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    private const string SyncProductCode = "{6F1D2C3B-1A2B-4C5D-8E9F-0A1B2C3D4E5F}";

    private static void SeedApp(RegistryHive hive, string keyName, params (string Name, object Value)[] values)
    {
        foreach (var (name, value) in values)
        {
            Seed(hive, Uninstall + "\\" + keyName, name, value, value is int ? RegistryValueKind.DWord : RegistryValueKind.String);
        }
    }

    private static void SeedApps()
    {
        SeedApp(RegistryHive.LocalMachine, "OrbitNotes", ("DisplayName", "Orbit Notes"), ("Publisher", "Orbit Software"),
            ("InstallLocation", @"C:\Program Files\Orbit Notes"), ("UninstallString", @"""C:\Program Files\Orbit Notes\uninstall.exe"""));
        SeedApp(RegistryHive.LocalMachine, "Teams", ("DisplayName", "Teams Machine-Wide Installer"), ("Publisher", "Microsoft Corporation"),
            ("UninstallString", @"C:\Teams\uninstall.exe"));
        SeedApp(RegistryHive.LocalMachine, "Orphan", ("UninstallString", @"C:\Orphan\uninstall.exe"));
        SeedApp(RegistryHive.LocalMachine, "TinyTool", ("DisplayName", "Tiny Tool"), ("UninstallString", @"C:\Tiny\uninstall.exe"));
        SeedApp(RegistryHive.CurrentUser, SyncProductCode, ("DisplayName", "Orbit Sync"), ("Publisher", "Orbit Software"),
            ("WindowsInstaller", 1), ("UninstallString", "MsiExec.exe /X" + SyncProductCode));
    }

    private static List<Dictionary<string, object?>> Apps(string payload) =>
        Items(Program.GetUninstallInventory(Payload(payload))["apps"]);

    private static string AppId(string name) =>
        (string)Apps("""{"include_blocked": true, "include_high_risk": true}""").Single(app => Equals(app["name"], name))["app_id"]!;

    [Fact]
    public void UninstallList_returns_hides_and_blocks_by_its_flags()
    {
        SeedApps();

        var result = Program.GetUninstallInventory(Payload("{}"));
        var everything = Apps("""{"include_blocked": true, "include_high_risk": true}""");

        Assert.Equal(true, result["success"]);
        Assert.Equal(["Orbit Notes", "Orbit Sync"], Items(result["apps"]).Select(app => app["name"]));
        Assert.Equal(2, result["blocked_count"]);
        Assert.Equal(1, result["hidden_high_risk_count"]);
        Assert.Equal(["Orbit Notes", "Orbit Sync", "Orphan", "Teams Machine-Wide Installer", "Tiny Tool"], everything.Select(app => app["name"]));
        Assert.Equal("Microsoft system applications are blocked in the general uninstaller MVP.", everything[3]["blocked_reason"]);
        Assert.Equal(true, everything[2]["orphaned_entry"]);
        Assert.Equal(["high", "Unknown"], [everything[4]["risk_level"], everything[4]["publisher"]]);
        Assert.Equal("msi", everything[1]["uninstaller_kind"]);
        Assert.Equal(["Orbit Notes", "Orbit Sync", "Orphan", "Teams Machine-Wide Installer"], Apps("""{"include_blocked": true}""").Select(app => app["name"]));
        Assert.Equal(["Orbit Notes", "Orbit Sync", "Tiny Tool"], Apps("""{"include_high_risk": true}""").Select(app => app["name"]));
        Assert.Equal(["Tiny Tool"], Apps("""{"search": "tiny", "include_high_risk": true}""").Select(app => app["name"]));
        Assert.Empty(Apps("""{"search": "tiny"}"""));
    }

    [Fact]
    public void Packaged_app_rows_are_read_while_powershell_writes_much_error_output()
    {
        var powershell = Path.Combine(Root, "System32", "WindowsPowerShell", "v1.0", "powershell.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(powershell)!);
        File.WriteAllText(powershell, "#!/bin/sh\nhead -c 200000 /dev/zero >&2\necho '[{\"Name\":\"Orbit.Paint\"}]'\n");
        File.SetUnixFileMode(powershell, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Environment.SetEnvironmentVariable("SystemRoot", Root);
        try
        {
            var rows = Task.Run(() => Program.RunPowerShellJsonRows("Get-AppxPackage"));

            Assert.True(rows.Wait(TimeSpan.FromSeconds(10)), "RunPowerShellJsonRows did not return.");
            Assert.Equal("Orbit.Paint", Program.JsonString(rows.Result.Single(), "Name"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("SystemRoot", null);
        }
    }

    [Fact]
    public void UninstallVerify_answers_still_installed_or_removed_with_its_leftovers()
    {
        SeedApps();
        var leftoverFolder = Directory.CreateDirectory(Path.Combine(Root, "Gone App")).FullName;

        var present = Program.VerifyUninstallCompletion(Payload($$"""{"app_id": "{{AppId("Orbit Notes")}}"}"""));
        var removed = Program.VerifyUninstallCompletion(Payload(System.Text.Json.JsonSerializer.Serialize(new
        {
            app_id = "registry:0123456789abcdef01234567",
            app = new { name = "Gone App", publisher = "Gone Inc", install_location = leftoverFolder },
        })));

        Assert.Equal("still_installed", present["status"]);
        Assert.Equal(false, present["removal_verified"]);
        Assert.Equal("removed", removed["status"]);
        Assert.Equal(true, removed["removal_verified"]);
        var leftovers = (Dictionary<string, object?>)removed["leftover_scan"]!;
        Assert.Equal("leftovers_found", leftovers["status"]);
        Assert.Equal(leftoverFolder, ((Dictionary<string, object?>[])leftovers["items"]!).Single()["path"]);
    }

    [Fact]
    public void UninstallLaunch_reaches_the_official_uninstaller_and_refuses_what_it_must()
    {
        SeedApps();

        var launched = Program.LaunchUninstall(Payload($$"""{"app_id": "{{AppId("Orbit Sync")}}", "prefer_silent": true}"""));
        var blocked = Program.LaunchUninstall(Payload($$"""{"app_id": "{{AppId("Teams Machine-Wide Installer")}}"}"""));
        var unknown = Program.LaunchUninstall(Payload("""{"app_id": "registry:0123456789abcdef01234567"}"""));
        var missing = Program.LaunchUninstall(Payload("{}"));

        Assert.Equal(false, launched["success"]);
        Assert.StartsWith("Windows refused to open the official uninstaller: ", (string)launched["error"]!);
        Assert.Equal("Uninstall is blocked for this app: Microsoft system applications are blocked in the general uninstaller MVP.", blocked["error"]);
        Assert.Equal("App ID was not found. Refresh the uninstall inventory.", unknown["error"]);
        Assert.Equal("app_id is required.", missing["error"]);
    }

    private static Dictionary<string, object?> Entry(string name, string publisher = "Acme", string uninstall = @"C:\Acme\uninstall.exe") => new()
    {
        ["backend"] = "registry",
        ["name"] = name,
        ["publisher"] = publisher,
        ["install_location"] = @"C:\Acme",
        ["uninstall_string"] = uninstall,
        ["system_component"] = false,
        ["no_remove"] = false,
    };

    [Theory]
    [InlineData("other_user", "This uninstall entry belongs to another Windows user profile. Switch to that Windows account or use a dedicated administrator uninstall workflow.")]
    [InlineData("nameless", "Registry uninstall entry is missing DisplayName. SylaNor reports it for inventory awareness but does not automate nameless or orphaned uninstall records.")]
    [InlineData("no_uninstaller", "No official uninstaller was found.")]
    [InlineData("sylanor", "SylaNor protects itself from uninstall through AI tools.")]
    [InlineData("system_component", "Windows marks this application as protected or non-removable.")]
    [InlineData("runtime", "Drivers and shared runtimes are blocked from AI-driven uninstall.")]
    [InlineData("security", "Security and protection software must be uninstalled manually by the user.")]
    [InlineData("microsoft", "Microsoft system applications are blocked in the general uninstaller MVP.")]
    [InlineData("appx_provisioned", "This packaged app is provisioned for new Windows users. SylaNor reports it but does not remove provisioned packages in the general uninstaller.")]
    [InlineData("appx_other_user", "This packaged app belongs to another Windows user or all-user package context. Switch to that Windows user or use a dedicated administrator package workflow.")]
    [InlineData("appx_framework", "Windows marks this packaged app as protected, framework, or non-removable.")]
    [InlineData("reset_tool", "")]
    public void SetUninstallerFields_gives_each_block_reason(string kind, string reason)
    {
        var entry = kind switch
        {
            "other_user" => new Dictionary<string, object?>(Entry("Acme Editor")) { ["current_user_context"] = false },
            "nameless" => new Dictionary<string, object?>(Entry("{ABC}")) { ["display_name_missing"] = true },
            "no_uninstaller" => Entry("Acme Editor", uninstall: ""),
            "sylanor" => Entry("SylaNor"),
            "system_component" => new Dictionary<string, object?>(Entry("Acme Editor")) { ["no_remove"] = true },
            "runtime" => Entry("Acme .NET Runtime 8.0"),
            "security" => Entry("ESET Endpoint Security", "ESET"),
            "microsoft" => Entry("Teams", "Microsoft Corporation"),
            "appx_provisioned" => new Dictionary<string, object?> { ["backend"] = "appx_provisioned" },
            "appx_other_user" => new Dictionary<string, object?> { ["backend"] = "appx_all_users", ["current_user_context"] = false },
            "appx_framework" => new Dictionary<string, object?> { ["backend"] = "appx", ["is_framework"] = true },
            _ => Entry("Reset Tool"),
        };

        Program.SetUninstallerFields(entry);

        Assert.Equal(reason, entry["blocked_reason"]);
        Assert.Equal(reason != "", entry["blocked"]);
    }

    [Theory]
    [InlineData(@"powershell -Command Remove-AppxPackage Acme", false, "PowerShell deletion-style uninstall commands are blocked.")]
    [InlineData(@"cmd /c del /q C:\Acme", false, "Raw deletion uninstall commands are blocked.")]
    [InlineData(@"C:\Acme\uninstall.exe & rmdir /s C:\Acme", false, "Deletion-style uninstall commands are blocked.")]
    [InlineData(@"C:\Acme\uninstall.exe /S", true, "")]
    public void ValidateSilentRequest_refuses_deletion_style_commands(string command, bool allowed, string reason)
    {
        Assert.Equal((allowed, reason), Program.ValidateSilentRequest(Entry("Acme Editor", uninstall: command)));
    }

    [Fact]
    public void ValidateSilentRequest_checks_the_quiet_string_when_silent_is_preferred()
    {
        var entry = new Dictionary<string, object?>(Entry("Acme Editor")) { ["quiet_uninstall_string"] = @"cmd.exe /c rd /s /q C:\Acme" };

        Assert.Equal((true, ""), Program.ValidateSilentRequest(entry));
        Assert.Equal((false, "Raw deletion uninstall commands are blocked."), Program.ValidateSilentRequest(entry, preferSilent: true));
    }

    [Theory]
    [InlineData(true, SyncProductCode, @"C:\Acme\uninstall.exe", SyncProductCode)]
    [InlineData(false, "AcmeEditor", "MsiExec.exe /I" + SyncProductCode, SyncProductCode)]
    [InlineData(false, "AcmeEditor", @"C:\Acme\uninstall.exe " + SyncProductCode, "")]
    public void RegistryUninstallGuid_finds_the_msi_product_code(bool windowsInstaller, string keyName, string uninstall, string productCode)
    {
        var entry = new Dictionary<string, object?>(Entry("Acme Editor", uninstall: uninstall))
        {
            ["windows_installer"] = windowsInstaller,
            ["registry_key_name"] = keyName,
        };

        Assert.Equal(productCode, Program.RegistryUninstallGuid(entry));
    }

    [Fact]
    public void FindCurrentAppByIdentity_follows_an_app_whose_id_changed()
    {
        var current = new Dictionary<string, object?>(Entry("Acme Editor")) { ["registry_path"] = @"HKLM64\SOFTWARE\Uninstall\AcmeEditor" };
        var otherUser = new Dictionary<string, object?>(Entry("Acme Viewer")) { ["current_user_context"] = false };
        var apps = new Dictionary<string, Dictionary<string, object?>> { ["registry:new"] = current, ["registry:viewer"] = otherUser };

        Assert.Same(current, Program.FindCurrentAppByIdentity(apps, "registry:old", new Dictionary<string, object?> { ["registry_path"] = @"HKLM64\SOFTWARE\Uninstall\AcmeEditor" }));
        Assert.Same(current, Program.FindCurrentAppByIdentity(apps, "registry:old", new Dictionary<string, object?> { ["name"] = "acme editor", ["publisher"] = "ACME" }));
        Assert.Null(Program.FindCurrentAppByIdentity(apps, "registry:old", new Dictionary<string, object?> { ["name"] = "Acme Editor", ["publisher"] = "Other Co" }));
        Assert.Null(Program.FindCurrentAppByIdentity(apps, "registry:old", new Dictionary<string, object?> { ["name"] = "Acme Viewer" }));
    }
}
