/*
 * Runs the profile report mode of PythonExecutor over a two-domain input file, then reads back the
 * PDFs it writes by extracting their text with the external pdftotext tool. Tests in the xUnit
 * "DNS" collection don't run in parallel with one another.
 */
using System.Diagnostics;
using ObroBex.Services;

namespace ObroBex.Tests;

/// <summary>
/// Domain Profile Report, run through PythonExecutor as DomainProfileReportViewModel calls it.
/// </summary>
[Collection("DNS")]
public class ProfileReportTests
{
    /// <summary>
    /// A 40x20 red PNG image.
    /// </summary>
    private const string LogoPng =
        "iVBORw0KGgoAAAANSUhEUgAAACgAAAAUCAIAAABwJOjsAAAAJElEQVR4nO3NMQ0AAAwEofdvupVxCwk7uy3RrGKxWCwWi8WJB336HQ594lo5AAAAAElFTkSuQmCC";

    /// <summary>
    /// Passing "-" as the output makes pdftotext print the text to standard output. All output is
    /// read before WaitForExit, so a full pipe can't block the child process. Process.Start throws
    /// if pdftotext can't be started.
    /// </summary>
    private static string PdfText(string path)
    {
        using var pdftotext = Process.Start(new ProcessStartInfo("pdftotext")
        {
            ArgumentList = { path, "-" },
            RedirectStandardOutput = true
        })!;
        var text = pdftotext.StandardOutput.ReadToEnd();
        pdftotext.WaitForExit();
        return text;
    }

    [Fact]
    public async Task WritesOnePdfPerDomainWithItsRecordsReporterAndLogos()
    {
        // A fresh folder keeps each run's files apart. The folder is not deleted afterwards.
        var folder = ScriptRun.TempFolder();
        var input = Path.Combine(folder, "domains.txt");
        File.WriteAllText(input, "example.test\nother.test");
        var logo = Path.Combine(folder, "logo.png");
        // The same image is used for both logo slots.
        File.WriteAllBytes(logo, Convert.FromBase64String(LogoPng));

        // OutputFile is a base name: each domain gets "report_<domain>.pdf" in OutputDir, as the
        // checks below expect. The "&" in Organization must come through unchanged into the PDF
        // text.
        var run = await ScriptRun.RunAsync(new ScriptExecutionArgs
        {
            Mode = ScriptMode.ProfileReport,
            InputFile = input,
            OutputFile = "report",
            OutputDir = folder,
            IncludeDKIM = true,
            Organization = "Acme & Co",
            PreparedBy = "Jane Doe",
            Title = "Analyst",
            Email = "jane@acme.test",
            MainLogoPath = logo,
            DetailsLogoPath = logo
        });

        // The run must report exactly one state, Completed. If it doesn't, the executor's
        // ErrorMessage becomes the failure text.
        Assert.True(run.States.SequenceEqual(new[] { ProcessState.Completed }), run.Executor.ErrorMessage);
        // Progress lines count domains in input order as (n/total), here (1/2) then (2/2).
        Assert.Equal(new[] { "Scanning example.test... (1/2)", "Scanning other.test... (2/2)" },
            run.Output.Where(l => l.StartsWith("Scanning")));
        var first = PdfText(Path.Combine(folder, "report_example.test.pdf"));
        var second = PdfText(Path.Combine(folder, "report_other.test.pdf"));
        Assert.Contains($"Generated PDF: {Path.Combine(folder, "report_other.test.pdf")}", run.Output);
        Assert.Contains("Prepared by: Jane Doe", first);
        Assert.Contains("Organization: Acme & Co", second);
        Assert.Contains("10 mail.example.test", first);
        Assert.Contains("selector1: v=DKIM1", first);
        Assert.Contains("5 mx.other.test", second);
        // "Location" must not appear in the second domain's report text.
        Assert.DoesNotContain("Location", second);
    }
}
