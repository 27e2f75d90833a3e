using System.Reflection;
using Xunit;

public sealed class UpdaterTests : IDisposable
{
    private static readonly Type Updater = Assembly.Load("sylanor-updater").GetType("Program", throwOnError: true)!;
    private readonly string _root = Directory.CreateTempSubdirectory("sylanor-updater-tests-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private static object? Call(string method, params object?[] args)
    {
        try
        {
            return Updater.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args);
        }
        catch (TargetInvocationException exc)
        {
            throw exc.InnerException!;
        }
    }

    private string Write(string relative, string text = "x")
    {
        var path = Path.Combine(_root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void Main_refuses_to_run_off_windows()
    {
        var error = new StringWriter();
        var previous = Console.Error;
        Console.SetError(error);
        try
        {
            var exitCode = Call("Main", (object)new[] { "update.zip", _root, "SylaNor.exe", "pending.json" });
            Assert.Equal(1, exitCode);
        }
        finally
        {
            Console.SetError(previous);
        }
        Assert.Equal("SylaNor updater is Windows-only.", error.ToString().Trim());
    }

    [Fact]
    public void CopyAppUpdate_overwrites_app_files_but_keeps_data_and_portable_flag()
    {
        Write("new/SylaNor.exe", "v2");
        Write("new/data/settings.json", "shipped");
        Write("new/portable.flag", "shipped");
        Write("new/resources/portable.flag", "nested");
        Write("app/SylaNor.exe", "v1");
        Write("app/data/settings.json", "user");
        Write("app/portable.flag", "user");

        Call("CopyAppUpdate", Path.Combine(_root, "new"), Path.Combine(_root, "app"));

        Assert.Equal("v2", File.ReadAllText(Path.Combine(_root, "app/SylaNor.exe")));
        Assert.Equal("user", File.ReadAllText(Path.Combine(_root, "app/data/settings.json")));
        Assert.Equal("user", File.ReadAllText(Path.Combine(_root, "app/portable.flag")));
        Assert.Equal("nested", File.ReadAllText(Path.Combine(_root, "app/resources/portable.flag")));
    }

    [Fact]
    public void VerifyUpdate_needs_the_app_exe_and_the_backend_service()
    {
        var exception = Assert.Throws<InvalidOperationException>(() => Call("VerifyUpdate", _root, "SylaNor.exe"));
        Assert.Equal("SylaNor.exe missing after update.", exception.Message);

        Write("SylaNor.exe");
        exception = Assert.Throws<InvalidOperationException>(() => Call("VerifyUpdate", _root, "SylaNor.exe"));
        Assert.Equal("Backend service missing after update.", exception.Message);

        Write("resources/sylanor_service/sylanor_service.exe");
        Call("VerifyUpdate", _root, "SylaNor.exe");
    }

    [Fact]
    public void CleanBackendLayout_removes_the_old_service_and_crash_backend()
    {
        var oldService = Write("resources/sylanor_service.exe");
        Write("resources/crash_backend/backend.exe");
        var newService = Write("resources/sylanor_service/sylanor_service.exe");

        Call("CleanBackendLayout", _root);

        Assert.False(File.Exists(oldService));
        Assert.False(Directory.Exists(Path.Combine(_root, "resources/crash_backend")));
        Assert.True(File.Exists(newService));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void CleanupUpdateFiles_removes_update_files_and_only_an_owned_extract_folder(bool ownsExtractDir)
    {
        var zip = Write("update.zip");
        var pending = Write("pending.json");
        var lockFile = Write("app/data/updater.lock");
        var extractDir = Path.GetDirectoryName(Write("extract/SylaNor.exe"))!;

        Call("CleanupUpdateFiles", zip, pending, lockFile, extractDir, ownsExtractDir);

        Assert.False(File.Exists(zip));
        Assert.False(File.Exists(pending));
        Assert.False(File.Exists(lockFile));
        Assert.Equal(!ownsExtractDir, Directory.Exists(extractDir));
    }
}
