/*
 * Drives a WPF screen that merges the CSV files of one folder into a single output CSV by handing
 * the folder and output path to a PythonExecutor in combinator mode. The user picks a folder
 * through a native COM folder picker and an output file through a save dialog, and both paths feed
 * the derived display and enablement properties. Starting validates the inputs, resets progress
 * state and awaits the executor. The executor's progress, state and output events are marshalled
 * onto the UI thread to update bound properties. Stopping cancels the shared token source and
 * tells the executor to stop.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ObroBex.Services;
using Microsoft.Win32;

namespace ObroBex.ViewModels;

public partial class ReportCombinatorViewModel : ObservableObject
{
    /// <summary>
    /// The toolkit generates a public InputFolderPath property and the OnInputFolderPathChanged
    /// hook below, which raises the dependent derived properties.
    /// </summary>
    [ObservableProperty]
    private string? _inputFolderPath;

    [ObservableProperty]
    private string? _outputFilePath;

    /// <summary>
    /// True from a validated start until the executor reports Completed, Stopped or Failed;
    /// CanStart depends on it.
    /// </summary>
    [ObservableProperty]
    private bool _isProcessing;

    [ObservableProperty]
    private string _statusMessage = "";

    [ObservableProperty]
    private bool _statusMessageVisible;

    [ObservableProperty]
    private int _progress;

    [ObservableProperty]
    private string _progressInfo = "";

    [ObservableProperty]
    private string _errorMessage = "";

    [ObservableProperty]
    private bool _showCompletionDialog;

    /// <summary>
    /// Set by StopProcessing so the completion dialog can tell a user stop from a normal finish,
    /// since both states open the same dialog; reset only when the next run starts.
    /// </summary>
    [ObservableProperty]
    private bool _wasStopped;

    /// <summary>
    /// Exists only while StartCombineAsync is awaiting the executor; the finally block disposes it
    /// and sets it to null, so StopProcessing's null-conditional Cancel does nothing outside a run.
    /// </summary>
    private CancellationTokenSource? _cts;
    private readonly PythonExecutor _executor = new();

    public bool HasInputFolder => !string.IsNullOrEmpty(InputFolderPath);
    public bool HasOutput => !string.IsNullOrEmpty(OutputFilePath);

    /// <summary>
    /// True only when no run is active and both paths are non-empty.
    /// </summary>
    public bool CanStart => !IsProcessing && HasInputFolder && HasOutput;

    public string InputFolderName => string.IsNullOrEmpty(InputFolderPath)
        ? "Select folder containing CSV files..."
        : Path.GetFileName(InputFolderPath);

    public string OutputFileName => string.IsNullOrEmpty(OutputFilePath)
        ? "Select output location..."
        : Path.GetFileName(OutputFilePath);

    /// <summary>
    /// Handlers are attached once for the life of this view model and are never detached.
    /// </summary>
    public ReportCombinatorViewModel()
    {
        _executor.ProgressChanged += HandleProgressChanged;
        _executor.StateChanged += HandleStateChanged;
        _executor.OutputChanged += HandleOutputChanged;
    }

    /// <summary>
    /// Generated properties notify only for themselves, so each change hook also raises the derived
    /// properties that read the changed field.
    /// </summary>
    partial void OnInputFolderPathChanged(string? value)
    {
        OnPropertyChanged(nameof(HasInputFolder));
        OnPropertyChanged(nameof(CanStart));
        OnPropertyChanged(nameof(InputFolderName));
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
    }

    /// <summary>
    /// The toolkit turns this into SelectInputFolderCommand; a cancelled or failed picker returns
    /// null and leaves the current folder unchanged.
    /// </summary>
    [RelayCommand]
    private void SelectInputFolder()
    {
        var folder = ShowFolderBrowserDialog("Select Folder Containing CSV Files");

        if (!string.IsNullOrEmpty(folder))
        {
            InputFolderPath = folder;
            ShowStatus($"Folder selected: {Path.GetFileName(folder)}");
        }
    }

    [RelayCommand]
    private void SelectOutputFile()
    {
        // The timestamp format contains no colons or slashes, so the suggested name is a valid
        // file name and differs from run to run.
        var currentDateTime = DateTime.Now.ToString("yyyy-MM-dd_HHmmss");
        var defaultFileName = $"combined_csv_{currentDateTime}.csv";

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
    /// The toolkit strips the Async suffix and exposes this as StartCombineCommand.
    /// </summary>
    [RelayCommand]
    private async Task StartCombineAsync()
    {
        // Checks run cheapest first, so a missing path is reported before the file system is
        // touched.
        if (string.IsNullOrEmpty(InputFolderPath))
        {
            ShowStatus("Please select an input folder.");
            return;
        }

        if (string.IsNullOrEmpty(OutputFilePath))
        {
            ShowStatus("Please select an output file.");
            return;
        }

        if (!Directory.Exists(InputFolderPath))
        {
            ShowStatus("The selected folder does not exist.");
            return;
        }

        // Only the top level of the folder is searched; the file list is used just for the empty
        // check and the count shown, while the script receives the folder path itself.
        var csvFiles = Directory.GetFiles(InputFolderPath, "*.csv");
        if (csvFiles.Length == 0)
        {
            ShowStatus("No CSV files found in the selected folder.");
            return;
        }

        // IsProcessing is cleared only by HandleStateChanged, not when the await returns, so the
        // busy state follows the executor's reported state.
        IsProcessing = true;
        Progress = 0;
        ProgressInfo = $"Starting CSV combination process for {csvFiles.Length} file(s)...";
        ErrorMessage = "";
        WasStopped = false;
        ShowStatus("Combination starting...");

        _cts = new CancellationTokenSource();

        var args = new ScriptExecutionArgs
        {
            Mode = ScriptMode.Combinator,
            FolderPath = InputFolderPath,
            OutputFile = OutputFilePath
        };

        try
        {
            // A cancellation surfacing as OperationCanceledException is swallowed below; any other
            // exception leaves the method after the finally block runs.
            await _executor.ExecuteAsync(args, _cts.Token);
        }
        catch (OperationCanceledException)
        {
            // Expected when stopped
        }
        finally
        {
            _cts?.Dispose();
            _cts = null;
        }
    }

    /// <summary>
    /// Both the token and the executor's own Stop are used, so a run is signalled through whichever
    /// path the executor honours.
    /// </summary>
    [RelayCommand]
    private void StopProcessing()
    {
        ShowStatus("Stopping process...");
        WasStopped = true;
        _cts?.Cancel();
        _executor.Stop();
    }

    /// <summary>
    /// Navigation waits 300 ms after stopping, then runs on the UI thread because the continuation
    /// runs on a thread-pool thread.
    /// </summary>
    public void ForceGoBack()
    {
        StopProcessing();

        // Small delay to allow process termination
        Task.Delay(300).ContinueWith(_ =>
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                MainWindowViewModel.Instance.GoBack();
            });
        });
    }

    /// <summary>
    /// Clears the paths and progress shown for the next run; ErrorMessage and WasStopped are left
    /// as they are until the next start resets them.
    /// </summary>
    [RelayCommand]
    private void DismissCompletionDialog()
    {
        ShowCompletionDialog = false;

        // Reset state for next run
        InputFolderPath = null;
        OutputFilePath = null;
        StatusMessage = "";
        StatusMessageVisible = false;
        Progress = 0;
        ProgressInfo = "";
    }

    [RelayCommand]
    private void OpenCopyright()
    {
        // UseShellExecute lets the shell open the address in the default browser; any failure is
        // ignored so the command never throws.
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://vendor.example/",
                UseShellExecute = true
            });
        }
        catch
        {
            // Ignore errors opening URL
        }
    }

    [RelayCommand]
    private void OpenInstructionsLink()
    {
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://vendor.example/instructions/explorer/",
                UseShellExecute = true
            });
        }
        catch
        {
            // Ignore errors opening URL
        }
    }

    /// <summary>
    /// Each call starts its own 3-second timer; the timer hides the message only if no newer text
    /// has replaced it, so a later status stays visible for its full time.
    /// </summary>
    private void ShowStatus(string message)
    {
        StatusMessage = message;
        StatusMessageVisible = true;

        // Auto-hide after 3 seconds
        Task.Delay(3000).ContinueWith(_ =>
        {
            // The delay continuation runs off the UI thread, so bound properties are changed
            // through the dispatcher.
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (StatusMessage == message)
                {
                    StatusMessageVisible = false;
                }
            });
        });
    }

    /// <summary>
    /// Invoke runs the assignment on the UI thread and blocks the caller until it finishes, so
    /// updates stay in order whichever thread raises the event.
    /// </summary>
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
            // Completed and Stopped share one branch effect; Failed shows the executor's error
            // instead of the dialog, and any other state changes nothing.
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
        Application.Current.Dispatcher.Invoke(() =>
        {
            // Extract progress info from output lines
            ProgressInfo = ExtractProgressInfo(output);
        });
    }

    /// <summary>
    /// Extracts useful progress info from script output lines.
    /// Looks for patterns like "Progress: X/Y", "Processing file...", "Combined X rows", etc.
    /// </summary>
    private static string ExtractProgressInfo(string output)
    {
        // Returns the first line, scanning from the end, that holds a progress keyword; with none,
        // it returns the last non-empty line; otherwise a default text.
        if (string.IsNullOrEmpty(output))
            return "Processing CSV files...";

        // Split into lines and find the last meaningful one
        var lines = output.Split('\n', StringSplitOptions.RemoveEmptyEntries);

        // Look for progress-related lines from the end (most recent first)
        for (int i = lines.Length - 1; i >= 0; i--)
        {
            var line = lines[i];

            // Check for combinator-specific progress
            if (line.Contains("Progress:") || line.Contains("Processing") ||
                line.Contains("Combined") || line.Contains("SUCCESS") ||
                line.Contains("file(s)") || line.Contains("rows"))
            {
                var trimmed = line.Trim();
                // Long lines keep their end, where counts usually sit: an 80-character line
                // becomes "..." plus its last 57 characters, 60 characters in all.
                if (trimmed.Length > 60)
                    return "..." + trimmed.Substring(trimmed.Length - 57);
                return trimmed;
            }
        }

        // If no specific progress found, return the last non-empty line
        if (lines.Length > 0)
        {
            // The fallback limit is lower: a 70-character line becomes "..." plus its last 47
            // characters, 50 in all; a line that was only whitespace, such as "\r", trims to empty
            // and yields the default text.
            var lastLine = lines[^1].Trim();
            if (lastLine.Length > 50)
                return "..." + lastLine.Substring(lastLine.Length - 47);
            return string.IsNullOrEmpty(lastLine) ? "Processing CSV files..." : lastLine;
        }

        return "Processing CSV files...";
    }

    /// <summary>
    /// Shows a folder browser dialog using the native Windows folder picker.
    /// </summary>
    private static string? ShowFolderBrowserDialog(string title)
    {
        // Wraps the shell's IFileOpenDialog in folder-picking mode.
        var dialog = new NativeFolderBrowserDialog
        {
            Title = title
        };

        // Set the owner window handle if available
        var owner = IntPtr.Zero;
        // With a main window, its handle makes the picker modal to it; otherwise IntPtr.Zero shows
        // it unowned.
        if (Application.Current.MainWindow != null)
        {
            owner = new WindowInteropHelper(Application.Current.MainWindow).Handle;
        }

        return dialog.ShowDialog(owner) ? dialog.SelectedPath : null;
    }

    /// <summary>
    /// Native Windows Folder Browser Dialog using IFileOpenDialog with FOS_PICKFOLDERS
    /// </summary>
    private partial class NativeFolderBrowserDialog
    {
        /// <summary>
        /// COM interop calls these methods by vtable slot, so the declaration order must match the
        /// native interface exactly; methods that are never called are declared without parameters
        /// only to hold their slots.
        /// </summary>
        [ComImport]
        [Guid("42f85136-db7e-439c-85f1-e4075d135fc8")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IFileOpenDialog
        {
            /// <summary>
            /// PreserveSig returns the HRESULT instead of throwing, so a cancelled dialog comes
            /// back as a negative value rather than an exception.
            /// </summary>
            [PreserveSig]
            int Show([In] IntPtr parent);

            void SetFileTypes();
            void SetFileTypeIndex([In] uint iFileType);
            void GetFileTypeIndex(out uint piFileType);
            void Advise();
            void Unadvise();
            void SetOptions([In] FOS fos);
            void GetOptions(out FOS pfos);
            void SetDefaultFolder(IShellItem psi);
            void SetFolder(IShellItem psi);
            void GetFolder(out IShellItem ppsi);
            void GetCurrentSelection(out IShellItem ppsi);
            void SetFileName([In][MarshalAs(UnmanagedType.LPWStr)] string pszName);
            void GetFileName([MarshalAs(UnmanagedType.LPWStr)] out string pszName);
            void SetTitle([In][MarshalAs(UnmanagedType.LPWStr)] string pszTitle);
            void SetOkButtonLabel([In][MarshalAs(UnmanagedType.LPWStr)] string pszText);
            void SetFileNameLabel([In][MarshalAs(UnmanagedType.LPWStr)] string pszLabel);
            void GetResult(out IShellItem ppsi);
            void AddPlace(IShellItem psi, int alignment);
            void SetDefaultExtension([In][MarshalAs(UnmanagedType.LPWStr)] string pszDefaultExtension);
            void Close(int hr);
            void SetClientGuid();
            void ClearClientData();
            void SetFilter([MarshalAs(UnmanagedType.Interface)] IntPtr pFilter);
            void GetResults(out IShellItemArray ppenum);
            void GetSelectedItems([MarshalAs(UnmanagedType.Interface)] out IShellItemArray ppsai);
        }

        /// <summary>
        /// Only GetDisplayName is called; the other entries hold the slots in front of it.
        /// </summary>
        [ComImport]
        [Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellItem
        {
            void BindToHandler();
            void GetParent();
            void GetDisplayName([In] SIGDN sigdnName, [MarshalAs(UnmanagedType.LPWStr)] out string ppszName);
            void GetAttributes();
            void Compare();
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int SHCreateItemFromParsingName(
            [MarshalAs(UnmanagedType.LPWStr)] string pszPath,
            IntPtr pbc,
            ref Guid riid,
            [MarshalAs(UnmanagedType.Interface)] out IShellItem ppv);

        [DllImport("shell32.dll")]
        private static extern int SHCreateItemFromIDList(
            IntPtr pidl,
            ref Guid riid,
            out IShellItem ppv);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHILCreateFromPath(
            [MarshalAs(UnmanagedType.LPWStr)] string pszPath,
            out IntPtr ppIdl,
            ref uint rgflnOut);

        /// <summary>
        /// FOS_PICKFOLDERS makes the dialog choose folders instead of files, and
        /// FOS_FORCEFILESYSTEM limits it to items that have a file-system path.
        /// </summary>
        [Flags]
        private enum FOS : uint
        {
            FOS_PICKFOLDERS = 0x00000020,
            FOS_FORCEFILESYSTEM = 0x00000040,
            FOS_NOVALIDATE = 0x00000100,
            FOS_NOTESTFILECREATE = 0x00010000,
            FOS_DONTADDTORECENT = 0x02000000
        }

        private enum SIGDN : uint
        {
            /// <summary>
            /// Asks GetDisplayName for the item's full file-system path rather than its display
            /// label.
            /// </summary>
            SIGDN_FILESYSPATH = 0x80058000
        }

        public string Title { get; set; } = "Select Folder";
        public string? SelectedPath { get; private set; }

        public bool ShowDialog(IntPtr owner)
        {
            IFileOpenDialog? dialog = null;
            try
            {
                // The cast performs a COM QueryInterface for IFileOpenDialog on the new object.
                dialog = (IFileOpenDialog)new FileOpenDialogClass();

                // These methods are not PreserveSig, so a failing HRESULT throws COMException,
                // which the catch turns into false.
                dialog.SetOptions(FOS.FOS_PICKFOLDERS | FOS.FOS_FORCEFILESYSTEM);
                dialog.SetTitle(Title);

                var hr = dialog.Show(owner);
                // Any negative HRESULT, including the user cancelling, returns false and leaves
                // SelectedPath unchanged.
                if (hr < 0)
                    return false;

                dialog.GetResult(out var result);
                
                result.GetDisplayName(SIGDN.SIGDN_FILESYSPATH, out string path);
                SelectedPath = path;
                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                // Releases the runtime callable wrapper for the dialog on every path, whether it
                // succeeded, was cancelled or threw.
                if (dialog != null)
                    Marshal.ReleaseComObject(dialog);
            }
        }
    }
}
