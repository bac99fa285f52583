/*
 * Runs each DNS tool mode on a small input file and compares the CSV lines it writes against the
 * zones served by the collection's NSD instance. Most tests go through RunAsync, which fixes
 * OutputFile to out.csv, requires a single Completed state and final progress of 100, and returns
 * the file's lines. The last test calls ExecuteAsync directly so it can stop a run partway.
 */
using ObroBex.Services;

namespace ObroBex.Tests;

/// <summary>
/// The DNS look-up tools, run through PythonExecutor as their view models call it, against NSD.
/// </summary>
[Collection("DNS")]
public class DnsToolTests
{
    private readonly string _folder = ScriptRun.TempFolder();

    private string Write(string name, string text)
    {
        var path = Path.Combine(_folder, name);
        File.WriteAllText(path, text);
        return path;
    }

    private async Task<string[]> RunAsync(ScriptExecutionArgs args)
    {
        args.OutputFile = Path.Combine(_folder, "out.csv");
        var run = await ScriptRun.RunAsync(args);
        // Using SequenceEqual inside Assert.True lets the executor's ErrorMessage appear as the
        // failure text.
        Assert.True(run.States.SequenceEqual(new[] { ProcessState.Completed }), run.Executor.ErrorMessage);
        Assert.Equal(100, run.Progress.Last());
        return File.ReadAllLines(args.OutputFile);
    }

    [Fact]
    public async Task QuickScanWritesEachDomainsRecordsAndTellsOfNamesThatDontExist()
    {
        var lines = await RunAsync(new ScriptExecutionArgs
        {
            Mode = ScriptMode.QuickScan,
            InputFile = Write("domains.txt", "example.test\nmissing.example.test"),
        });

        Assert.Equal("Domain,A,AAAA,MX,NS,SPF,DMARC,Error", lines[0]);
        Assert.Equal("example.test,192.0.2.10,2001:db8::10,10 mail.example.test,ns1.example.test; ns2.example.test,"
                     + "v=spf1 mx -all,v=DMARC1; p=reject; rua=mailto:dmarc@example.test,", lines[1]);
        // A name with no records gets empty columns and an error text instead of failing the run.
        Assert.Equal("missing.example.test,,,,,,,Domain does not exist", lines[2]);
    }

    [Fact]
    public async Task AdvancedReadsTheDomainColumnOfAUsersCsvAndAddsDkimAndLocation()
    {
        var lines = await RunAsync(new ScriptExecutionArgs
        {
            Mode = ScriptMode.Advanced,
            InputFile = Write("list.csv", "Owner,Domain\nAnn,https://www.other.test/home\nBob,example.test\nCy,other.test\n"),
            IsFileMode = true,
            IncludeDKIM = true,
            IncludeLocation = true
        });

        Assert.Equal("Domain,A,AAAA,MX,NS,SPF,DMARC,DKIM,Location,Error", lines[0]);
        // Header plus two rows: the URL reduces to other.test and comes first, the later plain
        // other.test is not repeated, and the Owner column is ignored.
        Assert.Equal(3, lines.Length);
        Assert.StartsWith("other.test,192.0.2.77,", lines[1]);
        Assert.Contains(",selector1: v=DKIM1; k=rsa; p=MFww", lines[2]);
        Assert.EndsWith(",192.0.2.10: Test Range (ZZ),", lines[2]);
    }

    [Fact]
    public async Task MyDomainsLooksUpEachDomainOnceWhateverItsCaseAndTheGivenDkimSelectorsOnly()
    {
        var lines = await RunAsync(new ScriptExecutionArgs
        {
            Mode = ScriptMode.MyDomains,
            InputFile = Write("mydomains.txt", "example.test\nExample.TEST"),
            IncludeDKIM = true,
            DKIMSelectors = "default,google"
        });

        Assert.Equal("Domain,A,AAAA,MX,NS,SPF,DMARC,DKIM,Error", lines[0]);
        // Example.TEST counts as example.test, so there is one data row. Only the default and
        // google selectors are tried, so DKIM is empty and the row ends with empty DKIM and Error
        // fields.
        Assert.Equal(2, lines.Length);
        Assert.EndsWith("rua=mailto:dmarc@example.test,,", lines[1]);
    }

    [Fact]
    public async Task EmailExplorerLooksUpEachAddressesDomain()
    {
        var lines = await RunAsync(new ScriptExecutionArgs
        {
            Mode = ScriptMode.Email,
            InputFile = Write("people.csv", "Name,Email Address\nAnn,Ann@Example.test\nBob,not-an-address\nCy,cy@other.test\n")
        });

        // Addresses are lowercased, and a value with no @ produces no row at all.
        Assert.Equal(new[]
        {
            "Email Address,Domain,MX,SPF,DMARC,Error",
            "ann@example.test,example.test,10 mail.example.test,v=spf1 mx -all,v=DMARC1; p=reject; rua=mailto:dmarc@example.test,",
            "cy@other.test,other.test,5 mx.other.test,v=spf1 include:example.test ~all,,"
        }, lines);
    }

    [Fact]
    public async Task SubdomainLookupListsTheCommonNamesThatResolveForEveryCellOfACsvWithoutADomainColumn()
    {
        var lines = await RunAsync(new ScriptExecutionArgs
        {
            Mode = ScriptMode.Subdomain,
            InputFile = Write("domains.csv", "Company,Website\nOther,other.test\nGone,missing.example.test\n"),
            IsFileMode = true
        });

        // With no Domain column, every cell is tried, but only website values yield rows. Only
        // resolving subdomains are listed, and a missing domain gets one row carrying its error.
        Assert.Equal(new[]
        {
            "Domain,Subdomain,A,AAAA,Error",
            "other.test,mx.other.test,192.0.2.78,,",
            "missing.example.test,,,,Domain does not exist"
        }, lines);
    }

    [Fact]
    public async Task ReverseDnsGivesEachAddressesHostNames()
    {
        var lines = await RunAsync(new ScriptExecutionArgs
        {
            Mode = ScriptMode.ReverseDNS,
            InputFile = Write("addresses.txt", "192.0.2.25\n192.0.2.1")
        });

        Assert.Equal(new[]
        {
            "IP Address,Host Names,Error",
            "192.0.2.25,mail.example.test,",
            "192.0.2.1,,No PTR record"
        }, lines);
    }

    [Fact]
    public async Task StopDuringARunReportsStoppedOnceAndLeavesPartialOutput()
    {
        var output = Path.Combine(_folder, "partial.csv");
        // 3000 names make the run long enough to stop partway through.
        var names = Enumerable.Range(1, 3000).Select(i => $"host{i}.many.example.test");
        var run = new ScriptRun();
        using var cts = new CancellationTokenSource();
        var started = new TaskCompletionSource();
        // The first output message shows the script is running, so the stop lands during the run
        // and not before it.
        run.Executor.OutputChanged += _ => started.TrySetResult();

        var execution = run.Executor.ExecuteAsync(new ScriptExecutionArgs
        {
            Mode = ScriptMode.QuickScan,
            InputFile = Write("many.txt", string.Join("\n", names)),
            OutputFile = output
        }, cts.Token);
        await started.Task.WaitAsync(TimeSpan.FromSeconds(30));
        cts.Cancel();
        run.Executor.Stop();
        await execution;

        Assert.Equal(new[] { ProcessState.Stopped }, run.States);
        var rows = File.ReadAllLines(output);
        // Between the header plus one row and 3000 lines shows that partial output was kept, with
        // host1 first.
        Assert.InRange(rows.Length, 2, 3000);
        Assert.StartsWith("host1.many.example.test,192.0.2.99,", rows[1]);
    }
}
