using System.Text.Json;
using Microsoft.Win32;

internal partial class Program
{
    // Build one task dict from a scheduled task object.
    internal static Dictionary<string, object?> BuildTaskDict(dynamic task, bool startupTriggered)
    {
        string taskUri     = Convert.ToString(task.Path) ?? "";
        string displayName = Convert.ToString(task.Name);
        if (displayName == null)
        {
            displayName = taskUri.Trim('\\');
        }
        int state       = SafeInt(() => task.State);
        string status   = StateName(state);
        string actions  = TaskActions(task);
        string triggers = TriggerTypes(task);

        return new Dictionary<string, object?>
        {
            ["task_uri"]          = taskUri,
            ["name"]              = taskUri,
            ["display_name"]      = displayName,
            ["task_name"]         = displayName,
            ["task_path"]         = TaskFolder(taskUri),
            ["enabled"]           = StateEnabled(status),
            ["status"]            = status,
            ["state"]             = state,
            ["state_known"]       = status != "unknown",
            ["description"]       = SafeString(() => task.Definition.RegistrationInfo.Description),
            ["author"]            = SafeString(() => task.Definition.RegistrationInfo.Author),
            ["hidden"]            = SafeBool(() => task.Definition.Settings.Hidden),
            ["last_run_time"]     = SafeString(() => task.LastRunTime),
            ["next_run_time"]     = SafeString(() => task.NextRunTime),
            ["last_task_result"]  = SafeInt(() => task.LastTaskResult),
            ["actions"]           = actions,
            ["command"]           = Truncate(actions, 200),
            ["trigger_types"]     = triggers,
            ["startup_triggered"] = startupTriggered,
            ["source"]            = "scheduled_task"
        };
    }
}
