/*
 * Runs the two CSV tools end to end through ScriptRun. Inputs are written into a temporary folder,
 * and each test checks the reported states, output messages, final progress and the written file.
 * xUnit creates a new instance for each test, so each test gets its own _folder.
 */
using ObroBex.Services;

namespace ObroBex.Tests;

/// <summary>
/// Match/Compare/Merge and Report Combinator, run through PythonExecutor as their view models do.
/// </summary>
public class CsvToolTests
{
    private readonly string _folder = ScriptRun.TempFolder();

    private string Write(string name, string text)
    {
        var path = Path.Combine(_folder, name);
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public async Task MergeMatchesValuesTrimmedAndCaseInsensitively()
    {
        // Example traced by the asserts: example.com matches " EXAMPLE.com " after trimming and
        // ignoring case, giving one "In both files" row that keeps the first file's spelling. Rows
        // found in only one file get blanks for the other file's columns, which makes three rows
        // in all. The shared column A is suffixed with its file, while Owner, found only in the
        // second file, keeps its name.
        var output = Path.Combine(_folder, "merged.csv");
        var run = await ScriptRun.RunAsync(new ScriptExecutionArgs
        {
            Mode = ScriptMode.Merge,
            InputFile = Write("first.csv", "Domain,A\nexample.com,192.0.2.1\nfirst-only.org,192.0.2.2\n"),
            InputFile2 = Write("second.csv", "Owner,Domain,A\nBob, EXAMPLE.com ,192.0.2.9\nAl,second-only.net,\n"),
            OutputFile = output,
            MatchColumn = "Domain"
        });

        Assert.Equal(new[] { ProcessState.Completed }, run.States);
        Assert.Contains(run.Output, l => l.StartsWith("Merged 3 rows"));
        Assert.Equal(100, run.Progress.Last());
        var lines = File.ReadAllLines(output);
        Assert.Equal("Domain,Match Status,A (File 1),Owner,A (File 2)", lines[0]);
        Assert.Equal("example.com,In both files,192.0.2.1,Bob,192.0.2.9", lines[1]);
        Assert.Equal("first-only.org,Only in first file,192.0.2.2,,", lines[2]);
        Assert.Equal("second-only.net,Only in second file,,Al,", lines[3]);
    }

    [Fact]
    public async Task MergeFailsNamingTheMissingColumnAndItsFile()
    {
        var run = await ScriptRun.RunAsync(new ScriptExecutionArgs
        {
            Mode = ScriptMode.Merge,
            InputFile = Write("with.csv", "IP Address\n192.0.2.1\n"),
            InputFile2 = Write("without.csv", "Domain\nexample.com\n"),
            OutputFile = Path.Combine(_folder, "merged.csv"),
            MatchColumn = "IP Address"
        });

        Assert.Equal(new[] { ProcessState.Failed }, run.States);
        // The message must name both the missing column and the file lacking it, here the second
        // file.
        Assert.Contains("'IP Address'", run.Executor.ErrorMessage);
        Assert.Contains("without.csv", run.Executor.ErrorMessage);
    }

    [Fact]
    public async Task CombinatorLinesUpRowsUnderTheUnionOfHeadersAndSkipsItsOutput()
    {
        Write("a.csv", "Domain,A\nexample.com,192.0.2.1\n");
        Write("b.csv", "Domain,MX\nexample.org,mail.example.org\n");
        Write("notes.txt", "not a report\n");
        // combined.csv already sits in the scanned folder with text that is not a report. The
        // expected lines show it was neither read as input nor kept, and notes.txt is not counted
        // among the two files.
        var output = Write("combined.csv", "left from an earlier run\n");

        var run = await ScriptRun.RunAsync(new ScriptExecutionArgs
        {
            Mode = ScriptMode.Combinator,
            FolderPath = _folder,
            OutputFile = output
        });

        Assert.Equal(new[] { ProcessState.Completed }, run.States);
        Assert.Contains("Combined 2 rows from 2 file(s)", run.Output);
        Assert.Equal(
            new[] { "Domain,A,MX", "example.com,192.0.2.1,", "example.org,,mail.example.org" },
            File.ReadAllLines(output));
    }
}
