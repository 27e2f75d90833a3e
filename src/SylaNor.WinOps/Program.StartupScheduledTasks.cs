/*
 * Recursively walks a Task Scheduler folder tree, adding a dictionary row to the shared list for
 * each task with a boot or logon trigger. Tasks pass through HasStartupTrigger first, and each
 * task and folder COM object is released after use.
 */
using System;
using System.Collections.Generic;

internal partial class Program
{
static void CollectTaskFolder(object folder, List<Dictionary<string, object>> tasks)
{
    // Releasing the folder in finally means the caller gives up ownership, and exceptions still
    // propagate.
    try
    {
        foreach (var task in ((dynamic)folder).GetTasks(1))
        {
            if (!HasStartupTrigger(task))
            {
                ReleaseComObject(task);
                continue;
            }
            string path = Convert.ToString(task.Path) ?? "";
            // A null Name falls back to the path without outer backslashes, so "\A\B" gives "A\B".
            string name = Convert.ToString(task.Name) ?? path.Trim('\\');
            int state = SafeComInt(() => task.State);
            string status = ScheduledTaskStateWord(state);
            string command = TaskActions(task);
            tasks.Add(new Dictionary<string, object> {
                ["name"] = path,
                ["display_name"] = name,
                ["task_name"] = name,
                ["task_path"] = TaskFolderPath(path),
                ["task_uri"] = path,
                ["command"] = Truncate(command, 200),
                ["source"] = "scheduled_task",
                ["enabled"] = StartupBoolFromStatus(status),
                ["status"] = status,
                ["status_source"] = "scheduled_task_state",
                ["state_known"] = status != "unknown",
                ["state"] = state,
                ["trigger_types"] = "boot/logon",
                ["impact"] = InferMechanismImpact(name, command),
            });
            ReleaseComObject(task);
        }
        foreach (var subfolder in ((dynamic)folder).GetFolders(0))
        {
            CollectTaskFolder(subfolder, tasks);
            ReleaseComObject(subfolder);
        }
    }
    finally
    {
        ReleaseComObject(folder);
    }
}

static bool HasStartupTrigger(object task)
{
    try
    {
        foreach (var trigger in ((dynamic)task).Definition.Triggers)
        {
            int triggerType = SafeComInt(() => trigger.Type);
            ReleaseComObject(trigger);
            // Returns on the first match; types 8 and 9 are the ones the rows label "boot/logon".
            if (triggerType == 8 || triggerType == 9)
            {
                return true;
            }
        }
    }
    catch
    {
        // Any COM failure while reading triggers counts as no startup trigger, so the task is
        // skipped.
        return false;
    }
    return false;
}
}
