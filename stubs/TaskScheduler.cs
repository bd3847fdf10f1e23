// Stand-in for the Windows Task Scheduler (Microsoft.Win32.TaskScheduler), only what Program.cs uses.
// A registered task is the file <name>.task in the current directory, one "key=value" a line;
// Run starts the action's program in its working directory and records its process id there.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Microsoft.Win32.TaskScheduler;

public enum TaskCreation { CreateOrUpdate }
public enum TaskLogonType { ServiceAccount }
public abstract class Trigger { }
public class BootTrigger : Trigger { }
public abstract class Action { }
public class RegistrationInfo { public string Description { get; set; } }
public class TaskSettings { public bool DisallowStartIfOnBatteries { get; set; } public TimeSpan ExecutionTimeLimit { get; set; } }

public class ExecAction(string path, string arguments, string workingDirectory) : Action
{
    public readonly string Path = path, Arguments = arguments, WorkingDirectory = workingDirectory;
}

public class TaskDefinition
{
    public RegistrationInfo RegistrationInfo { get; } = new();
    public TaskSettings Settings { get; } = new();
    public List<Trigger> Triggers { get; } = new();
    public List<Action> Actions { get; } = new();
}

public class TaskService : IDisposable
{
    public TaskFolder RootFolder { get; } = new();
    public TaskDefinition NewTask() => new TaskDefinition();
    public Task FindTask(string name) => File.Exists(name + ".task") ? new Task(name + ".task") : null;
    public void Dispose() { }
}

public class TaskFolder
{
    /// <summary>
    /// This stub ignores Settings, the password and the creation type, so ExecutionTimeLimit and
    /// DisallowStartIfOnBatteries have no effect, unlike Task Scheduler, which stores them with the
    /// task.
    /// </summary>
    public Task RegisterTaskDefinition(string path, TaskDefinition definition, TaskCreation createType, string userId, string password, TaskLogonType logonType)
    {
        var file = path + ".task";
        var action = (ExecAction)definition.Actions.Single();
        // Keeps the process id of a running instance for Stop.
        var pid = File.Exists(file) ? File.ReadAllLines(file).Where(l => l.StartsWith("Pid=")) : new string[0];
        File.WriteAllLines(file, new[]
        {
            "Description=" + definition.RegistrationInfo.Description,
            "Trigger=" + string.Join(",", definition.Triggers.Select(t => t.GetType().Name)),
            "Path=" + action.Path, "Arguments=" + action.Arguments, "WorkingDirectory=" + action.WorkingDirectory,
            "User=" + userId, "LogonType=" + logonType
        }.Concat(pid));
        return new Task(file);
    }
}

public class Task(string file)
{
    private Dictionary<string, string> Read() => File.ReadAllLines(file).Select(l => l.Split('=', 2)).ToDictionary(p => p[0], p => p[1]);

    /// <summary>
    /// Kills only the one recorded process and ignores one that has already gone, whereas the real
    /// Stop ends every running instance of the task.
    /// </summary>
    public void Stop()
    {
        if (!Read().TryGetValue("Pid", out var pid)) return;
        try
        {
            Process.GetProcessById(int.Parse(pid)).Kill();
        }
        catch (ArgumentException)
        {
        }
    }

    public void Run()
    {
        var values = Read();
        values["Pid"] = Process.Start(new ProcessStartInfo(values["Path"], values["Arguments"]) { WorkingDirectory = values["WorkingDirectory"] }).Id.ToString();
        File.WriteAllLines(file, values.Select(v => v.Key + "=" + v.Value));
    }
}
