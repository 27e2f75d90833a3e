using System.Text.Json;
using Microsoft.Win32;
using Xunit;

// The tests share one process-wide registry folder setting, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Points the registry stand-in at a fresh temporary folder for each test.
public abstract class RegistryTestBase : IDisposable
{
    protected readonly string Root = Directory.CreateTempSubdirectory("sylanor-winops-tests-").FullName;

    protected RegistryTestBase()
    {
        Environment.SetEnvironmentVariable("SYLANOR_WINOPS_REGISTRY", Path.Combine(Root, "registry"));
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("SYLANOR_WINOPS_REGISTRY", null);
        Directory.Delete(Root, recursive: true);
    }

    protected static void Seed(RegistryHive hive, string subKey, string name, object value, RegistryValueKind kind = RegistryValueKind.String)
    {
        using var key = Program.OpenOmniReg(hive, RegistryView.Registry64, subKey, writable: true, create: true)!;
        key.SetValue(name, value, kind);
    }

    protected static object? Read(RegistryHive hive, string subKey, string name)
    {
        using var key = Program.OpenOmniReg(hive, RegistryView.Registry64, subKey, writable: false);
        return key?.GetValue(name);
    }

    protected static JsonElement Payload(string json) => JsonDocument.Parse(json).RootElement;

    protected static List<Dictionary<string, object?>> Items(object? list) =>
        ((IEnumerable<Dictionary<string, object?>>)list!).ToList();
}
