using System.Reflection;
using System.Text.Json;
using Xunit;

public sealed class HelperMainTests
{
    [Fact]
    public void Main_answers_its_windows_only_document_off_windows()
    {
        var output = new StringWriter();
        var previous = Console.Out;
        Console.SetOut(output);
        try
        {
            var main = typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!;
            Assert.Equal(1, main.Invoke(null, [new[] { "startup-scan" }]));
        }
        finally
        {
            Console.SetOut(previous);
        }
        using var document = JsonDocument.Parse(output.ToString());
        Assert.False(document.RootElement.GetProperty("success").GetBoolean());
        Assert.Equal("sylanor-winops is Windows-only.", document.RootElement.GetProperty("error").GetString());
    }
}
