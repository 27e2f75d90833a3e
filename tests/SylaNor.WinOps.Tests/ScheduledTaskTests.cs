using Xunit;

public sealed class ScheduledTaskTests
{
    private static System.Text.Json.JsonElement Payload(string json) => System.Text.Json.JsonDocument.Parse(json).RootElement;

    [Fact]
    public void ScheduledTasksList_answers_its_own_failure_without_the_task_scheduler()
    {
        var result = Program.ScheduledTasksList(Payload("""{"search": "backup", "include_system": false}"""));

        Assert.Equal(false, result["success"]);
        Assert.Equal("Scheduled task inventory failed: Task Scheduler COM service is unavailable.", result["error"]);
        Assert.Equal(["Task Scheduler COM service is unavailable."], (List<string>)result["scan_warnings"]!);
        Assert.Equal(false, result["include_system"]);
    }

    [Theory]
    [InlineData("""{"action": "run"}""", "task_uri is required.")]
    [InlineData("""{"task_uri": "\\SylaNor\\\\Nightly", "action": "run"}""", "task_uri '\\SylaNor\\\\Nightly' is not a valid scheduled task path such as \\Folder\\TaskName.")]
    [InlineData("""{"task_uri": "\\SylaNor\\Nightly", "action": "restart"}""", "action must be one of: enable, disable, run, stop, create, edit, delete.")]
    [InlineData("""{"task_uri": "\\Microsoft\\Windows\\Defrag\\ScheduledDefrag", "action": "disable"}""", "Refusing to enable, disable, run, stop, create, edit, or delete tasks under \\Microsoft\\Windows.")]
    [InlineData("""{"task_uri": "\\SylaNor\\Nightly", "action": "create", "command": "C:\\Tools\\backup.exe"}""", "allow_advanced must be true before creating, editing, or deleting scheduled tasks.")]
    [InlineData("""{"task_uri": "\\SylaNor\\Nightly", "action": "delete", "allow_advanced": true}""", "confirm_delete must be true before deleting a scheduled task.")]
    [InlineData("""{"task_uri": "\\SylaNor\\Nightly", "action": "create", "allow_advanced": true}""", "command is required to create a scheduled task.")]
    [InlineData("""{"task_uri": "\\SylaNor\\Nightly", "action": "create", "allow_advanced": true, "command": "C:\\Tools\\backup.exe", "trigger_type": "weekly"}""", "trigger_type must be one of: logon, daily, boot.")]
    [InlineData("""{"task_uri": "\\SylaNor\\Nightly", "action": "create", "allow_advanced": true, "command": "C:\\Tools\\backup.exe", "trigger_type": "daily", "start_time": "25:00"}""", "start_time must be a 24-hour time such as 09:00, not '25:00'.")]
    [InlineData("""{"task_uri": "\\SylaNor\\Nightly", "action": "edit", "allow_advanced": true}""", "edit requires command, start_time, or enabled.")]
    public void ScheduledTaskControl_refuses_bad_requests(string payload, string error)
    {
        var result = Program.ScheduledTaskControl(Payload(payload));

        Assert.Equal(false, result["success"]);
        Assert.Equal(error, result["error"]);
    }

    [Fact]
    public void ScheduledTaskControl_answers_task_scheduler_failures_as_results()
    {
        var run = Program.ScheduledTaskControl(Payload("""{"task_uri": "SylaNor/Nightly", "action": "run"}"""));
        var create = Program.ScheduledTaskControl(Payload("""{"task_uri": "\\SylaNor\\Nightly", "action": "create", "allow_advanced": true, "command": "C:\\Tools\\backup.exe", "trigger_type": "daily", "start_time": "7:30"}"""));

        Assert.Equal(false, run["success"]);
        Assert.Equal("\\SylaNor\\Nightly", run["task_uri"]);
        Assert.Equal("Scheduled task run failed for \\SylaNor\\Nightly: Task Scheduler COM service is unavailable.", run["error"]);
        Assert.Equal(false, create["success"]);
        Assert.StartsWith("Could not create scheduled task: schtasks.exe could not be started: ", (string)create["error"]!);
    }
}
