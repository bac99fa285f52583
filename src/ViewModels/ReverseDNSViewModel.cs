using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using ObroBex.Services;

namespace ObroBex.ViewModels;

/// <summary>
/// ViewModel for the Reverse DNS Lookup tool: IPv4 and IPv6 addresses, typed or from a .txt/.csv
/// file, to a CSV of their PTR host names.
/// </summary>
public partial class ReverseDNSViewModel : ObservableObject
{
    private const int MAX_IP_LINES = 10000;
    private static readonly char[] Separators = { '\n', '\r', ',', ' ' };

    private readonly PythonExecutor _executor = new();
    private CancellationTokenSource? _cts;

    [ObservableProperty] private string _ipText = "";
    [ObservableProperty] private string? _outputFilePath;
    [ObservableProperty] private string? _inputFilePath;
    [ObservableProperty] private bool _useFileInput;
    [ObservableProperty] private bool _isProcessing;
    [ObservableProperty] private string _statusMessage = "";
    [ObservableProperty] private bool _statusMessageVisible;
    [ObservableProperty] private int _ipCount;
    [ObservableProperty] private int _progress;
    [ObservableProperty] private string _progressInfo = "";
    [ObservableProperty] private string _errorMessage = "";
    [ObservableProperty] private bool _showCompletionDialog;
    [ObservableProperty] private bool _wasStopped;

    public bool HasValidInput => UseFileInput
        ? !string.IsNullOrEmpty(InputFilePath)
        : IpCount > 0 && IpCount <= MAX_IP_LINES;
    public bool HasOutput => !string.IsNullOrEmpty(OutputFilePath);
    public bool CanStart => !IsProcessing && HasValidInput && HasOutput;
    public bool CanStop => IsProcessing;
    public bool IsIpCountOverLimit => IpCount > MAX_IP_LINES;

    public string IpCountText
    {
        get
        {
            if (IpCount == 0)
                return "One IP address per line (supports commas, spaces, or newlines)";
            var limitText = IsIpCountOverLimit ? $" • Limit exceeded ({MAX_IP_LINES} max)" : "";
            return $"{IpCount} IP address{(IpCount == 1 ? "" : "es")} validated{limitText}";
        }
    }

    public string OutputFileName =>
        string.IsNullOrEmpty(OutputFilePath) ? "Select output location..." : Path.GetFileName(OutputFilePath);

    public string InputFileName =>
        string.IsNullOrEmpty(InputFilePath) ? "" : Path.GetFileName(InputFilePath);

    public ReverseDNSViewModel()
    {
        _executor.ProgressChanged += HandleProgressChanged;
        _executor.StateChanged += HandleStateChanged;
        _executor.OutputChanged += HandleOutputChanged;
    }

    partial void OnIpTextChanged(string value)
    {
        IpCount = IpText.Split(Separators, StringSplitOptions.RemoveEmptyEntries).Length;
        OnPropertyChanged(nameof(HasValidInput));
        OnPropertyChanged(nameof(CanStart));
        OnPropertyChanged(nameof(IpCountText));
        OnPropertyChanged(nameof(IsIpCountOverLimit));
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

    [RelayCommand]
    private void ValidateAndNormalizeIps()
    {
        var addresses = IpText.Split(Separators, StringSplitOptions.RemoveEmptyEntries)
            .Select(NormalizeIp)
            .Where(d => d != null)
            .Distinct()
            .ToList();
        var normalizedText = string.Join("\n", addresses);
        if (normalizedText != IpText)
            IpText = normalizedText;
    }

    /// <summary>
    /// Gives the address in its standard form: IPv4 as four dotted numbers, IPv6 compressed.
    /// IPAddress.TryParse alone would also take short forms such as "10.1" as IPv4.
    /// </summary>
    private static string? NormalizeIp(string text)
    {
        var candidate = text.Trim().Trim('[', ']');
        if (!IPAddress.TryParse(candidate, out var address))
            return null;
        if (address.AddressFamily == AddressFamily.InterNetwork &&
            !Regex.IsMatch(candidate, @"^\d{1,3}(\.\d{1,3}){3}$"))
            return null;
        return address.ToString();
    }

    [RelayCommand]
    private void ClearIps()
    {
        IpText = "";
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
            FileName = $"reverse_dns_results_{DateTime.Now:yyyy-MM-dd_HHmmss}.csv",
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
            ValidateAndNormalizeIps();
            if (IpCount == 0)
            {
                ShowStatus("Please enter at least one valid IP address.");
                return;
            }
            if (IpCount > MAX_IP_LINES)
            {
                ShowStatus($"IP address limit exceeded. Maximum {MAX_IP_LINES} addresses allowed.");
                return;
            }
            inputPath = Path.Combine(Path.GetTempPath(), $"obrobex_ips_{Guid.NewGuid():N}.txt");
            try
            {
                await File.WriteAllTextAsync(inputPath, IpText);
            }
            catch (Exception ex)
            {
                ShowStatus($"Error saving IP address list: {ex.Message}");
                return;
            }
        }

        IsProcessing = true;
        Progress = 0;
        ProgressInfo = "Processing IP addresses...";
        ErrorMessage = "";
        WasStopped = false;
        ShowStatus("Reverse DNS lookup starting, this may take a while...");
        _cts = new CancellationTokenSource();

        var args = new ScriptExecutionArgs
        {
            Mode = ScriptMode.ReverseDNS,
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

    [RelayCommand]
    private void GoBack()
    {
        if (IsProcessing)
            return;
        MainWindowViewModel.Instance.GoBack();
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
        IpText = "";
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
