/*
 * Drives a bulk domain-lookup screen: it collects domains either as typed text or as a chosen
 * .txt/.csv file, requires an output CSV path, and hands both to the executor in advanced mode.
 * Typed text is normalized and deduplicated, then written to a temporary file that is deleted once
 * the run ends. The executor reports back through three events whose handlers move onto the UI
 * dispatcher, parse "Progress:" lines to update the percentage and summary, and clear IsProcessing
 * on completion, stop or failure. Flags such as CanStart are computed properties, so each partial
 * On...Changed hook must raise notifications for every flag that reads the property it watches.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using ObroBex.Services;

namespace ObroBex.ViewModels;

public partial class AdvancedLookupViewModel : ObservableObject
{
    /// <summary>
    /// One executor serves every run; its events are subscribed once in the constructor and never
    /// detached.
    /// </summary>
    private readonly PythonExecutor _executor = new();
    /// <summary>
    /// Exists only while a run is in progress: StartProcessingAsync creates it and disposes and
    /// nulls it in its finally block, so StopProcessing's null-conditional Cancel does nothing
    /// between runs.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Upper bound on typed domains, used by HasValidInput, IsDomainCountOverLimit and
    /// StartProcessingAsync; file input is never counted against it.
    /// </summary>
    private const int MAX_DOMAIN_LINES = 10_000;

    [ObservableProperty]
    private string _domainText = string.Empty;

    [ObservableProperty]
    private string? _outputFilePath;

    [ObservableProperty]
    private string? _inputFilePath;

    [ObservableProperty]
    private bool _useFileInput;

    [ObservableProperty]
    private bool _isProcessing;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    [ObservableProperty]
    private bool _statusMessageVisible;

    [ObservableProperty]
    private int _domainCount;

    [ObservableProperty]
    private int _progress;

    [ObservableProperty]
    private string _progressInfo = string.Empty;

    [ObservableProperty]
    private string _progressSummary = string.Empty;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    [ObservableProperty]
    private bool _showCompletionDialog;

    [ObservableProperty]
    private bool _wasStopped;

    [ObservableProperty]
    private bool _includeDKIM = true;

    [ObservableProperty]
    private bool _includeLocation = true;

    /// <summary>
    /// Last domain and counts parsed from a "Progress:" line; they persist across output events so
    /// a later line missing one part reuses the earlier value, and start, stop, failure and
    /// dismissal all reset them.
    /// </summary>
    private string _currentProgressDomain = string.Empty;
    private int _currentProgressIndex;
    private int _currentProgressTotal;

    public AdvancedLookupViewModel()
    {
        _executor.ProgressChanged += HandleProgressChanged;
        _executor.StateChanged += HandleStateChanged;
        _executor.OutputChanged += HandleOutputChanged;
    }

    /// <summary>
    /// The generated setter only notifies for DomainText itself, so every computed property that
    /// reads DomainCount must be raised here after the recount.
    /// </summary>
    partial void OnDomainTextChanged(string value)
    {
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

    /// <summary>
    /// CanStart and CanStop both read IsProcessing, so both need a fresh notification whenever a
    /// run starts or ends.
    /// </summary>
    partial void OnIsProcessingChanged(bool value)
    {
        OnPropertyChanged(nameof(CanStart));
        OnPropertyChanged(nameof(CanStop));
    }

    /// <summary>
    /// Gets a value indicating whether input is valid
    /// </summary>
    public bool HasValidInput => UseFileInput ? !string.IsNullOrEmpty(InputFilePath) : DomainCount > 0 && DomainCount <= MAX_DOMAIN_LINES;

    /// <summary>
    /// Gets a value indicating whether output is configured
    /// </summary>
    public bool HasOutput => !string.IsNullOrEmpty(OutputFilePath);

    /// <summary>
    /// Gets a value indicating whether processing can start
    /// </summary>
    public bool CanStart => !IsProcessing && HasValidInput && HasOutput;

    /// <summary>
    /// Gets a value indicating whether processing can be stopped
    /// </summary>
    public bool CanStop => IsProcessing;

    /// <summary>
    /// Gets a value indicating whether the domain count exceeds the limit
    /// </summary>
    public bool IsDomainCountOverLimit => DomainCount > MAX_DOMAIN_LINES;

    /// <summary>
    /// Gets a formatted text showing the current domain count
    /// </summary>
    public string DomainCountText
    {
        // Example: 1 token gives "1 domain validated"; 10,001 tokens give "10001 domains validated
        // • Limit exceeded (10000 max)".
        get
        {
            if (DomainCount == 0)
                return "One domain per line (supports commas, spaces, or newlines)";
            var limitText = IsDomainCountOverLimit ? $" • Limit exceeded ({MAX_DOMAIN_LINES} max)" : "";
            return $"{DomainCount} domain{(DomainCount == 1 ? "" : "s")} validated{limitText}";
        }
    }

    /// <summary>
    /// Gets a formatted text showing the output file name
    /// </summary>
    public string OutputFileName => string.IsNullOrEmpty(OutputFilePath) ? "Select output location..." : Path.GetFileName(OutputFilePath);

    /// <summary>
    /// Gets a formatted text showing the input file name
    /// </summary>
    public string InputFileName => string.IsNullOrEmpty(InputFilePath) ? "" : Path.GetFileName(InputFilePath);

    /// <summary>
    /// Updates the domain count based on current text
    /// </summary>
    private void UpdateDomainCount()
    {
        // Whitespace-only text short-circuits to zero, since splitting it would also yield
        // nothing.
        if (string.IsNullOrWhiteSpace(DomainText))
        {
            DomainCount = 0;
            return;
        }

        // Split by newlines, commas, and spaces - keep non-empty entries
        var lines = DomainText.Split(new[] { '\n', '\r', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.Trim())
            .Where(line => !string.IsNullOrEmpty(line))
            .ToList();

        DomainCount = lines.Count;
    }

    /// <summary>
    /// Validates and normalizes the current domain text
    /// </summary>
    [RelayCommand]
    private void ValidateAndNormalizeDomains()
    {
        if (string.IsNullOrWhiteSpace(DomainText))
        {
            DomainCount = 0;
            return;
        }

        // Split by newlines, commas, and spaces - only keep valid domains
        var domains = DomainText.Split(new[] { '\n', '\r', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.Trim())
            .Where(line => !string.IsNullOrEmpty(line))
            .Select(NormalizeDomain)
            .Where(d => d != null)
            .Cast<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        DomainCount = domains.Count;
        var normalizedText = string.Join("\n", domains);
        // Reassigning DomainText fires OnDomainTextChanged, which recounts the one-per-line text;
        // skipping the assignment when nothing changed avoids a redundant notification round.
        if (normalizedText != DomainText)
            DomainText = normalizedText;
    }

    private static string? NormalizeDomain(string domain)
    {
        // Remove any http:// or https:// prefix
        var normalized = Regex.Replace(domain, @"^(https?://)?", "", RegexOptions.IgnoreCase);

        // Remove any www. prefix
        normalized = Regex.Replace(normalized, @"^(www\.)?", "", RegexOptions.IgnoreCase);

        // Remove any trailing slash and path
        var slashIndex = normalized.IndexOf('/');
        if (slashIndex >= 0)
            normalized = normalized.Substring(0, slashIndex);

        // Validate domain (with or without subdomains)
        var pattern = @"^[a-zA-Z0-9-]+\.[a-zA-Z0-9.-]+\.[a-zA-Z]{2,}$";
        // Example: "mail.example.co.uk" matches pattern (label, dot, middle part, dot, TLD of two
        // or more letters), "example.com" matches simplePattern, while "localhost" and "example.c"
        // match neither and are dropped.
        var simplePattern = @"^[a-zA-Z0-9-]+\.[a-zA-Z]{2,}$";
        
        if (Regex.IsMatch(normalized, pattern) || Regex.IsMatch(normalized, simplePattern))
            return normalized;

        return null;
    }

    /// <summary>
    /// Clears the domain input text
    /// </summary>
    [RelayCommand]
    private void ClearDomains()
    {
        // Set explicitly because, when DomainText is already empty, no change event fires to reset
        // the count.
        DomainText = string.Empty;
        DomainCount = 0;
    }

    /// <summary>
    /// Opens a file dialog to choose input file
    /// </summary>
    [RelayCommand]
    private void ChooseInputFile()
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Text and CSV files|*.txt;*.csv|Text files|*.txt|CSV files|*.csv|All files|*.*",
            Title = "Select Input File"
        };

        // ShowDialog returns a nullable bool, so only an explicit true counts as a choice; cancel
        // leaves InputFilePath unchanged.
        if (dialog.ShowDialog() == true)
        {
            var fileExt = Path.GetExtension(dialog.FileName).ToLowerInvariant();
            // Checked again because the "All files" filter lets any file be picked; a rejected
            // pick keeps the previous InputFilePath.
            if (fileExt != ".txt" && fileExt != ".csv")
            {
                ShowStatus("Please select a .txt or .csv file only.");
                return;
            }
            
            InputFilePath = dialog.FileName;
            ShowStatus($"File selected: {Path.GetFileName(dialog.FileName)}");
        }
    }

    /// <summary>
    /// Opens a save file dialog for output
    /// </summary>
    [RelayCommand]
    private void SelectOutputFile()
    {
        // The timestamp gives each dialog a fresh default name, so a repeat run does not propose
        // overwriting the last file.
        var timestamp = DateTime.Now.ToString("yyyy-MM-dd_HHmmss");
        var defaultFileName = $"advanced_dns_lookup_{timestamp}.csv";
        
        var dialog = new SaveFileDialog
        {
            Filter = "CSV files|*.csv",
            Title = "Select Output File",
            FileName = defaultFileName,
            DefaultExt = ".csv",
            AddExtension = true,
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
        };

        if (dialog.ShowDialog() == true)
        {
            OutputFilePath = dialog.FileName;
        }
    }

    /// <summary>
    /// Handles drag-and-drop of files
    /// </summary>
    public void HandleFileDrop(string filePath)
    {
        // Same .txt/.csv rule as ChooseInputFile, applied to the path handed in by the view; the
        // file's content is not read here.
        var fileExt = Path.GetExtension(filePath).ToLowerInvariant();
        if (fileExt != ".txt" && fileExt != ".csv")
        {
            ShowStatus("Please drop a .txt or .csv file only.");
            return;
        }

        InputFilePath = filePath;
        ShowStatus($"File loaded: {Path.GetFileName(filePath)}");
    }

    /// <summary>
    /// Starts the advanced processing operation
    /// </summary>
    [RelayCommand]
    private async Task StartProcessingAsync()
    {
        // The command has no CanExecute, so the same conditions CanStart expresses are re-checked
        // before any work.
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
            // Normalizing first makes the limit check and the written file both use the
            // deduplicated, valid list.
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

            // The GUID in "N" format (32 hex digits, no hyphens) keeps the temp name unique;
            // isFileMode false marks this file for deletion in finally.
            var tempFile = Path.Combine(Path.GetTempPath(), $"obrobex_advanced_{Guid.NewGuid():N}.txt");
            try
            {
                await File.WriteAllTextAsync(tempFile, DomainText);
                inputPath = tempFile;
                isFileMode = false;
            }
            catch (Exception ex)
            {
                ShowStatus($"Error saving domain list: {ex.Message}");
                return;
            }
        }

        // Every progress field is reset before the run so values from a previous run never appear
        // on this one's display.
        IsProcessing = true;
        Progress = 0;
        ProgressInfo = "Processing domains...";
        ProgressSummary = "";
        _currentProgressDomain = "";
        _currentProgressIndex = 0;
        _currentProgressTotal = 0;
        ErrorMessage = "";
        WasStopped = false;
        ShowStatus("Advanced scan starting, this may take a while...");

        _cts = new CancellationTokenSource();

        var args = new ScriptExecutionArgs
        {
            Mode = ScriptMode.Advanced,
            InputFile = inputPath,
            OutputFile = OutputFilePath,
            IsFileMode = isFileMode,
            IncludeLocation = IncludeLocation,
            IncludeDKIM = IncludeDKIM
        };

        try
        {
            // This method never sets IsProcessing back to false; that happens in
            // HandleStateChanged. Cancellation is swallowed because a stop is reported through
            // WasStopped and the Stopped state.
            await _executor.ExecuteAsync(args, _cts.Token);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            _cts?.Dispose();
            _cts = null;
            
            // Deletes only the temp file made from typed text; a user's own input file is left
            // alone, and a failed delete is ignored.
            if (!isFileMode && File.Exists(inputPath))
            {
                try { File.Delete(inputPath); } catch { }
            }
        }
    }

    /// <summary>
    /// Stops the current processing operation
    /// </summary>
    [RelayCommand]
    private void StopProcessing()
    {
        // Tracking is cleared before cancelling so the summary stops naming a domain; IsProcessing
        // stays true until the executor reports a state.
        ShowStatus("Stopping process... Please be patient");
        _currentProgressDomain = "";
        _currentProgressIndex = 0;
        _currentProgressTotal = 0;
        ProgressSummary = "";
        WasStopped = true;
        _cts?.Cancel();
        _executor.Stop();
    }

    /// <summary>
    /// Command to go back to home view
    /// </summary>
    [RelayCommand]
    private void GoBack()
    {
        // Navigation is refused during a run; ForceGoBack is the path that stops first.
        if (IsProcessing)
        {
            return;
        }

        MainWindowViewModel.Instance.GoBack();
    }

    /// <summary>
    /// Forces navigation back, stopping any running process
    /// </summary>
    public void ForceGoBack()
    {
        StopProcessing();
        // The 300 ms delay runs on a thread-pool continuation, so navigation is marshalled back to
        // the dispatcher; it gives the stop a moment but does not wait for the executor's Stopped
        // state.
        Task.Delay(300).ContinueWith(_ =>
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                MainWindowViewModel.Instance.GoBack();
            });
        });
    }

    /// <summary>
    /// Dismisses the completion dialog and resets the form
    /// </summary>
    [RelayCommand]
    private void DismissCompletionDialog()
    {
        // Resets the form but leaves UseFileInput, IncludeDKIM, IncludeLocation, WasStopped and
        // ErrorMessage as they were; StartProcessingAsync resets the last two.
        ShowCompletionDialog = false;
        DomainText = string.Empty;
        OutputFilePath = null;
        InputFilePath = null;
        DomainCount = 0;
        StatusMessage = string.Empty;
        StatusMessageVisible = false;
        Progress = 0;
        ProgressInfo = "";
        ProgressSummary = "";
        _currentProgressDomain = "";
        _currentProgressIndex = 0;
        _currentProgressTotal = 0;
    }

    /// <summary>
    /// Opens copyright website
    /// </summary>
    [RelayCommand]
    private void OpenCopyright()
    {
        try
        {
            // UseShellExecute must be true for a URL to open through the shell's default handler;
            // any failure is ignored.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "https://dns-tools.example/",
                UseShellExecute = true
            });
        }
        catch { }
    }

    /// <summary>
    /// Opens IP2Location website
    /// </summary>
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

    private void ShowStatus(string message)
    {
        StatusMessage = message;
        StatusMessageVisible = true;
        // Example: message A at 0 s, message B at 1 s; at 3 s A's timer sees B and leaves it
        // visible, and B hides at 4 s. A repeated identical message is hidden by the earlier
        // timer.
        Task.Delay(3000).ContinueWith(_ =>
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (StatusMessage == message)
                    StatusMessageVisible = false;
            });
        });
    }

    private void HandleProgressChanged(int progress)
    {
        // Invoke runs the assignment on the UI thread whichever thread raised the event;
        // UpdateProgressTracking may later overwrite this value from parsed output.
        Application.Current.Dispatcher.Invoke(() => Progress = progress);
    }

    private void HandleStateChanged(ProcessState state)
    {
        Application.Current.Dispatcher.Invoke(() =>
        {
            // Completed and Stopped both open the completion dialog, told apart by WasStopped;
            // Failed copies the executor's error, and any other state changes nothing.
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
            // Tracking must run first, because ExtractProgressInfo picks its truncation width from
            // the total and domain it just set.
            UpdateProgressTracking(output);
            ProgressInfo = ExtractProgressInfo(output);
        });
    }

    /// <summary>
    /// Scans newest lines first and handles only the first containing "Progress:". Example:
    /// "Progress: 'example.com' (3/12 domains scanned)" sets index 3 of 12, Progress (int)(0.25 *
    /// 100) = 25, and summary "Scanning example.com (3 / 12)".
    /// </summary>
    private void UpdateProgressTracking(string output)
    {
        if (string.IsNullOrEmpty(output)) return;

        var lines = output.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        foreach (var line in lines.Reverse())
        {
            var trimmedLine = line.Trim();
            if (!trimmedLine.Contains("Progress:")) continue;

            var domainMatch = Regex.Match(trimmedLine, @"Progress:\s*'([^']+)'");
            if (domainMatch.Success)
                _currentProgressDomain = domainMatch.Groups[1].Value;

            var countMatch = Regex.Match(trimmedLine, @"\((\d+)/(\d+)\s+domains\s+scanned\)");
            if (countMatch.Success &&
                int.TryParse(countMatch.Groups[1].Value, out var current) &&
                int.TryParse(countMatch.Groups[2].Value, out var total) &&
                total > 0)
            {
                // Math.Min caps current so 13/12 reads 100%; the total > 0 test above rules out
                // dividing by zero.
                _currentProgressIndex = Math.Min(current, total);
                _currentProgressTotal = total;

                var progressPercentage = (double)_currentProgressIndex / _currentProgressTotal;
                Progress = Math.Clamp((int)(progressPercentage * 100), 0, 100);
            }

            if (_currentProgressTotal > 0 && !string.IsNullOrEmpty(_currentProgressDomain))
            {
                ProgressSummary = $"Scanning {_currentProgressDomain} ({_currentProgressIndex} / {_currentProgressTotal})";
            }
            else if (_currentProgressTotal > 0)
            {
                ProgressSummary = $"({_currentProgressIndex} / {_currentProgressTotal} domains scanned)";
            }

            // Stops after the newest progress line even when neither pattern matched, so older
            // lines never override it.
            break;
        }
    }

    /// <summary>
    /// Example: an 80-character progress line with a domain and total tracked becomes "..." plus
    /// its last 67 characters (70 in all); otherwise the limit is 60, and a non-progress last line
    /// is cut to 50.
    /// </summary>
    private string ExtractProgressInfo(string output)
    {
        if (string.IsNullOrEmpty(output)) return "Processing domains...";

        var lines = output.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        foreach (var line in lines.Reverse())
        {
            if (line.Contains("Progress:"))
            {
                var progressLine = line.Trim();
                if (_currentProgressTotal > 0 && !string.IsNullOrEmpty(_currentProgressDomain))
                {
                    return progressLine.Length > 70 ? "..." + progressLine.Substring(progressLine.Length - 67) : progressLine;
                }
                return progressLine.Length > 60 ? "..." + progressLine.Substring(progressLine.Length - 57) : progressLine;
            }
        }

        // With no progress line, the newest line is shown, falling back to the default text when
        // output has no non-empty lines.
        var lastLine = lines.LastOrDefault()?.Trim() ?? "";
        if (lastLine.Length > 50)
            return "..." + lastLine.Substring(lastLine.Length - 47);
        return !string.IsNullOrEmpty(lastLine) ? lastLine : "Processing domains...";
    }
}
