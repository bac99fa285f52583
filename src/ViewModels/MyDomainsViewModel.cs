/*
 * Backs a screen where the user enters domains and optional DKIM selectors, cleans and counts the
 * domain list, picks a CSV output path, and runs a scan through a PythonExecutor. Text edits go
 * through generated property-change hooks. These recount domains, raise notifications for the
 * computed properties and, while SaveDomains is on, rewrite a JSON file in the roaming application
 * data folder. A run writes the normalized list to a uniquely named temp file and passes it, with
 * the chosen options, to the executor. The executor's progress, state and output events, each
 * marshalled onto the UI dispatcher, then update the progress display and clear IsProcessing.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ObroBex.Services;
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace ObroBex.ViewModels;

/// <summary>
/// ViewModel for the My Domains DNS scan feature.
/// </summary>
public partial class MyDomainsViewModel : ObservableObject
{
    /// <summary>
    /// Upper bound checked by HasValidInput, IsDomainCountOverLimit and StartProcessingAsync, so
    /// 10000 domains pass and 10001 are refused.
    /// </summary>
    private const int MAX_DOMAIN_LINES = 10000;

    private static string AppDataDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ObroBex");

    /// <summary>
    /// Holds JSON written by SaveDomainsData despite the .txt extension.
    /// </summary>
    private static string MyDomainsFilePath => Path.Combine(AppDataDir, "MyDomains.txt");

    // === Published Properties ===

    private readonly PythonExecutor _executor = new();
    /// <summary>
    /// Created for each run in StartProcessingAsync and disposed and nulled in its finally block,
    /// so it is null when no run is active and StopProcessing's cancel then does nothing.
    /// </summary>
    private CancellationTokenSource? _cts;

    /// <summary>
    /// Each field gets a generated public property; the partial On...Changed hooks at the end of
    /// the class react to DomainText, DkimSelectorsText, OutputFilePath, IsProcessing and
    /// SaveDomains.
    /// </summary>
    [ObservableProperty] private string _domainText = "";
    [ObservableProperty] private string _dkimSelectorsText = "";
    [ObservableProperty] private string? _outputFilePath;
    [ObservableProperty] private bool _isProcessing;
    [ObservableProperty] private string _statusMessage = "";
    [ObservableProperty] private bool _statusMessageVisible;
    [ObservableProperty] private int _domainCount;
    [ObservableProperty] private int _progress;
    [ObservableProperty] private string _progressInfo = "";
    [ObservableProperty] private string _progressSummary = "";
    [ObservableProperty] private string _errorMessage = "";
    [ObservableProperty] private bool _showCompletionDialog;
    [ObservableProperty] private bool _wasStopped;
    [ObservableProperty] private bool _includeDKIM = true;
    [ObservableProperty] private bool _includeLocation = true;
    [ObservableProperty] private bool _saveDomains;

    /// <summary>
    /// Last domain, scanned count and total parsed from executor output. They persist across output
    /// chunks, so a Progress line missing one piece reuses the earlier value. They are reset at
    /// start, stop, failure and dialog dismissal.
    /// </summary>
    private string _currentProgressDomain = "";
    private int _currentProgressIndex;
    private int _currentProgressTotal;

    // === Computed Properties ===

    public bool HasValidInput => DomainCount > 0 && DomainCount <= MAX_DOMAIN_LINES;
    public bool HasOutput => !string.IsNullOrEmpty(OutputFilePath);
    /// <summary>
    /// These computed values raise no notifications of their own; the DomainText, OutputFilePath
    /// and IsProcessing hooks raise them by hand, so a new dependency needs a matching
    /// OnPropertyChanged call.
    /// </summary>
    public bool CanStart => !IsProcessing && HasValidInput && HasOutput;
    public bool CanStop => IsProcessing;
    public bool IsDomainCountOverLimit => DomainCount > MAX_DOMAIN_LINES;

    public string DomainCountText
    {
        get
        {
            if (DomainCount == 0) return "One domain per line";
            // For example, a count of 1 gives "1 domain validated" and 10001 gives "10001 domains
            // validated • Limit exceeded (10000 max)".
            var overLimit = IsDomainCountOverLimit ? $" • Limit exceeded ({MAX_DOMAIN_LINES} max)" : "";
            return $"{DomainCount} domain{(DomainCount == 1 ? "" : "s")} validated{overLimit}";
        }
    }

    public string OutputFileName =>
        string.IsNullOrEmpty(OutputFilePath) ? "Select output location..." : Path.GetFileName(OutputFilePath);

    // === Constructor ===

    public MyDomainsViewModel()
    {
        _executor.ProgressChanged += HandleProgressChanged;
        _executor.StateChanged += HandleStateChanged;
        _executor.OutputChanged += HandleOutputChanged;

        // Loading assigns DomainText and SaveDomains, which fire their hooks; see LoadSavedDomains
        // for the re-save this causes.
        LoadSavedDomains();
    }

    // === Domain Count Update ===

    private void UpdateDomainCount()
    {
        if (string.IsNullOrWhiteSpace(DomainText))
        {
            DomainCount = 0;
            return;
        }

        // Counts raw tokens split on newlines, commas and spaces, without normalizing or removing
        // duplicates, so "a.com, a.com, junk" counts 3 here but 1 after
        // ValidateAndNormalizeDomains.
        var lines = DomainText.Split(new[] { '\n', '\r', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(d => d.Trim())
            .Where(d => !string.IsNullOrEmpty(d))
            .ToList();
        DomainCount = lines.Count;
    }

    // === Domain Validation & Normalization ===

    [RelayCommand]
    private void ValidateAndNormalizeDomains()
    {
        if (string.IsNullOrWhiteSpace(DomainText))
        {
            DomainCount = 0;
            return;
        }

        var rawDomains = DomainText.Split(new[] { '\n', '\r', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(d => d.Trim())
            .Where(d => !string.IsNullOrEmpty(d))
            .ToList();

        // Invalid entries are dropped, and case-insensitive duplicates keep their first spelling,
        // so "Example.com" followed by "example.com" reduces to "Example.com".
        var normalized = rawDomains
            .Select(NormalizeDomain)
            .Where(d => d != null)
            .Select(d => d!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        DomainCount = normalized.Count;

        var result = string.Join("\n", normalized);
        // Writes back only when the text differs, because assignment fires OnDomainTextChanged,
        // which recounts and may rewrite the saved file.
        if (result != DomainText)
        {
            DomainText = result;
        }
    }

    private static string? NormalizeDomain(string domain)
    {
        var result = Regex.Replace(domain, @"^(https?://)?", "", RegexOptions.IgnoreCase);
        result = Regex.Replace(result, @"^(www\.)?", "", RegexOptions.IgnoreCase);

        var slashIndex = result.IndexOf('/');
        if (slashIndex >= 0)
            result = result.Substring(0, slashIndex);

        var subdomainPattern = @"^[a-zA-Z0-9-]+\.[a-zA-Z0-9.-]+\.[a-zA-Z]{2,}$";
        var standardPattern = @"^[a-zA-Z0-9-]+\.[a-zA-Z]{2,}$";

        if (Regex.IsMatch(result, subdomainPattern) || Regex.IsMatch(result, standardPattern))
            return result;

        return null;
    }

    // === Clear Commands ===

    [RelayCommand]
    private void ClearDomains()
    {
        DomainText = "";
        DomainCount = 0;
        if (SaveDomains) SaveDomainsData();
    }

    [RelayCommand]
    private void ClearDKIMSelectors()
    {
        DkimSelectorsText = "";
        if (SaveDomains) SaveDomainsData();
    }

    [RelayCommand]
    private void ClearAll()
    {
        // The file is deleted only after the texts are cleared, because their hooks rewrite it
        // while SaveDomains is still true. Setting SaveDomains false afterwards runs
        // OnSaveDomainsChanged, which deletes the file again if saving was on.
        DomainText = "";
        DkimSelectorsText = "";
        DomainCount = 0;
        try
        {
            if (File.Exists(MyDomainsFilePath))
                File.Delete(MyDomainsFilePath);
        }
        catch { }
        SaveDomains = false;
    }

    // === File Selection ===

    [RelayCommand]
    private void SelectOutputFile()
    {
        // A local timestamp down to the second gives repeated selections distinct default names.
        var timestamp = DateTime.Now.ToString("yyyy-MM-dd_HHmmss");
        var filename = $"my_domains_dns_lookup_{timestamp}.csv";

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "CSV files|*.csv",
            Title = "Select Output File",
            FileName = filename,
            DefaultExt = ".csv",
            AddExtension = true,
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
        };

        // ShowDialog returns bool?, and only an explicit true means a path was chosen, so
        // cancelling keeps the previous path.
        if (dialog.ShowDialog() == true)
        {
            OutputFilePath = dialog.FileName;
        }
    }

    // === Processing ===

    [RelayCommand]
    private async Task StartProcessingAsync()
    {
        if (string.IsNullOrEmpty(OutputFilePath))
        {
            ShowStatus("Please select an output file.");
            return;
        }

        // Normalizing first makes the temp file, the count checks and the visible text all use the
        // cleaned list.
        ValidateAndNormalizeDomains();

        if (DomainCount == 0)
        {
            ShowStatus("Please enter at least one valid domain.");
            return;
        }

        if (DomainCount > MAX_DOMAIN_LINES)
        {
            ShowStatus($"Domain limit exceeded. Maximum {MAX_DOMAIN_LINES} domains allowed.");
            return;
        }

        // The GUID-based name keeps runs from sharing an input file; the finally block below
        // removes it.
        var tempDomainFile = Path.Combine(
            Path.GetTempPath(),
            $"obrobex_mydomains_{Guid.NewGuid():N}.txt");

        try
        {
            await File.WriteAllTextAsync(tempDomainFile, DomainText);
        }
        catch (Exception ex)
        {
            ShowStatus($"Error saving domain list: {ex.Message}");
            return;
        }

        // Parse DKIM selectors
        var dkimSelectorsString = "";
        if (!string.IsNullOrWhiteSpace(DkimSelectorsText))
        {
            // Selectors are split only on line breaks, trimmed and comma-joined, so " default "
            // and "s1" on two lines become "default,s1"; an empty box passes an empty string.
            var selectors = DkimSelectorsText.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim())
                .Where(s => !string.IsNullOrEmpty(s))
                .ToList();
            dkimSelectorsString = string.Join(",", selectors);
        }

        // Set state
        IsProcessing = true;
        // IsProcessing, set just above, is cleared only by HandleStateChanged, not by the finally
        // block. It therefore stays true until the executor reports Completed, Stopped or Failed.
        Progress = 0;
        ProgressInfo = "Processing domains...";
        ProgressSummary = "";
        _currentProgressDomain = "";
        _currentProgressIndex = 0;
        _currentProgressTotal = 0;
        ErrorMessage = "";
        WasStopped = false;
        ShowStatus("My Domains scan starting, this may take a while...");

        _cts = new CancellationTokenSource();

        var args = new ScriptExecutionArgs
        {
            Mode = ScriptMode.MyDomains,
            InputFile = tempDomainFile,
            OutputFile = OutputFilePath,
            IncludeLocation = IncludeLocation,
            IncludeDKIM = IncludeDKIM,
            DKIMSelectors = dkimSelectorsString
        };

        try
        {
            // Cancellation surfaces as OperationCanceledException and is swallowed; other
            // exceptions propagate after the finally block runs.
            await _executor.ExecuteAsync(args, _cts.Token);
        }
        catch (OperationCanceledException)
        {
            // Normal cancellation
        }
        finally
        {
            _cts?.Dispose();
            _cts = null;
            if (File.Exists(tempDomainFile))
            {
                try { File.Delete(tempDomainFile); } catch { }
            }
        }
    }

    [RelayCommand]
    private void StopProcessing()
    {
        ShowStatus("Stopping process... Please be patient");

        _currentProgressDomain = "";
        _currentProgressIndex = 0;
        _currentProgressTotal = 0;
        ProgressSummary = "";
        // WasStopped is set only here and reset only when a new run starts. Both the token passed
        // to ExecuteAsync and the executor's separate Stop are signalled.
        WasStopped = true;

        _cts?.Cancel();
        _executor.Stop();
    }

    // === Navigation ===

    [RelayCommand]
    private void GoBack()
    {
        // Ignored during a run; ForceGoBack is the route that stops the run first.
        if (IsProcessing) return;
        MainWindowViewModel.Instance.GoBack();
    }

    public void ForceGoBack()
    {
        // Navigates on the UI thread after a fixed 300 ms delay, without waiting for the executor
        // to report Stopped; the continuation is not awaited.
        StopProcessing();
        // Small delay to allow stop to propagate
        Task.Delay(300).ContinueWith(_ =>
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                MainWindowViewModel.Instance.GoBack();
            });
        });
    }

    // === Dialog Commands ===

    [RelayCommand]
    private void DismissCompletionDialog()
    {
        ShowCompletionDialog = false;
        // With SaveDomains on, the inputs are kept for the next run. The output path is cleared in
        // either case, so CanStart stays false until a new file is chosen.
        if (!SaveDomains)
        {
            DomainText = "";
            DkimSelectorsText = "";
            DomainCount = 0;
        }
        OutputFilePath = null;
        StatusMessage = "";
        StatusMessageVisible = false;
        Progress = 0;
        ProgressInfo = "";
        ProgressSummary = "";
        _currentProgressDomain = "";
        _currentProgressIndex = 0;
        _currentProgressTotal = 0;
    }

    [RelayCommand]
    private void OpenCopyright()
    {
        try
        {
            // UseShellExecute lets the shell open the link in the default handler; launch failures
            // are ignored, as in OpenIP2Location below.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "https://www.vendor.example/",
                UseShellExecute = true
            });
        }
        catch { }
    }

    [RelayCommand]
    private void OpenIP2Location()
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "https://lite.ip2location.com",
                UseShellExecute = true
            });
        }
        catch { }
    }

    // === Status Helper ===

    private void ShowStatus(string message)
    {
        StatusMessage = message;
        StatusMessageVisible = true;

        // After 3 seconds the message is hidden only if it is still current, so a newer status
        // gets its full display time; the property change is marshalled to the dispatcher.
        _ = Task.Delay(3000).ContinueWith(_ =>
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (StatusMessage == message)
                    StatusMessageVisible = false;
            });
        });
    }

    // === Event Handlers ===

    private void HandleProgressChanged(int progress)
    {
        // Invoke runs the assignment synchronously on the UI dispatcher whatever thread raised the
        // event.
        Application.Current.Dispatcher.Invoke(() =>
        {
            Progress = progress;
        });
    }

    private void HandleStateChanged(ProcessState state)
    {
        Application.Current.Dispatcher.Invoke(() =>
        {
            // Completed and Stopped both end the run and show the completion dialog. Failed copies
            // the executor's error, shows it as a status and clears the progress summary. Any
            // other state is ignored.
            switch (state)
            {
                case ProcessState.Completed:
                    IsProcessing = false;
                    ShowCompletionDialog = true;
                    break;
                case ProcessState.Stopped:
                    IsProcessing = false;
                    ShowCompletionDialog = true;
                    break;
                case ProcessState.Failed:
                    IsProcessing = false;
                    ErrorMessage = _executor.ErrorMessage;
                    ShowStatus($"Error: {_executor.ErrorMessage}");
                    _currentProgressDomain = "";
                    _currentProgressIndex = 0;
                    _currentProgressTotal = 0;
                    ProgressSummary = "";
                    break;
            }
        });
    }

    private void HandleOutputChanged(string output)
    {
        Application.Current.Dispatcher.Invoke(() =>
        {
            // Tracking runs first, so a Progress value parsed from counts is set in the same
            // dispatcher call as the display text.
            UpdateProgressTracking(output);
            ProgressInfo = ExtractProgressInfo(output);
        });
    }

    private void UpdateProgressTracking(string output)
    {
        if (string.IsNullOrEmpty(output)) return;

        var lines = output.Split('\n', StringSplitOptions.RemoveEmptyEntries);

        // Lines are taken newest first, and the loop breaks at the first Progress: line, so only
        // the latest one in the chunk counts.
        foreach (var line in lines.Reverse())
        {
            var trimmed = line.Trim();

            if (trimmed.Contains("Progress:"))
            {
                // For "Progress: 'a.com' (3/10 domains scanned)" this captures a.com, and the next
                // pattern yields 3 and 10, giving Progress 30.
                var domainMatch = Regex.Match(trimmed, @"Progress:\s*'([^']+)'");
                if (domainMatch.Success)
                    _currentProgressDomain = domainMatch.Groups[1].Value;

                var countMatch = Regex.Match(trimmed, @"\((\d+)/(\d+)\s+domains\s+scanned\)");
                if (countMatch.Success &&
                    int.TryParse(countMatch.Groups[1].Value, out var scanned) &&
                    int.TryParse(countMatch.Groups[2].Value, out var total) &&
                    total > 0)
                {
                    // Scanned is capped at total, so 12/10 gives 100, not 120. A total of 0 is
                    // skipped before the division, and the int cast truncates, so 1/3 gives 33.
                    _currentProgressIndex = Math.Min(scanned, total);
                    _currentProgressTotal = total;
                    var ratio = (double)_currentProgressIndex / _currentProgressTotal;
                    Progress = Math.Clamp((int)(ratio * 100), 0, 100);
                }

                // Without a known total the summary keeps its previous text, even when a domain
                // was captured.
                if (_currentProgressTotal > 0 && !string.IsNullOrEmpty(_currentProgressDomain))
                {
                    ProgressSummary = $"Scanning {_currentProgressDomain} ({_currentProgressIndex} / {_currentProgressTotal})";
                }
                else if (_currentProgressTotal > 0)
                {
                    ProgressSummary = $"({_currentProgressIndex} / {_currentProgressTotal} domains scanned)";
                }
                break;
            }
        }
    }

    private string ExtractProgressInfo(string output)
    {
        if (string.IsNullOrEmpty(output)) return "Processing domains...";

        var lines = output.Split('\n', StringSplitOptions.RemoveEmptyEntries);

        foreach (var line in lines.Reverse())
        {
            if (line.Contains("Progress:"))
            {
                var trimmed = line.Trim();
                // A Progress line over 60 characters keeps its last 57 after an ellipsis, exactly
                // 60 in all.
                if (trimmed.Length > 60)
                    return "..." + trimmed.Substring(trimmed.Length - 57);
                return trimmed;
            }
        }

        // With no Progress line, the last line is shown instead, cut to 50 the same way, with 47
        // kept. It falls back to the default text when it trims to empty.
        var lastLine = lines.LastOrDefault()?.Trim() ?? "";
        if (lastLine.Length > 50)
            return "..." + lastLine.Substring(lastLine.Length - 47);
        return !string.IsNullOrEmpty(lastLine) ? lastLine : "Processing domains...";
    }

    // === Persistence ===

    private void SaveDomainsData()
    {
        // OnSaveDomainsChanged calls this directly, so the guard is repeated here.
        if (!SaveDomains) return;

        try
        {
            Directory.CreateDirectory(AppDataDir);

            // LoadSavedDomains reads back exactly these two keys. Any I/O or serialization error
            // is ignored and leaves the previous file in place.
            var saveData = new
            {
                domains = DomainText,
                dkim_selectors = DkimSelectorsText
            };

            var options = new JsonSerializerOptions { WriteIndented = true };
            var json = JsonSerializer.Serialize(saveData, options);
            File.WriteAllText(MyDomainsFilePath, json);
        }
        catch (Exception)
        {
            // Silent fail
        }
    }

    private void LoadSavedDomains()
    {
        if (!File.Exists(MyDomainsFilePath)) return;

        try
        {
            var json = File.ReadAllText(MyDomainsFilePath);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // A missing key leaves the text unchanged and a JSON null becomes empty. A non-string
            // value throws, is caught, and leaves SaveDomains false.
            if (root.TryGetProperty("domains", out var domains))
                DomainText = domains.GetString() ?? "";

            if (root.TryGetProperty("dkim_selectors", out var selectors))
                DkimSelectorsText = selectors.GetString() ?? "";

            // SaveDomains is still false while the texts are assigned, so their hooks do not save.
            // Setting it true runs OnSaveDomainsChanged, which rewrites the file from the loaded
            // values. The mere existence of the file is what turns saving on.
            SaveDomains = true;
            UpdateDomainCount();
        }
        catch (Exception)
        {
            // Silent fail
        }
    }

    // === Property Change Hooks ===

    partial void OnDomainTextChanged(string value)
    {
        // The recount comes before the notifications so the dependent getters read the new
        // DomainCount.
        UpdateDomainCount();
        OnPropertyChanged(nameof(HasValidInput));
        OnPropertyChanged(nameof(CanStart));
        OnPropertyChanged(nameof(DomainCountText));
        OnPropertyChanged(nameof(IsDomainCountOverLimit));
        // Each edit synchronously rewrites the whole file while saving is on.
        if (SaveDomains) SaveDomainsData();
    }

    partial void OnDkimSelectorsTextChanged(string value)
    {
        if (SaveDomains) SaveDomainsData();
    }

    partial void OnOutputFilePathChanged(string? value)
    {
        OnPropertyChanged(nameof(HasOutput));
        OnPropertyChanged(nameof(CanStart));
        OnPropertyChanged(nameof(OutputFileName));
    }

    partial void OnIsProcessingChanged(bool value)
    {
        OnPropertyChanged(nameof(CanStart));
        OnPropertyChanged(nameof(CanStop));
    }

    partial void OnSaveDomainsChanged(bool value)
    {
        // Turning saving on writes the current inputs at once. Turning it off deletes the file,
        // ignoring failures, so earlier saved input is lost.
        if (value)
        {
            SaveDomainsData();
        }
        else
        {
            try
            {
                if (File.Exists(MyDomainsFilePath))
                    File.Delete(MyDomainsFilePath);
            }
            catch { }
        }
    }
}
