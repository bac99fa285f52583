/*
 * Drives an email lookup screen: addresses come from a text box or from a chosen .txt/.csv file,
 * and with an output CSV path they go to a PythonExecutor run in email mode. Typed addresses are
 * split, matched against a regex, lowercased and de-duplicated, then written to a temporary file
 * that is deleted once the run ends. The executor reports progress, state and output through
 * events, which are marshalled to the UI dispatcher and become Progress, ProgressInfo, the
 * completion dialog or an error status. Derived flags such as CanStart have no backing field, so
 * the partial change hooks raise them by hand.
 */
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ObroBex.Services;
using Microsoft.Win32;

namespace ObroBex.ViewModels;

public partial class EmailExplorerViewModel : ObservableObject
{
    /// <summary>
    /// Limit on typed addresses only; file input is never counted against it.
    /// </summary>
    private const int MAX_EMAIL_LINES = 10000;
    private readonly PythonExecutor _executor = new();
    /// <summary>
    /// Exists only while a run is active: created in StartProcessingAsync, disposed and nulled in
    /// its finally block, and cancelled by StopProcessing if present.
    /// </summary>
    private CancellationTokenSource? _cts;

    [ObservableProperty]
    private string _emailText = "";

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

    [ObservableProperty]
    private int _emailCount;

    [ObservableProperty]
    private int _progress;

    [ObservableProperty]
    private string _progressInfo = "";

    [ObservableProperty]
    private string _errorMessage = "";

    [ObservableProperty]
    private bool _showCompletionDialog;

    [ObservableProperty]
    private bool _wasStopped;

    /// <summary>
    /// File mode needs only a path; text mode needs a count from 1 to 10000, so 10001 addresses
    /// make this false.
    /// </summary>
    public bool HasValidInput => UseFileInput ? !string.IsNullOrEmpty(InputFilePath) : EmailCount > 0 && EmailCount <= MAX_EMAIL_LINES;
    public bool HasOutput => !string.IsNullOrEmpty(OutputFilePath);
    public bool CanStart => !IsProcessing && HasValidInput && HasOutput;
    public bool CanStop => IsProcessing;
    public bool IsEmailCountOverLimit => EmailCount > MAX_EMAIL_LINES;
    /// <summary>
    /// The count comes from UpdateEmailCount, which splits but does not check addresses, so it can
    /// include entries the regex would later drop. Examples: 1 gives "1 email validated"; 10002
    /// gives "10002 emails validated • Limit exceeded (10000 max)".
    /// </summary>
    public string EmailCountText =>
        EmailCount == 0 ? "One email address per line (supports commas, spaces, or newlines)" :
        $"{EmailCount} email{(EmailCount == 1 ? "" : "s")} validated" +
        (IsEmailCountOverLimit ? $" • Limit exceeded ({MAX_EMAIL_LINES} max)" : "");

    public string OutputFileName => string.IsNullOrEmpty(OutputFilePath) ? "Select output location..." : Path.GetFileName(OutputFilePath);
    public string InputFileName => string.IsNullOrEmpty(InputFilePath) ? "" : Path.GetFileName(InputFilePath);

    /// <summary>
    /// The executor belongs to this instance; its events may arrive off the UI thread, which is why
    /// each handler goes through the dispatcher.
    /// </summary>
    public EmailExplorerViewModel()
    {
        _executor.ProgressChanged += HandleProgressChanged;
        _executor.StateChanged += HandleStateChanged;
        _executor.OutputChanged += HandleOutputChanged;
    }

    /// <summary>
    /// Runs on every text change, so the count and every flag derived from it stay current while
    /// typing.
    /// </summary>
    partial void OnEmailTextChanged(string value)
    {
        UpdateEmailCount();
        OnPropertyChanged(nameof(HasValidInput));
        OnPropertyChanged(nameof(CanStart));
        OnPropertyChanged(nameof(EmailCountText));
        OnPropertyChanged(nameof(IsEmailCountOverLimit));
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

    private void UpdateEmailCount()
    {
        if (string.IsNullOrWhiteSpace(EmailText))
        {
            EmailCount = 0;
            return;
        }

        var emails = EmailText
            .Split(['\n', '\r', ',', ' '], StringSplitOptions.RemoveEmptyEntries)
            .Select(e => e.Trim())
            .Where(e => !string.IsNullOrEmpty(e))
            .ToList();

        EmailCount = emails.Count;
    }

    [RelayCommand]
    private void ValidateAndNormalizeEmails()
    {
        if (string.IsNullOrWhiteSpace(EmailText))
        {
            EmailCount = 0;
            return;
        }

        var emails = EmailText
            .Split(['\n', '\r', ',', ' '], StringSplitOptions.RemoveEmptyEntries)
            .Select(e => e.Trim())
            .Where(e => !string.IsNullOrEmpty(e))
            .Select(NormalizeEmail)
            .Where(e => e != null)
            .Distinct()
            .ToList();

        // Update count
        EmailCount = emails.Count;
        
        // Update email text with validated normalized emails (one per line, no extra empty lines)
        var validatedText = string.Join("\n", emails);
        // Skipping the assignment when nothing changed avoids a needless change notification and
        // recount.
        if (validatedText != EmailText)
        {
            EmailText = validatedText;
        }
    }

    private static string? NormalizeEmail(string email)
    {
        const string emailRegex = @"^[a-zA-Z0-9._%+-]+@[a-zA-Z0-9.-]+\.[a-zA-Z]{2,}$";
        var trimmed = email.Trim();
        return Regex.IsMatch(trimmed, emailRegex) ? trimmed.ToLowerInvariant() : null;
    }

    [RelayCommand]
    private void ClearEmails()
    {
        EmailText = "";
        EmailCount = 0;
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
            // Only allow .txt and .csv files
            var extension = Path.GetExtension(dialog.FileName).ToLowerInvariant();
            // The dialog also offers "All files", so the extension is checked again after
            // selection.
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
        // Local time, so each default name differs from the last by at least one second.
        var timestamp = DateTime.Now.ToString("yyyy-MM-dd_HHmmss");
        var defaultFileName = $"email_dns_lookup_results_{timestamp}.csv";
        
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
    /// Applies the same .txt/.csv check as the dialog; it sets the path but leaves UseFileInput
    /// unchanged.
    /// </summary>
    public void HandleFileDrop(string filePath)
    {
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
        if (string.IsNullOrEmpty(OutputFilePath))
        {
            ShowStatus("Please select an output file.");
            return;
        }

        string inputPath;
        // The box stays clickable during a run, so the clean-up below follows the mode the run started with.
        bool isFileMode = UseFileInput;
        
        if (isFileMode)
        {
            if (string.IsNullOrEmpty(InputFilePath))
            {
                ShowStatus("Please select an input file.");
                return;
            }
            inputPath = InputFilePath;
        }
        else
        {
            // Validate and normalize emails before starting
            ValidateAndNormalizeEmails();
            
            if (EmailCount == 0)
            {
                ShowStatus("Please enter at least one valid email address.");
                return;
            }

            // Normalising can only shrink the list, but the limit is still checked on the cleaned
            // count.
            if (EmailCount > MAX_EMAIL_LINES)
            {
                ShowStatus($"Email limit exceeded. Maximum {MAX_EMAIL_LINES} emails allowed.");
                return;
            }

            // Save emails to temp file
            var tempFile = Path.Combine(Path.GetTempPath(), $"obrobex_emails_{Guid.NewGuid():N}.txt");
            try
            {
                await File.WriteAllTextAsync(tempFile, EmailText);
                inputPath = tempFile;
            }
            catch (Exception ex)
            {
                ShowStatus($"Error saving email list: {ex.Message}");
                return;
            }
        }

        IsProcessing = true;
        Progress = 0;
        ProgressInfo = "Processing emails...";
        ErrorMessage = "";
        WasStopped = false;
        ShowStatus("Scan starting, this may take a while...");

        _cts = new CancellationTokenSource();
        var args = new ScriptExecutionArgs
        {
            Mode = ScriptMode.Email,
            InputFile = inputPath,
            OutputFile = OutputFilePath
        };

        try
        {
            // Completion, stop and failure are reported through HandleStateChanged, which is where
            // IsProcessing is reset.
            await _executor.ExecuteAsync(args, _cts.Token);
        }
        catch (OperationCanceledException)
        {
            // Stopping is normal, not an error
        }
        finally
        {
            _cts?.Dispose();
            _cts = null;
            
            // Clean up temp file if used
            if (!isFileMode && File.Exists(inputPath))
            {
                // A failed delete is ignored so clean-up never raises from the finally block.
                try { File.Delete(inputPath); } catch { }
            }
        }
    }

    [RelayCommand]
    private void StopProcessing()
    {
        ShowStatus("Stopping process... Please be patient");
        // Set before cancelling so that when the Stopped state arrives, the dialog can tell a user
        // stop from normal completion.
        WasStopped = true;
        _cts?.Cancel();
        // Both the token and the executor's own Stop are used, covering the awaited call and the
        // running process.
        _executor.Stop();
    }

    [RelayCommand]
    private void GoBack()
    {
        // Navigation is refused during a run; ForceGoBack is the path that stops first.
        if (IsProcessing) return;
        MainWindowViewModel.Instance.GoBack();
    }

    public void ForceGoBack()
    {
        StopProcessing();
        // Gives the stop 300 ms to take effect, then navigates on the UI thread without checking
        // IsProcessing.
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
        // Resets the screen for a new run; UseFileInput and WasStopped are left as they were.
        ShowCompletionDialog = false;
        EmailText = "";
        OutputFilePath = null;
        InputFilePath = null;
        EmailCount = 0;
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
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://vendor.example/",
                UseShellExecute = true
            });
        }
        catch { }
    }

    private void ShowStatus(string message)
    {
        StatusMessage = message;
        StatusMessageVisible = true;
        
        // After 3 seconds the message is hidden only if it is still the current one, so a newer
        // message is not cut short by an older timer.
        Task.Delay(3000).ContinueWith(_ =>
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                if (StatusMessage == message) StatusMessageVisible = false;
            });
        });
    }

    private void HandleProgressChanged(int progress)
    {
        Application.Current.Dispatcher.Invoke(() =>
        {
            Progress = progress;
        });
    }

    private void HandleStateChanged(ProcessState state)
    {
        Application.Current.Dispatcher.Invoke(() =>
        {
            switch (state)
            {
                // Completed and Stopped both open the completion dialog; WasStopped tells them
                // apart.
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
                    // The error text is read from the executor at the moment the state arrives.
                    ErrorMessage = _executor.ErrorMessage;
                    ShowStatus($"Error: {_executor.ErrorMessage}");
                    break;
            }
        });
    }

    private void HandleOutputChanged(string output)
    {
        // Extract progress info from output
        Application.Current.Dispatcher.Invoke(() =>
        {
            // Each output event replaces the line shown; nothing is accumulated here.
            ProgressInfo = ExtractProgressInfo(output);
        });
    }

    private static string ExtractProgressInfo(string output)
    {
        if (string.IsNullOrEmpty(output))
            return "Processing emails...";
            
        // Splitting only on '\n' leaves any '\r' at line ends, which the later Trim calls remove.
        var lines = output.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        
        // Look for "Progress: X%" pattern
        foreach (var line in lines.Reverse())
        {
            if (line.Contains("Progress:"))
            {
                var trimmed = line.Trim();
                // Keeps the tail: an 80-character line becomes "..." plus its last 57 characters,
                // 60 in all.
                if (trimmed.Length > 60)
                    return "..." + trimmed.Substring(trimmed.Length - 57);
                return trimmed;
            }
        }
        
        // Without a progress line, the last line is shown instead with a tighter 50-character cap,
        // and the default text when it is empty.
        var lastLine = lines.LastOrDefault()?.Trim() ?? "";
        if (lastLine.Length > 50)
            return "..." + lastLine.Substring(lastLine.Length - 47);
        return !string.IsNullOrEmpty(lastLine) ? lastLine : "Processing emails...";
    }
}
