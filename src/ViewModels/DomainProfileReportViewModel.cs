/*
 * Backs a WPF screen that collects up to twenty domains, typed or read from a .txt or .csv file,
 * along with reporter details and two optional logos, and hands them to a PythonExecutor to build
 * PDF profile reports. Typed text and file contents go through the same split, normalise and
 * de-duplicate pipeline. The result is written to a uniquely named temp file, whose path travels
 * with the other settings in a ScriptExecutionArgs and is deleted when the run ends. The
 * executor's progress, state and output events are marshalled through the application dispatcher
 * before they touch bindable properties. While SaveInfo is on, reporter details and the header
 * logo persist to the user's application-data folder, and the constructor reloads them.
 */
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ObroBex.Services;
using Microsoft.Win32;

namespace ObroBex.ViewModels;

public partial class DomainProfileReportViewModel : ObservableObject
{
    /// <summary>
    /// Batch limit applied to typed and file input alike; it drives HasValidInput, the over-limit
    /// flag, the count text and both limit checks in StartProcessingAsync.
    /// </summary>
    private const int MAX_DOMAIN_LINES = 20;
    /// <summary>
    /// Created for each run in StartProcessingAsync, then disposed and nulled in its finally block,
    /// so a StopProcessing call with no run in flight cancels nothing.
    /// </summary>
    private CancellationTokenSource? _cts;

    // App Data path for storing reporter info
    private static string AppDataPath
    {
        get
        {
            // Creates the folder on demand on every access, so each read or write through
            // ReporterFilePath and SavedLogoPath finds it present.
            var path = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "ObroBex");
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);
            return path;
        }
    }

    /// <summary>
    /// Holds JSON despite the .txt extension; SaveInformation writes it and LoadSavedInformation
    /// reads the keys organization, prepared_by, title and email.
    /// </summary>
    private static string ReporterFilePath => Path.Combine(AppDataPath, "Profile-Report-Information.txt");
    /// <summary>
    /// Fixed copy target for the header logo, kept under this name whatever the source image
    /// format; DetailsLogoPath equal to it marks the logo as the persisted copy.
    /// </summary>
    private static string SavedLogoPath => Path.Combine(AppDataPath, "saved_details_logo.png");

    /// <summary>
    /// Each [ObservableProperty] field generates a public property that raises change notification
    /// and calls the matching partial On...Changed method only when the new value differs.
    /// </summary>
    [ObservableProperty]
    private string? _outputFilePath;

    [ObservableProperty]
    private string? _inputFilePath;

    [ObservableProperty]
    private bool _useFileInput;

    [ObservableProperty]
    private bool _isProcessing;

    [ObservableProperty]
    private bool _statusMessageVisible;

    /// <summary>
    /// Holds the raw token count while typing (UpdateDomainCount), or the count of normalised,
    /// distinct domains after ValidateAndNormalizeDomains; StartProcessingAsync relies on the
    /// latter.
    /// </summary>
    [ObservableProperty]
    private int _domainCount;

    [ObservableProperty]
    private int _progress;

    [ObservableProperty]
    private bool _showCompletionDialog;

    /// <summary>
    /// Lets bindings tell a stopped run from a finished one, since HandleStateChanged opens the
    /// completion dialog for both; set by StopProcessing and cleared at each start.
    /// </summary>
    [ObservableProperty]
    private bool _wasStopped;

    // Reporter Info
    [ObservableProperty]
    private string _organization = string.Empty;

    [ObservableProperty]
    private string _preparedBy = string.Empty;

    [ObservableProperty]
    private string _reporterTitle = string.Empty;

    [ObservableProperty]
    private string _reporterEmail = string.Empty;

    /// <summary>
    /// While true, every change to the four reporter fields rewrites the saved file, and switching
    /// it on writes at once.
    /// </summary>
    [ObservableProperty]
    private bool _saveInfo;

    // Logo paths
    [ObservableProperty]
    private string? _mainLogoPath;

    [ObservableProperty]
    private string? _detailsLogoPath;

    // Computed properties
    public bool HasValidInput
    {
        // File mode only checks that a path is chosen, because the file's domain count is checked
        // when StartProcessingAsync reads it; text mode needs 1 to 20 tokens.
        get
        {
            if (UseFileInput)
                return !string.IsNullOrEmpty(InputFilePath);
            return DomainCount > 0 && DomainCount <= MAX_DOMAIN_LINES;
        }
    }
    public bool HasOutput => !string.IsNullOrEmpty(OutputFilePath);
    /// <summary>
    /// These derived properties have no backing field, so the On...Changed handlers below raise
    /// them; a new dependency must be added to those handlers or bindings go stale.
    /// </summary>
    public bool CanStart => !IsProcessing && HasValidInput && HasOutput;
    public bool CanStop => IsProcessing;
    public bool IsDomainCountOverLimit => DomainCount > MAX_DOMAIN_LINES;
    public bool HasMainLogo => !string.IsNullOrEmpty(MainLogoPath);
    public bool HasDetailsLogo => !string.IsNullOrEmpty(DetailsLogoPath);

    public string DomainCountText
    {
        get
        {
            // Example: a count of 1 gives "1 domain validated", and 25 gives "25 domains validated
            // - Limit exceeded (20 max)".
            if (DomainCount == 0)
                return $"One domain per line. Maximum {MAX_DOMAIN_LINES} domains.";
            var limitMessage = IsDomainCountOverLimit ? $" - Limit exceeded ({MAX_DOMAIN_LINES} max)" : "";
            return $"{DomainCount} domain{(DomainCount == 1 ? "" : "s")} validated{limitMessage}";
        }
    }

    public string OutputFileName => string.IsNullOrEmpty(OutputFilePath)
        ? "Select PDF output location..."
        : Path.GetFileName(OutputFilePath);

    public string InputFileName => string.IsNullOrEmpty(InputFilePath)
        ? ""
        : Path.GetFileName(InputFilePath);

    public string MainLogoFileName => string.IsNullOrEmpty(MainLogoPath)
        ? "Select..."
        : Path.GetFileName(MainLogoPath);

    public string DetailsLogoFileName => string.IsNullOrEmpty(DetailsLogoPath)
        ? "Select..."
        : Path.GetFileName(DetailsLogoPath);

    /// <summary>
    /// A single executor is reused for every run; its three events are subscribed once in the
    /// constructor.
    /// </summary>
    private readonly PythonExecutor _executor = new();

    [ObservableProperty]
    private string _domainText = string.Empty;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    [ObservableProperty]
    private string _progressInfo = string.Empty;

    [ObservableProperty]
    private string _progressSummary = string.Empty;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    [ObservableProperty]
    private bool _includeDKIM = true;

    [ObservableProperty]
    private bool _includeLocation = true;

    // Track current progress for progress bar calculation
    private string _currentProgressDomain = "";
    /// <summary>
    /// Last index and total parsed from script output; a zero total means nothing has been parsed
    /// yet, which keeps UpdateProgressTracking from writing a summary.
    /// </summary>
    private int _currentProgressIndex = 0;
    private int _currentProgressTotal = 0;

    public DomainProfileReportViewModel()
    {
        _executor.ProgressChanged += HandleProgressChanged;
        _executor.StateChanged += HandleStateChanged;
        _executor.OutputChanged += HandleOutputChanged;
        // Runs after the subscriptions. SaveInfo is still false while it assigns the reporter
        // fields, so those assignments do not write back to disk.
        LoadSavedInformation();
    }

    partial void OnDomainTextChanged(string value)
    {
        // Counts first so the derived properties raised next read the new count.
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

    /// <summary>
    /// Each of the four reporter handlers persists immediately when SaveInfo is on, so the saved
    /// file follows every change that reaches the property.
    /// </summary>
    partial void OnOrganizationChanged(string value)
    {
        if (SaveInfo)
            SaveInformation();
    }

    partial void OnPreparedByChanged(string value)
    {
        if (SaveInfo)
            SaveInformation();
    }

    partial void OnReporterTitleChanged(string value)
    {
        if (SaveInfo)
            SaveInformation();
    }

    partial void OnReporterEmailChanged(string value)
    {
        if (SaveInfo)
            SaveInformation();
    }

    /// <summary>
    /// Only the switch to true writes; switching off leaves existing files in place, and
    /// ClearSavedData is what removes them.
    /// </summary>
    partial void OnSaveInfoChanged(bool value)
    {
        if (value)
            SaveInformation();
    }

    partial void OnMainLogoPathChanged(string? value)
    {
        OnPropertyChanged(nameof(HasMainLogo));
        OnPropertyChanged(nameof(MainLogoFileName));
    }

    partial void OnDetailsLogoPathChanged(string? value)
    {
        OnPropertyChanged(nameof(HasDetailsLogo));
        OnPropertyChanged(nameof(DetailsLogoFileName));
    }

    private void UpdateDomainCount()
    {
        // Whitespace-only text counts as zero without splitting.
        if (string.IsNullOrWhiteSpace(DomainText))
        {
            DomainCount = 0;
            return;
        }

        // Splits on newlines, commas and spaces and counts every non-empty token, valid or not,
        // duplicates included; "a.com, a.com bad" gives 3.
        var domains = DomainText
            .Split(new[] { '\n', '\r', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(d => d.Trim())
            .Where(d => !string.IsNullOrEmpty(d))
            .ToList();

        DomainCount = domains.Count;
    }

    /// <summary>
    /// Rewrites the text box as one normalised, valid, distinct domain per line; "A.com" and
    /// "a.com" count as one. Assigning DomainText re-runs UpdateDomainCount, which gives the same
    /// count on the normalised text.
    /// </summary>
    [RelayCommand]
    private void ValidateAndNormalizeDomains()
    {
        // Empty text stops here and leaves the text box untouched.
        if (string.IsNullOrWhiteSpace(DomainText))
        {
            DomainCount = 0;
            return;
        }

        var domains = DomainText
            .Split(new[] { '\n', '\r', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(d => d.Trim())
            .Where(d => !string.IsNullOrEmpty(d))
            .Select(NormalizeDomain)
            .Where(d => d != null)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        DomainCount = domains.Count;

        var newText = string.Join("\n", domains);
        // Comparing first skips reassigning identical text; when the text differs,
        // OnDomainTextChanged recounts and raises the derived properties.
        if (newText != DomainText)
        {
            DomainText = newText;
        }
    }

    private static string? NormalizeDomain(string domain)
    {
        var normalized = Regex.Replace(
            domain, @"^(https?://)?", "", RegexOptions.IgnoreCase);
        normalized = Regex.Replace(
            normalized, @"^(www\.)?", "", RegexOptions.IgnoreCase);

        // Anything from the first '/' onward is dropped, including a path, a query after it or a
        // trailing slash.
        var slashIndex = normalized.IndexOf('/');
        if (slashIndex >= 0)
            normalized = normalized.Substring(0, slashIndex);

        // The first pattern needs three or more labels, such as "mail.example.co.uk", and the
        // second exactly two, such as "example.com"; a port, an underscore, a single label like
        // "localhost" or a one-letter last label fails both and yields null.
        var domainPattern = @"^[a-zA-Z0-9-]+\.[a-zA-Z0-9.-]+\.[a-zA-Z]{2,}$";
        var simpleDomainPattern = @"^[a-zA-Z0-9-]+\.[a-zA-Z]{2,}$";

        if (Regex.IsMatch(normalized, domainPattern) ||
            Regex.IsMatch(normalized, simpleDomainPattern))
            return normalized;

        return null;
    }

    [RelayCommand]
    private void ClearDomains()
    {
        DomainText = string.Empty;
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
            // The filter offers All files, so the extension is checked again after the dialog
            // closes; it is lower-cased first, so ".TXT" passes.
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
        // The yyyy-MM-dd_HHmmss stamp gives each suggested name a default that differs from one
        // second to the next.
        var date = DateTime.Now.ToString("yyyy-MM-dd_HHmmss");
        var defaultFileName = $"domain_profile_report_{date}.pdf";
        
        var dialog = new SaveFileDialog
        {
            Filter = "PDF files|*.pdf",
            Title = "Select PDF Output Location",
            FileName = defaultFileName,
            DefaultExt = ".pdf",
            AddExtension = true,
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
        };

        if (dialog.ShowDialog() == true)
        {
            OutputFilePath = dialog.FileName;
        }
    }

    [RelayCommand]
    private void SelectMainLogo()
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Image files|*.png;*.jpg;*.jpeg;*.gif;*.bmp|PNG files|*.png|JPEG files|*.jpg;*.jpeg|All files|*.*",
            Title = "Select Lookup Domain Logo"
        };

        if (dialog.ShowDialog() == true)
        {
            MainLogoPath = dialog.FileName;
        }
    }

    [RelayCommand]
    private void SelectDetailsLogo()
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Image files|*.png;*.jpg;*.jpeg;*.gif;*.bmp|PNG files|*.png|JPEG files|*.jpg;*.jpeg|All files|*.*",
            Title = "Select Report Header Logo"
        };

        if (dialog.ShowDialog() == true)
        {
            DetailsLogoPath = dialog.FileName;
            // With SaveInfo on, the pick is copied to SavedLogoPath straight away and
            // DetailsLogoPath is repointed at the copy.
            if (SaveInfo)
            {
                SaveDetailsLogo();
            }
        }
    }

    [RelayCommand]
    private void ClearMainLogo()
    {
        MainLogoPath = null;
    }

    [RelayCommand]
    private void ClearDetailsLogo()
    {
        // Delete the saved logo image file if it's the saved file
        var wasSavedLogo = DetailsLogoPath == SavedLogoPath;
        // The comparison above is taken before clearing, since the path is null afterwards; a logo
        // picked while SaveInfo was off is only unlinked, never deleted.
        DetailsLogoPath = null;

        if (SaveInfo && wasSavedLogo)
        {
            try
            {
                // A failed delete is ignored, so the cleared path and the file on disk can
                // disagree.
                if (File.Exists(SavedLogoPath))
                    File.Delete(SavedLogoPath);
            }
            catch { }
        }
    }

    /// <summary>
    /// Public entry for drag and drop; applies the same extension rule as ChooseInputFile but
    /// leaves UseFileInput as it is.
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

    private void SaveInformation()
    {
        try
        {
            // The names of this anonymous object become the JSON keys LoadSavedInformation reads
            // back, so renaming one breaks loading.
            var info = new
            {
                organization = Organization,
                prepared_by = PreparedBy,
                title = ReporterTitle,
                email = ReporterEmail
            };
            var json = JsonSerializer.Serialize(info, new JsonSerializerOptions
            {
                WriteIndented = true
            });
            File.WriteAllText(ReporterFilePath, json);

            // Skips the copy when the logo already is the saved copy, because SaveDetailsLogo
            // deletes the target first and copying the file onto itself would then fail.
            if (!string.IsNullOrEmpty(DetailsLogoPath) && DetailsLogoPath != SavedLogoPath)
            {
                SaveDetailsLogo();
            }
        }
        catch
        {
            // Ignore save errors
        }
    }

    /// <summary>
    /// The old copy is deleted first because File.Copy without the overwrite flag throws when the
    /// target exists; copy errors are swallowed and leave DetailsLogoPath unchanged.
    /// </summary>
    private void SaveDetailsLogo()
    {
        if (string.IsNullOrEmpty(DetailsLogoPath))
            return;

        try
        {
            // Delete old saved image if exists
            if (File.Exists(SavedLogoPath))
                File.Delete(SavedLogoPath);

            File.Copy(DetailsLogoPath, SavedLogoPath);
            // After repointing, later saves see DetailsLogoPath equal to SavedLogoPath and skip
            // the copy; the assignment also raises OnDetailsLogoPathChanged.
            DetailsLogoPath = SavedLogoPath;
        }
        catch
        {
            // Ignore copy errors
        }
    }

    private void LoadSavedInformation()
    {
        try
        {
            if (File.Exists(ReporterFilePath))
            {
                var json = File.ReadAllText(ReporterFilePath);
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;

                // Each key is optional: a missing key leaves the field empty, a JSON null becomes
                // an empty string, and a non-string value throws into the catch, keeping the
                // fields set so far.
                if (root.TryGetProperty("organization", out var org))
                    Organization = org.GetString() ?? "";
                if (root.TryGetProperty("prepared_by", out var prep))
                    PreparedBy = prep.GetString() ?? "";
                if (root.TryGetProperty("title", out var title))
                    ReporterTitle = title.GetString() ?? "";
                if (root.TryGetProperty("email", out var email))
                    ReporterEmail = email.GetString() ?? "";

                // Reached only when the reporter file exists. Turning SaveInfo on fires
                // OnSaveInfoChanged, which rewrites the file with the loaded values;
                // DetailsLogoPath is still null then, so no logo copy runs.
                SaveInfo = true;
            }

            if (File.Exists(SavedLogoPath))
            {
                // The logo is restored on its own, even when no reporter file exists.
                DetailsLogoPath = SavedLogoPath;
            }
        }
        catch
        {
            // Ignore load errors
        }
    }

    [RelayCommand]
    private void ClearSavedData()
    {
        // SaveInfo is cleared last, so while it is still on each of these assignments rewrites the
        // reporter file; the deletes that follow remove those writes.
        Organization = string.Empty;
        PreparedBy = string.Empty;
        ReporterTitle = string.Empty;
        ReporterEmail = string.Empty;
        MainLogoPath = null;
        DetailsLogoPath = null;
        SaveInfo = false;

        try
        {
            if (File.Exists(ReporterFilePath))
                File.Delete(ReporterFilePath);
            if (File.Exists(SavedLogoPath))
                File.Delete(SavedLogoPath);
        }
        catch
        {
            // Ignore delete errors
        }

        ShowStatus("Saved data cleared.");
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

        if (UseFileInput)
        {
            if (string.IsNullOrEmpty(InputFilePath))
            {
                ShowStatus("Please select an input file.");
                return;
            }

            // Validate domain count from file
            try
            {
                // The limit applies after normalising and de-duplicating, so a 25-line file with 6
                // duplicate lines passes as 19 domains.
                var fileContent = await File.ReadAllTextAsync(InputFilePath);
                var fileDomains = ParseDomains(fileContent);

                if (fileDomains.Length > MAX_DOMAIN_LINES)
                {
                    ShowStatus($"Domain limit exceeded. Maximum {MAX_DOMAIN_LINES} domains allowed per batch.");
                    return;
                }

                if (fileDomains.Length == 0)
                {
                    ShowStatus("No valid domains found in the file.");
                    return;
                }

                // The GUID in the name keeps repeated runs from sharing a temp file.
                var tempFile = Path.Combine(
                    Path.GetTempPath(),
                    $"obrobex_profile_{Guid.NewGuid():N}.txt");
                await File.WriteAllTextAsync(tempFile, string.Join("\n", fileDomains));
                inputPath = tempFile;
            }
            catch (Exception ex)
            {
                ShowStatus($"Error reading file: {ex.Message}");
                return;
            }
        }
        else
        {
            // Normalises the text box in place so DomainCount reflects valid, distinct domains
            // before the two limit checks.
            ValidateAndNormalizeDomains();

            if (DomainCount == 0)
            {
                ShowStatus("Please enter at least one valid domain.");
                return;
            }

            if (DomainCount > MAX_DOMAIN_LINES)
            {
                ShowStatus($"Domain limit exceeded. Maximum {MAX_DOMAIN_LINES} domains allowed per batch.");
                return;
            }

            var tempFile = Path.Combine(Path.GetTempPath(), $"obrobex_profile_{Guid.NewGuid():N}.txt");
            try
            {
                // Re-parsing the already normalised text yields the same list that was just
                // counted.
                var domains = ParseDomains(DomainText);
                await File.WriteAllTextAsync(tempFile, string.Join("\n", domains));
                inputPath = tempFile;
            }
            catch (Exception ex)
            {
                ShowStatus($"Error saving domain list: {ex.Message}");
                return;
            }
        }

        // Handle save info
        if (SaveInfo)
        {
            // Persists the reporter settings before the run.
            SaveInformation();
        }

        // IsProcessing is set true here but reset only in HandleStateChanged, so Start re-enables
        // only after the executor reports Completed, Stopped or Failed.
        IsProcessing = true;
        Progress = 0;
        ProgressInfo = "Generating profile reports, this may take a while...";
        ProgressSummary = "";
        _currentProgressDomain = "";
        _currentProgressIndex = 0;
        _currentProgressTotal = 0;
        ErrorMessage = "";
        WasStopped = false;
        ShowStatus("Generating profile reports, this may take a while...");

        _cts = new CancellationTokenSource();

        // The executor receives the chosen file's base name without extension plus its directory;
        // the Desktop fallback applies only when the path has no directory part.
        var baseName = Path.GetFileNameWithoutExtension(OutputFilePath);
        var outputDir = Path.GetDirectoryName(OutputFilePath) ?? Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

        var args = new ScriptExecutionArgs
        {
            Mode = ScriptMode.ProfileReport,
            InputFile = inputPath,
            OutputFile = baseName,
            OutputDir = outputDir,
            IncludeLocation = IncludeLocation,
            IncludeDKIM = IncludeDKIM,
            Organization = Organization,
            PreparedBy = PreparedBy,
            Title = ReporterTitle,
            Email = ReporterEmail,
            MainLogoPath = MainLogoPath ?? "",
            DetailsLogoPath = DetailsLogoPath ?? ""
        };

        try
        {
            // Cancellation surfaces as OperationCanceledException and is swallowed, leaving the
            // final state to StateChanged; other exceptions propagate once the finally block has
            // run.
            await _executor.ExecuteAsync(args, _cts.Token);
        }
        catch (OperationCanceledException)
        {
            // User stopped, handled elsewhere
        }
        finally
        {
            // Runs whatever the outcome: the source is disposed and nulled so a later Stop skips
            // it, and the temp domain list is deleted.
            _cts?.Dispose();
            _cts = null;
            // Clean up temp file
            if (File.Exists(inputPath))
            {
                try { File.Delete(inputPath); } catch { }
            }
        }
    }

    private string[] ParseDomains(string text)
    {
        // The same pipeline as ValidateAndNormalizeDomains: split, trim, normalise, drop the nulls
        // from invalid entries and keep the first spelling among case-insensitive duplicates; the
        // null-forgiving operator is safe because the nulls are filtered.
        return text
            .Split(new[] { '\n', '\r', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(d => d.Trim())
            .Where(d => !string.IsNullOrEmpty(d))
            .Select(NormalizeDomain)
            .Where(d => d != null)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray()!;
    }

    [RelayCommand]
    private void StopProcessing()
    {
        // Clears the tracking, then both cancels the token and asks the executor to stop;
        // IsProcessing stays true until a state event arrives.
        ShowStatus("Stopping process... Please be patient");
        _currentProgressDomain = "";
        _currentProgressIndex = 0;
        _currentProgressTotal = 0;
        ProgressSummary = "";
        WasStopped = true;
        _cts?.Cancel();
        _executor.Stop();
    }

    [RelayCommand]
    private void GoBack()
    {
        // Navigation is refused during a run; ForceGoBack is the path that stops first.
        if (IsProcessing)
            return;
        MainWindowViewModel.Instance.GoBack();
    }

    public void ForceGoBack()
    {
        StopProcessing();
        // Gives the stop 300 ms before navigating; the continuation may run off the UI thread, so
        // navigation goes through the dispatcher.
        Task.Delay(300).ContinueWith(_ =>
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                MainWindowViewModel.Instance.GoBack();
            });
        });
    }

    [RelayCommand]
    private void DismissCompletionDialog()
    {
        // Resets the screen for a new batch; reporter details, logos, SaveInfo and the option
        // checkboxes are kept.
        ShowCompletionDialog = false;

        // Clear input fields
        DomainText = string.Empty;
        OutputFilePath = null;
        InputFilePath = null;
        DomainCount = 0;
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
            // UseShellExecute hands the URL to the system's default handler, and a failure to
            // launch is ignored; the two commands below work the same way.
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

    [RelayCommand]
    private void OpenInstructionsLink()
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "https://www.vendor.example/instructions/dns-explorer/",
                UseShellExecute = true
            });
        }
        catch { }
    }

    private void ShowStatus(string message)
    {
        StatusMessage = message;
        StatusMessageVisible = true;

        // Hides the message after three seconds only if it is still the current text, so a newer
        // message keeps its own timer; showing identical text twice lets the first timer hide it
        // early.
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
        // Dispatcher.Invoke blocks the raising thread until the UI thread has set the property.
        Application.Current.Dispatcher.Invoke(() =>
        {
            Progress = progress;
        });
    }

    private void HandleStateChanged(ProcessState state)
    {
        Application.Current.Dispatcher.Invoke(() =>
        {
            // Completed and Stopped both end processing and open the completion dialog; Failed
            // surfaces the executor's ErrorMessage and resets tracking without opening it, and any
            // other state changes nothing.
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
                    ShowStatus("Error: " + _executor.ErrorMessage);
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
            // Tracking runs before ExtractProgressInfo, and each scans the same output text on its
            // own.
            UpdateProgressTracking(output);
            ProgressInfo = ExtractProgressInfo(output);
        });
    }

    private void UpdateProgressTracking(string? output)
    {
        if (string.IsNullOrEmpty(output))
            return;

        // Scans lines from newest to oldest and stops at the first containing "Progress:" or
        // "Scanning"; e.g. "Scanning example.com... (3/10)" sets the domain to example.com and the
        // index to 3 of 10.
        var lines = output.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        foreach (var line in lines.Reverse())
        {
            var trimmed = line.Trim();
            // Look for patterns like "Progress: 1/10 domain.com" or "Scanning domain.com..."
            if (trimmed.Contains("Progress:") || trimmed.Contains("Scanning"))
            {
                // Try to extract domain
                var domainMatch = Regex.Match(trimmed, @"Scanning\s+(\S+)");
                if (domainMatch.Success)
                {
                    // \S+ also captures trailing dots such as the ellipsis in "Scanning
                    // example.com...", which TrimEnd removes.
                    _currentProgressDomain = domainMatch.Groups[1].Value.TrimEnd('.');
                }

                // Try to extract current progress (Format: "(N/M)")
                var progressMatch = Regex.Match(trimmed, @"\((\d+)/(\d+)\)");
                if (progressMatch.Success)
                {
                    if (int.TryParse(progressMatch.Groups[1].Value, out int current) &&
                        int.TryParse(progressMatch.Groups[2].Value, out int total) &&
                        total > 0)
                    {
                        // An index above the total is clamped, so "(12/10)" shows 10 of 10 and 100
                        // percent.
                        _currentProgressIndex = Math.Min(current, total);
                        _currentProgressTotal = total;

                        // Update progress bar (top) to show percentage complete
                        var progressPercent = (double)_currentProgressIndex / _currentProgressTotal;
                        // The cast truncates: 3 of 10 gives 30, and 2 of 3 gives 66.
                        Progress = Math.Clamp((int)(progressPercent * 100), 0, 100);
                    }
                }

                // Update summary under progress bar
                if (_currentProgressTotal > 0 && !string.IsNullOrEmpty(_currentProgressDomain))
                {
                    // With no domain parsed yet but a known total, the else branch shows only the
                    // counts; with no total, the summary is left as it was.
                    ProgressSummary = $"Scanning {_currentProgressDomain} ({_currentProgressIndex} / {_currentProgressTotal})";
                }
                else if (_currentProgressTotal > 0)
                {
                    ProgressSummary = $"({_currentProgressIndex} / {_currentProgressTotal} domains scanned)";
                }
                
                // Only parse the first match we find in the most recent lines
                break;
            }
        }
    }

    private string ExtractProgressInfo(string output)
    {
        if (string.IsNullOrEmpty(output))
            return "Processing domains...";

        // Prefers the newest "Generated PDF:" or progress line, falls back to the last line, and
        // returns the placeholder for empty output.
        var lines = output.Split('\n', StringSplitOptions.RemoveEmptyEntries);

        // Look for key progress markers from the script output
        foreach (var line in lines.Reverse())
        {
            // Report generation
            if (line.Contains("Generated PDF:"))
            {
                var trimmed = line.Trim();
                // Keeps the last 67 characters after an ellipsis, so the result is at most 70
                // characters; an 80-character line loses its first 13.
                if (trimmed.Length > 70)
                    return "..." + trimmed.Substring(trimmed.Length - 67);
                return trimmed;
            }

            // Progress updates
            if (line.Contains("Progress:") || line.Contains("Scanning"))
            {
                var trimmed = line.Trim();
                if (trimmed.Length > 70)
                    return "..." + trimmed.Substring(trimmed.Length - 67);
                return trimmed;
            }
        }

        // The fallback uses a tighter limit: lines over 50 characters keep their last 47 after an
        // ellipsis.
        var lastLine = lines.LastOrDefault()?.Trim() ?? "";
        if (lastLine.Length > 50)
            return "..." + lastLine.Substring(lastLine.Length - 47);
        return !string.IsNullOrEmpty(lastLine) ? lastLine : "Processing domains...";
    }
}
