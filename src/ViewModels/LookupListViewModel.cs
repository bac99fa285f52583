using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using ObroBex.Services;

namespace ObroBex.ViewModels;

/// <summary>
/// A look-up tool whose input is a list, typed or from a .txt/.csv file, and whose output is a
/// CSV file, in the pattern of DomainQuickScanViewModel. Each tool names its items, normalizes
/// them and gives its script mode.
/// </summary>
public abstract partial class LookupListViewModel : ObservableObject
{
    private const int MAX_ITEM_LINES = 10000;
    private static readonly char[] Separators = { '\n', '\r', ',', ' ' };

    private readonly PythonExecutor _executor = new();
    private readonly ScriptMode _mode;
    private readonly string _itemName;
    private readonly string _itemsName;
    private readonly string _toolName;
    private CancellationTokenSource? _cts;

    [ObservableProperty] private string _itemText = "";
    [ObservableProperty] private string? _outputFilePath;
    [ObservableProperty] private string? _inputFilePath;
    [ObservableProperty] private bool _useFileInput;
    [ObservableProperty] private bool _isProcessing;
    [ObservableProperty] private string _statusMessage = "";
    [ObservableProperty] private bool _statusMessageVisible;
    [ObservableProperty] private int _itemCount;
    [ObservableProperty] private int _progress;
    [ObservableProperty] private string _progressInfo = "";
    [ObservableProperty] private string _errorMessage = "";
    [ObservableProperty] private bool _showCompletionDialog;
    [ObservableProperty] private bool _wasStopped;

    public bool HasValidInput => UseFileInput
        ? !string.IsNullOrEmpty(InputFilePath)
        : ItemCount > 0 && ItemCount <= MAX_ITEM_LINES;
    public bool HasOutput => !string.IsNullOrEmpty(OutputFilePath);
    public bool CanStart => !IsProcessing && HasValidInput && HasOutput;
    public bool CanStop => IsProcessing;
    public bool IsItemCountOverLimit => ItemCount > MAX_ITEM_LINES;

    public string ItemCountText
    {
        get
        {
            if (ItemCount == 0)
                return $"One {_itemName} per line (supports commas, spaces, or newlines)";
            var limitText = IsItemCountOverLimit ? $" • Limit exceeded ({MAX_ITEM_LINES} max)" : "";
            return $"{ItemCount} {(ItemCount == 1 ? _itemName : _itemsName)} validated{limitText}";
        }
    }

    public string OutputFileName =>
        string.IsNullOrEmpty(OutputFilePath) ? "Select output location..." : Path.GetFileName(OutputFilePath);

    public string InputFileName =>
        string.IsNullOrEmpty(InputFilePath) ? "" : Path.GetFileName(InputFilePath);

    protected LookupListViewModel(ScriptMode mode, string itemName, string itemsName, string toolName)
    {
        _mode = mode;
        _itemName = itemName;
        _itemsName = itemsName;
        _toolName = toolName;
        _executor.ProgressChanged += HandleProgressChanged;
        _executor.StateChanged += HandleStateChanged;
        _executor.OutputChanged += HandleOutputChanged;
    }

    partial void OnItemTextChanged(string value)
    {
        ItemCount = ItemText.Split(Separators, StringSplitOptions.RemoveEmptyEntries).Length;
        OnPropertyChanged(nameof(HasValidInput));
        OnPropertyChanged(nameof(CanStart));
        OnPropertyChanged(nameof(ItemCountText));
        OnPropertyChanged(nameof(IsItemCountOverLimit));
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

    /// <summary>
    /// Rewrites the list as one valid, distinct item per line; the tool's validate command calls
    /// this.
    /// </summary>
    protected void ValidateAndNormalizeItems()
    {
        var items = ItemText.Split(Separators, StringSplitOptions.RemoveEmptyEntries)
            .Select(Normalize)
            .Where(i => i != null)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        var normalizedText = string.Join("\n", items);
        if (normalizedText != ItemText)
            ItemText = normalizedText;
    }

    /// <summary>
    /// The item in its standard form, or null when it is not a valid item.
    /// </summary>
    protected abstract string? Normalize(string text);

    [RelayCommand]
    private void ClearItems()
    {
        ItemText = "";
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
            SetInputFile(dialog.FileName, "Please select a .txt or .csv file only.", "File selected");
    }

    public void HandleFileDrop(string filePath)
    {
        SetInputFile(filePath, "Please drop a .txt or .csv file only.", "File loaded");
    }

    private void SetInputFile(string filePath, string refusal, string confirmation)
    {
        var extension = Path.GetExtension(filePath).ToLowerInvariant();
        if (extension != ".txt" && extension != ".csv")
        {
            ShowStatus(refusal);
            return;
        }
        InputFilePath = filePath;
        ShowStatus($"{confirmation}: {Path.GetFileName(filePath)}");
    }

    [RelayCommand]
    private void SelectOutputFile()
    {
        var dialog = new SaveFileDialog
        {
            Filter = "CSV files|*.csv",
            Title = "Select Output File",
            FileName = $"{_toolName.ToLowerInvariant().Replace(' ', '_')}_results_{DateTime.Now:yyyy-MM-dd_HHmmss}.csv",
            DefaultExt = ".csv",
            AddExtension = true,
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
        };
        if (dialog.ShowDialog() == true)
            OutputFilePath = dialog.FileName;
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
        var isFileMode = UseFileInput;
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
            ValidateAndNormalizeItems();
            if (ItemCount == 0)
            {
                ShowStatus($"Please enter at least one valid {_itemName}.");
                return;
            }
            if (ItemCount > MAX_ITEM_LINES)
            {
                ShowStatus($"{char.ToUpperInvariant(_itemName[0])}{_itemName[1..]} limit exceeded. Maximum {MAX_ITEM_LINES} {_itemsName} allowed.");
                return;
            }
            inputPath = Path.Combine(Path.GetTempPath(), $"obrobex_{_mode.ToString().ToLowerInvariant()}_{Guid.NewGuid():N}.txt");
            try
            {
                await File.WriteAllTextAsync(inputPath, ItemText);
            }
            catch (Exception ex)
            {
                ShowStatus($"Error saving {_itemName} list: {ex.Message}");
                return;
            }
        }

        IsProcessing = true;
        Progress = 0;
        ProgressInfo = $"Processing {_itemsName}...";
        ErrorMessage = "";
        WasStopped = false;
        ShowStatus($"{_toolName} starting, this may take a while...");
        _cts = new CancellationTokenSource();

        var args = new ScriptExecutionArgs
        {
            Mode = _mode,
            InputFile = inputPath,
            OutputFile = OutputFilePath,
            IsFileMode = isFileMode
        };

        try
        {
            await _executor.ExecuteAsync(args, _cts.Token);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            _cts?.Dispose();
            _cts = null;
            if (!isFileMode)
            {
                try { File.Delete(inputPath); } catch { }
            }
        }
    }

    [RelayCommand]
    private void StopProcessing()
    {
        ShowStatus("Stopping process... Please be patient");
        WasStopped = true;
        _cts?.Cancel();
        _executor.Stop();
    }

    public void ForceGoBack()
    {
        StopProcessing();
        Task.Delay(300).ContinueWith(_ =>
            System.Windows.Application.Current.Dispatcher.Invoke(() => MainWindowViewModel.Instance.GoBack()));
    }

    [RelayCommand]
    private void DismissCompletionDialog()
    {
        ShowCompletionDialog = false;
        ItemText = "";
        OutputFilePath = null;
        InputFilePath = null;
        StatusMessage = "";
        StatusMessageVisible = false;
        Progress = 0;
        ProgressInfo = "";
    }

    private void ShowStatus(string message)
    {
        StatusMessage = message;
        StatusMessageVisible = true;
        Task.Delay(3000).ContinueWith(_ =>
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                if (StatusMessage == message)
                    StatusMessageVisible = false;
            }));
    }

    private void HandleProgressChanged(int progress)
    {
        System.Windows.Application.Current.Dispatcher.Invoke(() => Progress = progress);
    }

    private void HandleStateChanged(ProcessState state)
    {
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            IsProcessing = false;
            if (state == ProcessState.Failed)
            {
                ErrorMessage = _executor.ErrorMessage;
                ShowStatus($"Error: {_executor.ErrorMessage}");
            }
            else
            {
                ShowCompletionDialog = true;
            }
        });
    }

    private void HandleOutputChanged(string output)
    {
        var line = output.Trim();
        if (line.Length > 60)
            line = "..." + line[^57..];
        System.Windows.Application.Current.Dispatcher.Invoke(() => ProgressInfo = line);
    }
}
