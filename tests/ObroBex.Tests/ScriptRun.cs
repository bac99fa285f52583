/*
 * Records everything one PythonExecutor reports during a script run. The constructor subscribes to
 * all three events before ExecuteAsync starts, so each state, output line and progress value lands
 * in its list in the order it was raised.
 */
using ObroBex.Services;

namespace ObroBex.Tests;

/// <summary>
/// Runs one script through PythonExecutor as a view model does, recording what it reports.
/// </summary>
internal sealed class ScriptRun
{
    public PythonExecutor Executor { get; } = new();
    public List<ProcessState> States { get; } = new();
    public List<string> Output { get; } = new();
    public List<int> Progress { get; } = new();

    public ScriptRun()
    {
        // Each handler locks its own list, so events raised from different threads can't corrupt
        // it.
        Executor.StateChanged += s => { lock (States) States.Add(s); };
        Executor.OutputChanged += line => { lock (Output) Output.Add(line); };
        Executor.ProgressChanged += p => { lock (Progress) Progress.Add(p); };
    }

    public static async Task<ScriptRun> RunAsync(ScriptExecutionArgs args)
    {
        var run = new ScriptRun();
        // With CancellationToken.None the run can't be cancelled, and it finishes before RunAsync
        // returns.
        await run.Executor.ExecuteAsync(args, CancellationToken.None);
        return run;
    }

    public static string TempFolder()
    {
        // The "N" format gives 32 hex digits with no hyphens, so each call gets its own folder.
        var folder = Path.Combine(Path.GetTempPath(), $"obrobex_run_{Guid.NewGuid():N}");
        Directory.CreateDirectory(folder);
        return folder;
    }
}
