/*
 * Turns a scheduled task, reached late-bound through dynamic COM calls, into a flat string-keyed
 * dictionary. BuildTaskDict reads the path, name and state, then calls TaskActions and
 * TriggerTypes, which walk the task definition's action and trigger collections and summarize each
 * as one string. Property reads go through the SafeCom helpers, and each enumerated action or
 * trigger is released after it is read.
 */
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
            // If Name converts to null, the display name falls back to the URI with its
            // backslashes trimmed from both ends, so "\Folder\Task" becomes "Folder\Task".
            displayName = taskUri.Trim('\\');
        }
        int state       = SafeComInt(() => task.State);
        string status   = ScheduledTaskStateWord(state);
        string actions  = TaskActions(task);
        string triggers = TriggerTypes(task);

        // "name" holds the full URI, while display_name and task_name hold the short name. The
        // enabled flag is derived from the status word, not read separately.
        return new Dictionary<string, object?>
        {
            ["task_uri"]          = taskUri,
            ["name"]              = taskUri,
            ["display_name"]      = displayName,
            ["task_name"]         = displayName,
            ["task_path"]         = TaskFolderPath(taskUri),
            ["enabled"]           = StartupBoolFromStatus(status),
            ["status"]            = status,
            ["state"]             = state,
            ["state_known"]       = status != "unknown",
            ["description"]       = SafeComString(() => task.Definition.RegistrationInfo.Description),
            ["author"]            = SafeComString(() => task.Definition.RegistrationInfo.Author),
            ["hidden"]            = SafeComBool(() => task.Definition.Settings.Hidden),
            ["last_run_time"]     = SafeComString(() => task.LastRunTime),
            ["next_run_time"]     = SafeComString(() => task.NextRunTime),
            ["last_task_result"]  = SafeComInt(() => task.LastTaskResult),
            ["actions"]           = actions,
            ["command"]           = Truncate(actions, 200),
            ["trigger_types"]     = triggers,
            ["startup_triggered"] = startupTriggered,
            ["source"]            = "scheduled_task"
        };
    }

    // Exec actions of a scheduled task as "path arguments", joined by "; ".
    internal static string TaskActions(dynamic task)
    {
        var commands = new List<string>();
        // If enumeration throws, the error is swallowed and any commands gathered before the
        // failure are still returned.
        try
        {
            foreach (var action in task.Definition.Actions)
            {
                // Only type 0 actions are collected. Other actions are skipped but still released.
                // A Path of "C:\a.exe" with empty Arguments yields "C:\a.exe" after Trim.
                if (SafeComInt(() => action.Type) == 0)
                {
                    commands.Add($"{SafeComString(() => action.Path)} {SafeComString(() => action.Arguments)}".Trim());
                }
                ReleaseComObject(action);
            }
        }
        catch
        {
        }
        return string.Join("; ", commands);
    }

    // Trigger kinds of a scheduled task, e.g. "boot/logon" or "daily".
    internal static string TriggerTypes(dynamic task)
    {
        var types = new List<string>();
        try
        {
            foreach (var trigger in task.Definition.Triggers)
            {
                int triggerType = SafeComInt(() => trigger.Type);
                // Types 4 and 5 both map to "monthly". Type 10 and any unlisted type become
                // "other".
                types.Add(triggerType switch
                {
                    0 => "event",
                    1 => "time",
                    2 => "daily",
                    3 => "weekly",
                    4 or 5 => "monthly",
                    6 => "idle",
                    7 => "registration",
                    8 => "boot",
                    9 => "logon",
                    11 => "session_state_change",
                    _ => "other",
                });
                ReleaseComObject(trigger);
            }
        }
        catch
        {
        }
        // Distinct keeps the first-seen order, so triggers boot, logon, boot produce "boot/logon".
        return string.Join("/", types.Distinct());
    }
}
