/*
 * Lets the user pick two CSV files and an output path, then runs a merge of the two on a chosen
 * matching column through a script executor and reports its progress. Dialog commands fill the
 * path properties, whose change handlers refresh the derived flags that make up CanStart.
 * StartMergeAsync builds the script arguments and awaits the executor, while the executor's
 * progress, output and state events are marshalled onto the UI thread to update the bound
 * properties. The cancellation source lives only during a run, so StopProcessing can cancel it. A
 * finished or stopped run shows a completion dialog, and dismissing it clears the form for the
 * next merge.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ObroBex.Services;
using Microsoft.Win32;

namespace ObroBex.ViewModels;

public partial class MatchCompareMergeViewModel : ObservableObject
{
    #region Observable Properties

    [ObservableProperty]
    private string? _inputFile1Path;

    [ObservableProperty]
    private string? _inputFile2Path;

    [ObservableProperty]
    private string? _outputFilePath;

    [ObservableProperty]
    private string _selectedMatchingColumn = "Domain";

    [ObservableProperty]
    private string _customColumnName = "";

    [ObservableProperty]
    private bool _isProcessing;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    [ObservableProperty]
    private bool _statusMessageVisible;

    [ObservableProperty]
    private int _progress;

    [ObservableProperty]
    private string _progressInfo = string.Empty;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    [ObservableProperty]
    private bool _showCompletionDialog;

    [ObservableProperty]
    private bool _wasStopped;

    #endregion

    #region Computed Properties

    /// <summary>
    /// Matches the "Custom" entry of MatchingColumnOptions; only then is CustomColumnName used as
    /// the match column.
    /// </summary>
    public bool IsCustomColumnSelected => SelectedMatchingColumn == "Custom";

    public bool HasInputFile1 => !string.IsNullOrEmpty(InputFile1Path);

    public bool HasInputFile2 => !string.IsNullOrEmpty(InputFile2Path);

    public bool HasOutput => !string.IsNullOrEmpty(OutputFilePath);

    /// <summary>
    /// Every condition must hold: both inputs, an output, no run in progress, and a non-blank
    /// custom name when Custom is chosen. For example, Custom with a name of "   " keeps this
    /// false.
    /// </summary>
    public bool CanStart => !IsProcessing && HasInputFile1 && HasInputFile2 && HasOutput
                           && (!IsCustomColumnSelected || !string.IsNullOrWhiteSpace(CustomColumnName));

    public string InputFile1Name => string.IsNullOrEmpty(InputFile1Path) 
        ? "Select first CSV file..." 
        : Path.GetFileName(InputFile1Path);

    public string InputFile2Name => string.IsNullOrEmpty(InputFile2Path) 
        ? "Select second CSV file..." 
        : Path.GetFileName(InputFile2Path);

    public string OutputFileName => string.IsNullOrEmpty(OutputFilePath) 
        ? "Select output location..." 
        : Path.GetFileName(OutputFilePath);

    #endregion

    #region Private Fields

    /// <summary>
    /// A single executor per view model; its three events are subscribed once in the constructor
    /// and drive all progress and state updates.
    /// </summary>
    private readonly PythonExecutor _executor = new();
    /// <summary>
    /// Non-null only while StartMergeAsync is running a merge, which lets StopProcessing cancel the
    /// current run.
    /// </summary>
    private CancellationTokenSource? _cts;

    public List<string> MatchingColumnOptions { get; } = new() 
    { 
        "Domain", "Email Address", "Message ID", "IP Address", "Custom" 
    };

    #endregion

    #region Constructor

    public MatchCompareMergeViewModel()
    {
        _executor.ProgressChanged += HandleProgressChanged;
        _executor.StateChanged += HandleStateChanged;
        _executor.OutputChanged += HandleOutputChanged;
    }

    #endregion

    #region Property Change Handlers

    /// <summary>
    /// The computed properties raise no change notices of their own, so each source change raises
    /// them by hand; without this the bindings would keep stale values.
    /// </summary>
    partial void OnInputFile1PathChanged(string? value)
    {
        OnPropertyChanged(nameof(HasInputFile1));
        OnPropertyChanged(nameof(CanStart));
        OnPropertyChanged(nameof(InputFile1Name));
    }

    partial void OnInputFile2PathChanged(string? value)
    {
        OnPropertyChanged(nameof(HasInputFile2));
        OnPropertyChanged(nameof(CanStart));
        OnPropertyChanged(nameof(InputFile2Name));
    }

    partial void OnOutputFilePathChanged(string? value)
    {
        OnPropertyChanged(nameof(HasOutput));
        OnPropertyChanged(nameof(CanStart));
        OnPropertyChanged(nameof(OutputFileName));
    }

    partial void OnSelectedMatchingColumnChanged(string value)
    {
        OnPropertyChanged(nameof(IsCustomColumnSelected));
        OnPropertyChanged(nameof(CanStart));
    }

    partial void OnCustomColumnNameChanged(string value)
    {
        OnPropertyChanged(nameof(CanStart));
    }

    /// <summary>
    /// CanStart also depends on IsProcessing, so the start button turns off during a run and back
    /// on afterwards.
    /// </summary>
    partial void OnIsProcessingChanged(bool value)
    {
        OnPropertyChanged(nameof(CanStart));
    }

    #endregion

    #region Commands

    [RelayCommand]
    private void SelectInputFile1()
    {
        var openFileDialog = new OpenFileDialog
        {
            Filter = "CSV files|*.csv|All files|*.*",
            Title = "Select First Input CSV File"
        };

        // ShowDialog returns a nullable bool, and only true means the user confirmed a file.
        if (openFileDialog.ShowDialog() == true)
        {
            // The dialog also offers "All files", so the extension is checked here. Lowercasing
            // accepts ".CSV", and a rejected pick leaves the previous path unchanged.
            var extension = Path.GetExtension(openFileDialog.FileName).ToLowerInvariant();
            if (extension != ".csv")
            {
                ShowStatus("Please select a .csv file only.");
                return;
            }

            InputFile1Path = openFileDialog.FileName;
            ShowStatus($"First file selected: {Path.GetFileName(openFileDialog.FileName)}");
        }
    }

    [RelayCommand]
    private void SelectInputFile2()
    {
        var openFileDialog = new OpenFileDialog
        {
            Filter = "CSV files|*.csv|All files|*.*",
            Title = "Select Second Input CSV File"
        };

        if (openFileDialog.ShowDialog() == true)
        {
            var extension = Path.GetExtension(openFileDialog.FileName).ToLowerInvariant();
            if (extension != ".csv")
            {
                ShowStatus("Please select a .csv file only.");
                return;
            }

            InputFile2Path = openFileDialog.FileName;
            ShowStatus($"Second file selected: {Path.GetFileName(openFileDialog.FileName)}");
        }
    }

    [RelayCommand]
    private void SelectOutputFile()
    {
        // Builds a default name from the date and time down to seconds, so picks made in different
        // seconds suggest different files.
        var timestamp = DateTime.Now.ToString("yyyy-MM-dd_HHmmss");
        var defaultFileName = $"merged_csv_{timestamp}.csv";

        var saveFileDialog = new SaveFileDialog
        {
            Filter = "CSV files|*.csv",
            Title = "Select Output File",
            FileName = defaultFileName,
            DefaultExt = ".csv",
            AddExtension = true,
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
        };

        if (saveFileDialog.ShowDialog() == true)
        {
            OutputFilePath = saveFileDialog.FileName;
        }
    }

    [RelayCommand]
    private async Task StartMergeAsync()
    {
        // These checks repeat the ones in CanStart, because the command has no CanExecute tied to
        // it and can run with incomplete input.
        if (string.IsNullOrEmpty(InputFile1Path) || string.IsNullOrEmpty(InputFile2Path))
        {
            ShowStatus("Please select both input files.");
            return;
        }

        if (string.IsNullOrEmpty(OutputFilePath))
        {
            ShowStatus("Please select an output file.");
            return;
        }

        // A custom name is trimmed before use, while the preset names are passed as they stand.
        var matchColumn = IsCustomColumnSelected ? CustomColumnName.Trim() : SelectedMatchingColumn;
        if (string.IsNullOrWhiteSpace(matchColumn))
        {
            ShowStatus("Please enter a custom column name.");
            return;
        }

        // Resets the state a previous run left behind before the new run starts.
        IsProcessing = true;
        Progress = 0;
        ProgressInfo = "Starting merge process...";
        ErrorMessage = string.Empty;
        WasStopped = false;
        ShowStatus("Merge starting...");

        // A fresh token source for each run, because a cancelled source cannot be reused.
        _cts = new CancellationTokenSource();

        var args = new ScriptExecutionArgs
        {
            Mode = ScriptMode.Merge,
            InputFile = InputFile1Path,
            InputFile2 = InputFile2Path,
            OutputFile = OutputFilePath,
            MatchColumn = matchColumn
        };

        try
        {
            await _executor.ExecuteAsync(args, _cts.Token);
            // StateChanged event handler will set IsProcessing = false when complete
        }
        catch (OperationCanceledException)
        {
            // Do nothing here, the StateChanged event handles it
        }
        finally
        {
            // Disposed and cleared after each run, so a later StopProcessing finds null and skips
            // the cancel.
            _cts?.Dispose();
            _cts = null;
        }
    }

    [RelayCommand]
    private void StopProcessing()
    {
        // Cancels the token and also calls the executor's own Stop, so both paths are used to end
        // the run. The Stopped state event then ends processing and shows the dialog.
        ShowStatus("Stopping process...");
        WasStopped = true;
        _cts?.Cancel();
        _executor.Stop();
    }

    /// <summary>
    /// Gives the stop 300 ms to take effect before navigating back. The continuation runs off the
    /// UI thread, so navigation goes through the dispatcher.
    /// </summary>
    public void ForceGoBack()
    {
        StopProcessing();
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
        // Setting the paths to null fires their change handlers, which turns CanStart off until
        // new files are chosen.
        ShowCompletionDialog = false;
        
        // Clear file paths
        InputFile1Path = null;
        InputFile2Path = null;
        OutputFilePath = null;
        
        // Clear status and progress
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
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "https://vendor.example/",
                UseShellExecute = true
            });
        }
        catch
        {
        }
    }

    [RelayCommand]
    private void OpenInstructionsLink()
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "https://vendor.example/instructions/dns-explorer/",
                UseShellExecute = true
            });
        }
        catch
        {
        }
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// Hides the message after three seconds only if no newer message has replaced it. For example,
    /// A is shown at 0 s and B at 1 s; at 3 s A's timer finds B and leaves it visible, and at 4 s
    /// B's timer hides it.
    /// </summary>
    private void ShowStatus(string message)
    {
        StatusMessage = message;
        StatusMessageVisible = true;
        
        Task.Delay(3000).ContinueWith(_ =>
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                if (StatusMessage == message)
                {
                    StatusMessageVisible = false;
                }
            });
        });
    }

    /// <summary>
    /// Executor events are marshalled onto the UI thread with Dispatcher.Invoke before they touch
    /// bound properties.
    /// </summary>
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
            // Completed and Stopped both end processing and open the completion dialog. Failed
            // copies the executor's error and shows it as a status message instead. Any other
            // state changes nothing.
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
    /// Picks a short line to show from the script's output. It takes the last line that contains a
    /// progress or result keyword, otherwise the last line, and falls back to a fixed text when
    /// there is nothing to show.
    /// </summary>
    private static string ExtractProgressInfo(string output)
    {
        if (string.IsNullOrEmpty(output))
            return "Processing merge...";

        // The text is split only on '\n', so a trailing '\r' stays on each line until Trim removes
        // it. Lines holding only '\r' are not dropped here.
        var lines = output.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        
        // Scans from the end so that the newest matching line wins.
        for (int i = lines.Length - 1; i >= 0; i--)
        {
            var line = lines[i];
            if (line.Contains("Progress:") || line.Contains("Merged") || line.Contains("written") || line.Contains("SUCCESS"))
            {
                var trimmed = line.Trim();
                // Caps the text at 60 characters. An 80-character line becomes "..." plus its last
                // 57 characters, 60 in all.
                return trimmed.Length > 60 ? "..." + trimmed[^57..] : trimmed;
            }
        }

        if (lines.Length > 0)
        {
            var lastLine = lines[^1].Trim();
            // The fallback line uses a tighter 50-character cap: "..." plus the last 47
            // characters.
            if (lastLine.Length > 50)
                return "..." + lastLine[^47..];
            // A last line that is empty after trimming, such as a lone '\r', falls through to the
            // default text.
            if (!string.IsNullOrEmpty(lastLine))
                return lastLine;
        }

        return "Processing merge...";
    }

    #endregion
}
