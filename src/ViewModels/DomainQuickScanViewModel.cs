/*
 * Drives a quick-scan screen where domains come either from typed text or from a chosen .txt/.csv
 * file, and results go to a chosen CSV path through a PythonExecutor run in QuickScan mode. Typed
 * domains are normalized, deduplicated and written to a temp file, which is deleted after the run;
 * a chosen file is passed on as is. The executor's progress, state and output events are
 * marshalled onto the UI dispatcher, where they update Progress, ProgressInfo and the completion
 * or error state. Computed flags such as CanStart change only when the generated change hooks
 * raise them, so a new input property must raise them too. A CancellationTokenSource exists only
 * while a run is awaited and is shared with StopProcessing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using ObroBex.Services;

namespace ObroBex.ViewModels;

public partial class DomainQuickScanViewModel : ObservableObject
{
    /// <summary>
    /// Upper bound on typed domains; it gates HasValidInput and StartProcessingAsync but is not
    /// applied to file input.
    /// </summary>
    private const int MAX_DOMAIN_LINES = 10000;

    /// <summary>
    /// One executor for the life of the view model; its three events are subscribed once, in the
    /// constructor.
    /// </summary>
    private readonly PythonExecutor _executor = new();
    /// <summary>
    /// Non-null only while StartProcessingAsync awaits a run; StopProcessing cancels it and that
    /// method's finally block disposes and clears it.
    /// </summary>
    private CancellationTokenSource? _cts;

    // Observable properties
    [ObservableProperty]
    private string _domainText = "";

    [ObservableProperty]
    private string? _outputFilePath;

    [ObservableProperty]
    private string? _inputFilePath;

    [ObservableProperty]
    private bool _useFileInput;

    [ObservableProperty]
    private bool _isProcessing;

    [ObservableProperty]
    private string _statusMessage = "";

    [ObservableProperty]
    private bool _statusMessageVisible;

    /// <summary>
    /// Set by UpdateDomainCount on every edit with the raw token count, and by
    /// ValidateAndNormalizeDomains with the count of valid unique domains.
    /// </summary>
    [ObservableProperty]
    private int _domainCount;

    [ObservableProperty]
    private int _progress;

    [ObservableProperty]
    private string _progressInfo = "";

    [ObservableProperty]
    private string _errorMessage = "";

    [ObservableProperty]
    private bool _showCompletionDialog;

    /// <summary>
    /// Set by StopProcessing before it cancels and reset to false at each start.
    /// </summary>
    [ObservableProperty]
    private bool _wasStopped;

    // Computed properties
    public bool HasValidInput
    {
        get
        {
            // In file mode only a chosen path counts; otherwise the count must lie in
            // 1..MAX_DOMAIN_LINES, so 10001 tokens gives false.
            if (UseFileInput)
                return !string.IsNullOrEmpty(InputFilePath);
            return DomainCount > 0 && DomainCount <= MAX_DOMAIN_LINES;
        }
    }

    public bool HasOutput => !string.IsNullOrEmpty(OutputFilePath);
    /// <summary>
    /// The generated properties do not know about these computed ones, so each change hook below
    /// raises CanStart whenever one of its inputs changes.
    /// </summary>
    public bool CanStart => !IsProcessing && HasValidInput && HasOutput;
    public bool CanStop => IsProcessing;
    public bool IsDomainCountOverLimit => DomainCount > MAX_DOMAIN_LINES;

    public string DomainCountText
    {
        get
        {
            // With no domains the text serves as the input hint.
            if (DomainCount == 0)
                return "One domain per line (supports commas, spaces, or newlines)";
            var limitText = IsDomainCountOverLimit ? $" • Limit exceeded ({MAX_DOMAIN_LINES} max)" : "";
            // A count of 1 gives "1 domain validated"; 10001 gives "10001 domains validated •
            // Limit exceeded (10000 max)".
            return $"{DomainCount} domain{(DomainCount == 1 ? "" : "s")} validated{limitText}";
        }
    }

    public string OutputFileName =>
        string.IsNullOrEmpty(OutputFilePath) ? "Select output location..." : Path.GetFileName(OutputFilePath);

    public string InputFileName =>
        string.IsNullOrEmpty(InputFilePath) ? "" : Path.GetFileName(InputFilePath);

    public DomainQuickScanViewModel()
    {
        // Each handler marshals its work onto the UI dispatcher with Invoke, so the executor may
        // raise these events from any thread.
        _executor.ProgressChanged += HandleProgressChanged;
        _executor.StateChanged += HandleStateChanged;
        _executor.OutputChanged += HandleOutputChanged;
    }

    partial void OnDomainTextChanged(string value)
    {
        // The count is updated first so the getters raised next read the new value.
        UpdateDomainCount();
        OnPropertyChanged(nameof(HasValidInput));
        OnPropertyChanged(nameof(CanStart));
        OnPropertyChanged(nameof(DomainCountText));
        OnPropertyChanged(nameof(IsDomainCountOverLimit));
    }

    partial void OnOutputFilePathChanged(string? value)
    {
        OnPropertyChanged(nameof(HasOutput));
        OnPropertyChanged(nameof(CanStart));
        OnPropertyChanged(nameof(OutputFileName));
    }

    partial void OnInputFilePathChanged(string? value)
    {
        OnPropertyChanged(nameof(HasValidInput));
        OnPropertyChanged(nameof(CanStart));
        OnPropertyChanged(nameof(InputFileName));
    }

    partial void OnUseFileInputChanged(bool value)
    {
        OnPropertyChanged(nameof(HasValidInput));
        OnPropertyChanged(nameof(CanStart));
    }

    partial void OnIsProcessingChanged(bool value)
    {
        OnPropertyChanged(nameof(CanStart));
        OnPropertyChanged(nameof(CanStop));
    }

    private void UpdateDomainCount()
    {
        if (string.IsNullOrWhiteSpace(DomainText))
        {
            DomainCount = 0;
            return;
        }

        var separators = new[] { '\n', '\r', ',', ' ' };
        // Counts raw tokens without validating them, so "a.com, a.com foo" counts 3. Tabs are not
        // separators, so a token can be whitespace only; Trim plus the emptiness check drops it.
        var domains = DomainText.Split(separators, StringSplitOptions.RemoveEmptyEntries)
            .Select(d => d.Trim())
            .Where(d => !string.IsNullOrEmpty(d))
            .ToList();

        DomainCount = domains.Count;
    }

    [RelayCommand]
    private void ValidateAndNormalizeDomains()
    {
        if (string.IsNullOrWhiteSpace(DomainText))
        {
            DomainCount = 0;
            return;
        }

        var separators = new[] { '\n', '\r', ',', ' ' };
        var validDomains = DomainText.Split(separators, StringSplitOptions.RemoveEmptyEntries)
            .Select(d => d.Trim())
            .Where(d => !string.IsNullOrEmpty(d))
            .Select(NormalizeDomain)
            .Where(d => d != null)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        DomainCount = validDomains.Count;
        var normalizedText = string.Join("\n", validDomains);
        // Writing only on a real change avoids a redundant notification. When it does change,
        // OnDomainTextChanged recounts raw tokens, which then match the normalized count because
        // each line holds one domain with no separators.
        if (normalizedText != DomainText)
        {
            DomainText = normalizedText;
        }
    }

    private static string? NormalizeDomain(string domain)
    {
        // Remove protocol
        var normalized = Regex.Replace(domain, @"^(https?://)?", "", RegexOptions.IgnoreCase);
        // Remove www prefix
        normalized = Regex.Replace(normalized, @"^(www\.)?", "", RegexOptions.IgnoreCase);
        // Remove everything after first slash
        var slashIndex = normalized.IndexOf('/');
        if (slashIndex >= 0)
            normalized = normalized[..slashIndex];

        // Validate pattern: at least one dot, valid TLD
        // Allow subdomains as well
        var subdomainPattern = @"^[a-zA-Z0-9-]+\.[a-zA-Z0-9.-]+\.[a-zA-Z]{2,}$";
        // standardPattern takes one label plus an alphabetic TLD of two or more letters
        // ("example.com"); subdomainPattern needs at least three labels ("a.example.co.uk").
        // Neither accepts underscores or a trailing dot.
        var standardPattern = @"^[a-zA-Z0-9-]+\.[a-zA-Z]{2,}$";
        if (Regex.IsMatch(normalized, subdomainPattern) || Regex.IsMatch(normalized, standardPattern))
            return normalized;

        return null;
    }

    [RelayCommand]
    private void ClearDomains()
    {
        DomainText = "";
        DomainCount = 0;
    }

    [RelayCommand]
    private void ChooseInputFile()
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Text and CSV files|*.txt;*.csv|Text files|*.txt|CSV files|*.csv|All files|*.*",
            Title = "Select Input File"
        };

        if (dialog.ShowDialog() == true)
        {
            // The filter's "All files" entry lets any file be picked, so the extension is checked
            // again here, case-insensitively.
            var extension = Path.GetExtension(dialog.FileName).ToLowerInvariant();
            if (extension != ".txt" && extension != ".csv")
            {
                ShowStatus("Please select a .txt or .csv file only.");
                return;
            }
            InputFilePath = dialog.FileName;
            ShowStatus($"File selected: {Path.GetFileName(dialog.FileName)}");
        }
    }

    [RelayCommand]
    private void SelectOutputFile()
    {
        // Generate default filename with timestamp
        var timestamp = DateTime.Now.ToString("yyyy-MM-dd_HHmmss");
        var defaultFilename = $"dns_lookup_results_{timestamp}.csv";

        var dialog = new SaveFileDialog
        {
            Filter = "CSV files|*.csv",
            Title = "Select Output File",
            FileName = defaultFilename,
            DefaultExt = ".csv",
            AddExtension = true,
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
        };

        if (dialog.ShowDialog() == true)
        {
            OutputFilePath = dialog.FileName;
        }
    }

    public void HandleFileDrop(string filePath)
    {
        // Applies the same extension rule as ChooseInputFile to a dropped path; it does not switch
        // UseFileInput.
        var extension = Path.GetExtension(filePath).ToLowerInvariant();
        if (extension != ".txt" && extension != ".csv")
        {
            ShowStatus("Please drop a .txt or .csv file only.");
            return;
        }
        InputFilePath = filePath;
        ShowStatus($"File loaded: {Path.GetFileName(filePath)}");
    }

    [RelayCommand]
    private async Task StartProcessingAsync()
    {
        // Checks run in order: output first, then input. Each failure only shows a status and
        // leaves IsProcessing false.
        if (string.IsNullOrEmpty(OutputFilePath))
        {
            ShowStatus("Please select an output file.");
            return;
        }

        string inputPath;
        bool isFileMode;

        if (UseFileInput)
        {
            if (string.IsNullOrEmpty(InputFilePath))
            {
                ShowStatus("Please select an input file.");
                return;
            }
            inputPath = InputFilePath;
            isFileMode = true;
        }
        else
        {
            // Normalizing here also rewrites DomainText in the box, so the temp file holds exactly
            // the validated list, one domain per line.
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

            // A GUID in the name keeps repeated runs from sharing a temp file.
            var tempFile = Path.Combine(Path.GetTempPath(), $"obrobex_domains_{Guid.NewGuid():N}.txt");
            try
            {
                await File.WriteAllTextAsync(tempFile, DomainText);
                inputPath = tempFile;
                // isFileMode false marks inputPath as temp data for the finally block to delete.
                isFileMode = false;
            }
            catch (Exception ex)
            {
                ShowStatus($"Error saving domain list: {ex.Message}");
                return;
            }
        }

        // This flips CanStart and CanStop through OnIsProcessingChanged. Only HandleStateChanged
        // clears it; nothing here does after the await.
        IsProcessing = true;
        Progress = 0;
        ProgressInfo = "Processing domains...";
        ErrorMessage = "";
        WasStopped = false;

        ShowStatus("Scan starting, this may take a while...");

        // Created after every early return, so a rejected start never leaves a source behind.
        _cts = new CancellationTokenSource();

        var args = new ScriptExecutionArgs
        {
            Mode = ScriptMode.QuickScan,
            InputFile = inputPath,
            OutputFile = OutputFilePath,
            IsFileMode = isFileMode
        };

        try
        {
            // Cancellation thrown by the run is caught here; any other exception leaves the
            // command after the finally block runs.
            await _executor.ExecuteAsync(args, _cts.Token);
        }
        catch (OperationCanceledException)
        {
            // Expected when stopping
        }
        finally
        {
            _cts?.Dispose();
            _cts = null;

            // Clean up temp file if in domains mode
            if (!isFileMode && File.Exists(inputPath))
            {
                // Any deletion error is ignored, and the file then stays in the temp folder.
                try { File.Delete(inputPath); } catch { }
            }
        }
    }

    [RelayCommand]
    private void StopProcessing()
    {
        // WasStopped is already true by the time a Stopped state reaches the dispatcher. Both the
        // token and the executor's own Stop are used to end the run.
        ShowStatus("Stopping process... Please be patient");
        WasStopped = true;
        _cts?.Cancel();
        _executor.Stop();
    }

    [RelayCommand]
    private void GoBack()
    {
        // Ignored while a scan runs; ForceGoBack is the path that stops the scan first.
        if (IsProcessing)
            return;
        MainWindowViewModel.Instance.GoBack();
    }

    /// <summary>
    /// Force navigate back - stops any running process first.
    /// </summary>
    public void ForceGoBack()
    {
        // Navigation waits 300 ms on a continuation, then runs on the UI dispatcher via Invoke.
        StopProcessing();
        // Give a brief moment for process to terminate
        Task.Delay(300).ContinueWith(_ =>
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                MainWindowViewModel.Instance.GoBack();
            });
        });
    }

    [RelayCommand]
    private void DismissCompletionDialog()
    {
        // Clears the inputs and status fields but leaves UseFileInput, ErrorMessage and
        // WasStopped; the start of the next run resets the last two.
        ShowCompletionDialog = false;

        // Reset form for new input
        DomainText = "";
        OutputFilePath = null;
        InputFilePath = null;
        DomainCount = 0;
        StatusMessage = "";
        StatusMessageVisible = false;
        Progress = 0;
        ProgressInfo = "";
    }

    [RelayCommand]
    private void OpenCopyright()
    {
        try
        {
            // Opens the address through the shell, which hands it to the default handler; any
            // launch error is swallowed.
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://dns-tools.example/",
                UseShellExecute = true
            });
        }
        catch { }
    }

    private void ShowStatus(string message)
    {
        // Each call schedules its own hide after 3 s. The comparison keeps an older timer from
        // hiding a newer message: with A at 0 s and B at 2 s, B stays visible until 5 s.
        StatusMessage = message;
        StatusMessageVisible = true;

        // Auto-hide after 3 seconds
        Task.Delay(3000).ContinueWith(_ =>
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                if (StatusMessage == message)
                    StatusMessageVisible = false;
            });
        });
    }

    private void HandleProgressChanged(int progress)
    {
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            Progress = progress;
        });
    }

    private void HandleStateChanged(ProcessState state)
    {
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            // Completed and Stopped both end processing and show the completion dialog; Failed
            // shows the error instead. Any other state leaves IsProcessing as it is.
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
                    break;
            }
        });
    }

    private void HandleOutputChanged(string output)
    {
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            ProgressInfo = ExtractProgressInfo(output);
        });
    }

    /// <summary>
    /// Prefers the last line containing "Progress:", clipped to 60 chars (an 80-char line becomes
    /// "..." plus its last 57). Otherwise it uses the last line, clipped to 50 chars ("..." plus
    /// the last 47).
    /// </summary>
    private static string ExtractProgressInfo(string output)
    {
        if (string.IsNullOrEmpty(output))
            return "Processing domains...";

        // Splits on '\n' only, so a trailing '\r' remains until Trim removes it.
        var lines = output.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        foreach (var line in lines.Reverse())
        {
            if (line.Contains("Progress:"))
            {
                var trimmed = line.Trim();
                if (trimmed.Length > 60)
                    return "..." + trimmed[(trimmed.Length - 57)..];
                return trimmed;
            }
        }

        var last = lines.LastOrDefault()?.Trim() ?? "";
        if (last.Length > 50)
            return "..." + last[(last.Length - 47)..];
        // A last line of only whitespace trims to empty and falls back to the default text.
        return string.IsNullOrEmpty(last) ? "Processing domains..." : last;
    }
}
