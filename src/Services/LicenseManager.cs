/*
 * Manages a product license against a remote subscription service and keeps a copy on disk. A
 * single lazily created instance loads any saved license when it is built. ActivateAsync,
 * VerifyAsync, DeactivateAsync and GetLicenseStatusAsync then each POST form data through
 * PostFormAsync and branch on the numeric code inside the JSON "response" object. Every request
 * carries the API key, and all but the assign step also send the machine identifier from
 * GetMachineId. A successful activation writes a five-line file that LoadLicenseFromFile reads
 * back, and CurrentLicense, IsLicenseValid and IsConnected are observable so a UI can bind to
 * them. The public async methods catch their own errors and return result values instead of
 * throwing.
 */
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ObroBex.Services;

public partial class LicenseManager : ObservableObject, IDisposable
{
    /// <summary>
    /// Set by Dispose so that a second call does nothing.
    /// </summary>
    private bool _disposed;
    private static LicenseManager? _instance;
    /// <summary>
    /// Sent as the api_key form field in every request this class makes.
    /// </summary>
    private const string ApiKey = "YOUR_API_KEY";
    /// <summary>
    /// Prefix for every endpoint path used below.
    /// </summary>
    private const string BaseUrl = "https://subscriptions.vendor.example/api/v1";

    /// <summary>
    /// The generated IsConnected property raises change notifications and follows the system's
    /// network availability from the constructor onward.
    /// </summary>
    [ObservableProperty]
    private bool _isConnected;

    /// <summary>
    /// Set by activation, verification, loading and clearing. It holds the last verdict and is not
    /// recomputed on read.
    /// </summary>
    [ObservableProperty]
    private bool _isLicenseValid;

    /// <summary>
    /// The license in memory. It is null until a file loads or an activation succeeds, and
    /// ClearLicense sets it back to null.
    /// </summary>
    [ObservableProperty]
    private LicenseInfo? _currentLicense;

    private readonly HttpClient _httpClient;
    private readonly string _licenseDir;
    private readonly string _licenseFilePath;

    /// <summary>
    /// The instance is created on first access, which also runs the constructor's file load.
    /// </summary>
    public static LicenseManager Instance => _instance ??= new LicenseManager();

    /// <summary>
    /// Private, so Instance is the only way to get this object.
    /// </summary>
    private LicenseManager()
    {
        var appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        _licenseDir = System.IO.Path.Combine(appDataPath, "ObroBex");
        _licenseFilePath = System.IO.Path.Combine(_licenseDir, "license_key.txt");

        // Each request gives up after 12 seconds. The resulting TaskCanceledException is turned
        // into a network error or a local fallback by the callers.
        _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
        _httpClient.DefaultRequestHeaders.Add("Accept", "application/json");
        _httpClient.DefaultRequestHeaders.Add("User-Agent", "ObroBex/1.0 (Windows)");

        // Writes the backing field directly, so no change notification fires while the object is
        // still being built.
        _isConnected = NetworkInterface.GetIsNetworkAvailable();
        NetworkChange.NetworkAvailabilityChanged += (_, e) => IsConnected = e.IsAvailable;

        // Load saved license from file
        LoadLicenseFromFile();
    }

    /// <summary>
    /// Returns the hardware UUID from WMI if one is usable, otherwise the registry MachineGuid,
    /// otherwise a fixed string. All machines that fail both lookups therefore share one
    /// identifier.
    /// </summary>
    public string GetMachineId()
    {
        try
        {
#pragma warning disable CA1416 // Platform compatibility - only called on Windows
            // The WMI query can throw on systems without WMI access. The empty catch below lets
            // the registry lookup run instead.
            using var searcher = new System.Management.ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct");
            foreach (var obj in searcher.Get())
            {
                var uuid = obj["UUID"]?.ToString();
                // An empty UUID or the all-F value is skipped, so the search moves on to the next
                // object or to the registry.
                if (!string.IsNullOrEmpty(uuid) && uuid != "FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF")
                    return uuid;
            }
#pragma warning restore CA1416
        }
        catch { }

        try
        {
#pragma warning disable CA1416
            // A missing key gives null, and the null-conditional calls turn that into an empty
            // string check instead of an exception.
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Cryptography");
            var machineGuid = key?.GetValue("MachineGuid")?.ToString();
            if (!string.IsNullOrEmpty(machineGuid)) return machineGuid;
#pragma warning restore CA1416
        }
        catch { }

        return "vendor.example";
    }

    /// <summary>
    /// Cleans and checks the inputs, asks the server to assign the key to the owner, then activates
    /// it for this machine. If the server reports code 201, it retries through the combined
    /// endpoint.
    /// </summary>
    public async Task<ActivationResult> ActivateAsync(string name, string email, string licenseKey)
    {
        name = SanitizeName(name);
        email = SanitizeEmail(email);
        // Keys are compared in upper case, so " abc-12 " is sent as "ABC-12".
        licenseKey = licenseKey.Trim().ToUpperInvariant();

        // The checks run after sanitizing, so input made only of spaces or control characters
        // counts as empty.
        if (string.IsNullOrWhiteSpace(name))
            return new ActivationResult { Success = false, Message = "Please enter your name." };

        if (!IsValidEmail(email))
            return new ActivationResult { Success = false, Message = "Please enter a valid email address." };

        if (string.IsNullOrWhiteSpace(licenseKey))
            return new ActivationResult { Success = false, Message = "Please enter a license key." };

        // The machine id is read once and reused, so the activation and the saved file hold the
        // same value.
        var machineId = GetMachineId();

        try
        {
            // Step 1: Assign license key
            var assignParams = new Dictionary<string, string>
            {
                ["api_key"] = ApiKey,
                ["license_key"] = licenseKey,
                ["owner_name"] = name,
                ["email"] = email
            };
            // The assign step's result only matters when the key is rejected. Any other code falls
            // through to activation.
            var assignResp = await PostFormAsync($"{BaseUrl}/assign-license-key", assignParams);
            if (assignResp is JsonElement ae)
            {
                var assignCode = ae.GetProperty("response").GetProperty("code").GetInt32();
                // Of the conditions here, only a code of 210 ends activation at this step.
                if (assignCode != 800 && assignCode != 801 && assignCode == 210)
                {
                    return MakeError(ErrorCategory.InvalidKey, $"Invalid license key.");
                }
            }

            // Step 2: Activate
            var activateParams = new Dictionary<string, string>
            {
                ["api_key"] = ApiKey,
                ["license_key"] = licenseKey,
                ["identifier"] = machineId
            };
            // GetProperty throws if "response" or "code" is missing. The generic catch at the
            // bottom then reports this as an Unknown error.
            var resp = await PostFormAsync($"{BaseUrl}/activate", activateParams);
            if (resp is not JsonElement json)
                return MakeError(ErrorCategory.Network, "Unable to connect to the license server.");

            var code = json.GetProperty("response").GetProperty("code").GetInt32();
            var message = json.GetProperty("response").GetProperty("message").GetString() ?? "";

            // Codes 300 and 301 both mean success. The license is saved to disk before the
            // observable properties change, so listeners see a state that is already persisted.
            if (code == 300 || code == 301)
            {
                var license = new LicenseInfo
                {
                    LicenseKey = licenseKey,
                    ActivationDate = DateTime.UtcNow.ToString("o"),
                    Email = email,
                    Name = name,
                    MachineId = machineId
                };
                SaveLicenseToFile(license);
                CurrentLicense = license;
                IsLicenseValid = true;
                return new ActivationResult { Success = true, Message = "License activated successfully!" };
            }
            else if (code == 201)
            {
                // Code 201 is what CategorizeError calls NotAssigned. This path retries with
                // assignment and activation in one request. Any exception it throws is caught by
                // this method's handlers.
                return await ActivateWithCombinedEndpointAsync(name, email, licenseKey, machineId);
            }
            else
            {
                // The server's own message becomes the result message, and the category only picks
                // the troubleshooting text.
                var category = CategorizeError(code);
                return MakeError(category, message);
            }
        }
        catch (TaskCanceledException)
        {
            return MakeError(ErrorCategory.Network, "Connection timed out. Please check your internet connection.");
        }
        catch (HttpRequestException)
        {
            return MakeError(ErrorCategory.Network, "Unable to connect to the license server. Please check your internet connection.");
        }
        catch (Exception ex)
        {
            return MakeError(ErrorCategory.Unknown, "Activation failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Sends assign and activate together, using owner_email instead of the email field used by the
    /// assign step. On codes 300 or 301 it saves the license exactly as the two-step path does.
    /// </summary>
    private async Task<ActivationResult> ActivateWithCombinedEndpointAsync(string name, string email, string licenseKey, string machineId)
    {
        var parameters = new Dictionary<string, string>
        {
            ["api_key"] = ApiKey,
            ["identifier"] = machineId,
            ["license_key"] = licenseKey,
            ["owner_email"] = email,
            ["owner_name"] = name
        };
        var resp = await PostFormAsync($"{BaseUrl}/assign-and-activate-license-key", parameters);
        if (resp is not JsonElement json)
            return MakeError(ErrorCategory.Network, "Unable to connect to the license server.");

        var code = json.GetProperty("response").GetProperty("code").GetInt32();
        var message = json.GetProperty("response").GetProperty("message").GetString() ?? "";

        if (code == 300 || code == 301)
        {
            var license = new LicenseInfo
            {
                LicenseKey = licenseKey,
                ActivationDate = DateTime.UtcNow.ToString("o"),
                Email = email,
                Name = name,
                MachineId = machineId
            };
            SaveLicenseToFile(license);
            CurrentLicense = license;
            IsLicenseValid = true;
            return new ActivationResult { Success = true, Message = "License activated successfully!" };
        }
        else
        {
            var category = CategorizeError(code);
            return MakeError(category, message);
        }
    }

    /// <summary>
    /// Checks the saved license with the server, then fetches its details to read the expiry date.
    /// If the server cannot be reached, it falls back to IsLicenseValidLocally.
    /// </summary>
    public async Task<ActivationResult> VerifyAsync()
    {
        if (CurrentLicense == null || string.IsNullOrEmpty(CurrentLicense.LicenseKey))
            return new ActivationResult { Success = false, Message = "No license found." };

        var machineId = GetMachineId();
        var parameters = new Dictionary<string, string>
        {
            ["api_key"] = ApiKey,
            ["identifier"] = machineId,
            ["license_key"] = CurrentLicense.LicenseKey,
            ["email"] = CurrentLicense.Email
        };

        try
        {
            var resp = await PostFormAsync($"{BaseUrl}/verify", parameters);
            if (resp is not JsonElement json)
                return MakeError(ErrorCategory.Network, "Unable to connect to the license server.");

            var code = json.GetProperty("response").GetProperty("code").GetInt32();

            // Any code other than 200 fails verification. The one exception is an Expired category
            // (code 205) inside the grace period.
            if (code != 200)
            {
                var category = CategorizeError(code);
                var message = json.GetProperty("response").GetProperty("message").GetString() ?? "Verification failed.";

                // The grace period is counted from the local activation date, not from the expiry
                // date, as IsWithinGracePeriod shows.
                if (category == ErrorCategory.Expired && IsWithinGracePeriod())
                {
                    IsLicenseValid = true;
                    return new ActivationResult
                    {
                        Success = true,
                        Message = "License expired but within grace period. Please renew soon.",
                        ErrorCategory = ErrorCategory.Expired
                    };
                }

                IsLicenseValid = false;
                return MakeError(category, message);
            }

            // Check expiration details
            var detailsParams = new Dictionary<string, string>
            {
                ["api_key"] = ApiKey,
                ["identifier"] = machineId,
                ["license_key"] = CurrentLicense.LicenseKey
            };
            // Verification has already passed by this point. The details request only adds the
            // expiry date and owner data, and if it fails to parse, the license still counts as
            // valid.
            var detailsResp = await PostFormAsync($"{BaseUrl}/get-license-key-details", detailsParams);
            if (detailsResp is JsonElement detailsJson)
            {
                var detailsCode = detailsJson.GetProperty("response").GetProperty("code").GetInt32();
                // Code 500 is the only details code read here. Any other code skips straight to
                // the valid result.
                if (detailsCode == 500)
                {
                    try
                    {
                        var licenseKey = detailsJson.GetProperty("response").GetProperty("licenseKey");
                        if (licenseKey.TryGetProperty("expires_at", out var expiresAtProp) &&
                            expiresAtProp.ValueKind == JsonValueKind.String)
                        {
                            var expiresAtStr = expiresAtProp.GetString();
                            // A date that fails to parse is treated as not expired. A past date
                            // either grants grace or ends verification as Expired.
                            if (DateTime.TryParse(expiresAtStr, out var expiresAt) && expiresAt < DateTime.UtcNow)
                            {
                                if (IsWithinGracePeriod())
                                {
                                    IsLicenseValid = true;
                                    CurrentLicense.ExpiresAt = expiresAtStr;
                                    return new ActivationResult
                                    {
                                        Success = true,
                                        Message = "License expired but within grace period. Please renew soon.",
                                        ErrorCategory = ErrorCategory.Expired
                                    };
                                }
                                IsLicenseValid = false;
                                return MakeError(ErrorCategory.Expired, "Your license has expired.");
                            }
                            // ExpiresAt lives only in memory. SaveLicenseToFile writes five lines
                            // without it, so CheckExpirationLocally only sees it after a verify in
                            // the same session.
                            CurrentLicense.ExpiresAt = expiresAtStr;
                        }
                        if (licenseKey.TryGetProperty("owner_name", out var ownerNameProp))
                            CurrentLicense.OwnerName = ownerNameProp.GetString();
                        if (licenseKey.TryGetProperty("owner_email", out var ownerEmailProp))
                            CurrentLicense.OwnerEmail = ownerEmailProp.GetString();
                    }
                    catch { }
                }
            }

            IsLicenseValid = true;
            return new ActivationResult { Success = true, Message = "License is valid." };
        }
        catch (TaskCanceledException)
        {
            // A timeout or a connection failure falls back to a check that only looks for a stored
            // key and email. It never contacts the server.
            IsLicenseValid = IsLicenseValidLocally();
            return new ActivationResult
            {
                Success = IsLicenseValid,
                Message = "Could not reach license server. Using local validation."
            };
        }
        catch (HttpRequestException)
        {
            IsLicenseValid = IsLicenseValidLocally();
            return new ActivationResult
            {
                Success = IsLicenseValid,
                Message = "Could not reach license server. Using local validation."
            };
        }
        catch (Exception ex)
        {
            // Unlike the network cases, this leaves IsLicenseValid at its previous value.
            return MakeError(ErrorCategory.Unknown, "Verification failed: " + ex.Message);
        }
    }

    /// <summary>
    /// True when a license is loaded with a non-empty key and email. Dates and the machine id are
    /// not checked.
    /// </summary>
    public bool IsLicenseValidLocally()
    {
        return CurrentLicense != null
            && !string.IsNullOrEmpty(CurrentLicense.LicenseKey)
            && !string.IsNullOrEmpty(CurrentLicense.Email);
    }

    /// <summary>
    /// Returns (false, null) when there is no license, no expiry, or an unparsable expiry, so
    /// "unknown" reads the same as "not expired".
    /// </summary>
    public (bool isExpired, DateTime? expiresAt) CheckExpirationLocally()
    {
        if (CurrentLicense is null || string.IsNullOrEmpty(CurrentLicense.ExpiresAt))
            return (false, null);

        if (DateTime.TryParse(CurrentLicense.ExpiresAt, out var expiresAt))
            return (expiresAt < DateTime.UtcNow, expiresAt);

        return (false, null);
    }

    /// <summary>
    /// Asks the server to release this machine's activation, and clears the local license only when
    /// the server confirms.
    /// </summary>
    public async Task<ActivationResult> DeactivateAsync()
    {
        if (CurrentLicense is null || string.IsNullOrEmpty(CurrentLicense.LicenseKey))
            return new ActivationResult { Success = false, Message = "No license to deactivate." };

        var machineId = GetMachineId();
        var parameters = new Dictionary<string, string>
        {
            ["api_key"] = ApiKey,
            ["license_key"] = CurrentLicense.LicenseKey,
            ["identifier"] = machineId
        };

        try
        {
            var resp = await PostFormAsync($"{BaseUrl}/deactivate", parameters);
            if (resp is not JsonElement json)
                return MakeError(ErrorCategory.Network, "Unable to connect to the license server.");

            var response = json.GetProperty("response");
            int code;
            // The code may arrive as a JSON number or a string. An unparsable string leaves code
            // at 0 and any other kind gives -1, and both take the failure branch.
            var codeProp = response.GetProperty("code");
            if (codeProp.ValueKind == JsonValueKind.Number)
                code = codeProp.GetInt32();
            else if (codeProp.ValueKind == JsonValueKind.String)
                int.TryParse(codeProp.GetString(), out code);
            else
                code = -1;

            var message = response.TryGetProperty("message", out var msgProp) ? (msgProp.GetString() ?? "") : "";

            // Codes 400 and 401 count as success. Only then are the file and the in-memory license
            // removed, so a failed call leaves this machine licensed.
            if (code == 400 || code == 401)
            {
                ClearLicense();
                return new ActivationResult { Success = true, Message = "License deactivated successfully." };
            }
            else
            {
                return new ActivationResult { Success = false, Message = $"Deactivation failed (code {code}): {message}" };
            }
        }
        catch (TaskCanceledException)
        {
            return MakeError(ErrorCategory.Network, "Connection timed out. Please check your internet connection.");
        }
        catch (HttpRequestException ex)
        {
            return MakeError(ErrorCategory.Network, $"Unable to connect to the license server: {ex.Message}");
        }
        catch (JsonException ex)
        {
            return MakeError(ErrorCategory.Unknown, $"Invalid response from server: {ex.Message}");
        }
        catch (Exception ex)
        {
            return MakeError(ErrorCategory.Unknown, $"Deactivation failed: {ex.GetType().Name} - {ex.Message}");
        }
    }

    /// <summary>
    /// The result of the deactivation is discarded, so activating the new key goes ahead even if
    /// releasing the old one failed.
    /// </summary>
    public async Task<ActivationResult> SwitchLicenseAsync(string name, string email, string newLicenseKey)
    {
        if (CurrentLicense is not null && !string.IsNullOrEmpty(CurrentLicense.LicenseKey))
        {
            await DeactivateAsync();
        }
        return await ActivateAsync(name, email, newLicenseKey);
    }

    /// <summary>
    /// Returns a status text for display. Code 500 means active, with an optional expiry; code 202
    /// means the key is not activated on this device.
    /// </summary>
    public async Task<(bool isActive, string? status, DateTime? expiresAt)> GetLicenseStatusAsync()
    {
        if (CurrentLicense is null || string.IsNullOrEmpty(CurrentLicense.LicenseKey))
            return (false, "No license", null);

        var machineId = GetMachineId();
        var parameters = new Dictionary<string, string>
        {
            ["api_key"] = ApiKey,
            ["license_key"] = CurrentLicense.LicenseKey,
            ["identifier"] = machineId
        };

        try
        {
            var resp = await PostFormAsync($"{BaseUrl}/get-license-key-details", parameters);
            if (resp is not JsonElement json)
                return (IsLicenseValid, "Unable to check", null);

            var code2 = json.GetProperty("response").GetProperty("code").GetInt32();
            if (code2 == 500)
            {
                DateTime? expiresAt2 = null;
                try
                {
                    var resp2 = json.GetProperty("response");
                    var licenseKey = resp2.GetProperty("licenseKey");
                    if (licenseKey.TryGetProperty("expires_at", out var expiresAtProp2) &&
                        expiresAtProp2.ValueKind == JsonValueKind.String)
                    {
                        // An unparsable date leaves expiresAt2 null, but the license is still
                        // reported as active.
                        if (DateTime.TryParse(expiresAtProp2.GetString(), out var dt))
                            expiresAt2 = dt;
                    }
                }
                catch { }
                return (true, "Active", expiresAt2);
            }
            else if (code2 == 202)
            {
                return (false, "Not activated on this device", null);
            }
            else
            {
                return (false, "Unknown", null);
            }
        }
        catch
        {
            return (IsLicenseValid, "Unable to check", null);
        }
    }

    /// <summary>
    /// True for seven days after the recorded activation date. For example, an activation on the
    /// 1st gives grace until the same time on the 8th. A missing or unparsable date gives false.
    /// </summary>
    public bool IsWithinGracePeriod()
    {
        if (CurrentLicense is null || string.IsNullOrEmpty(CurrentLicense.ActivationDate))
            return false;

        if (DateTime.TryParse(CurrentLicense.ActivationDate, out var activationDate))
        {
            var graceEnd = activationDate.AddDays(7);
            return DateTime.UtcNow <= graceEnd;
        }
        return false;
    }

    /// <summary>
    /// Resets memory first, then deletes the file. A failed delete is ignored, so the file may be
    /// loaded again at the next start.
    /// </summary>
    public void ClearLicense()
    {
        CurrentLicense = null;
        IsLicenseValid = false;
        try
        {
            if (System.IO.File.Exists(_licenseFilePath))
                System.IO.File.Delete(_licenseFilePath);
        }
        catch { }
    }

    /// <summary>
    /// Expects the five lines in the order SaveLicenseToFile writes them. Fewer lines or any read
    /// error leave CurrentLicense null.
    /// </summary>
    private void LoadLicenseFromFile()
    {
        try
        {
            if (!System.IO.File.Exists(_licenseFilePath)) return;
            var lines = System.IO.File.ReadAllLines(_licenseFilePath);
            if (lines.Length >= 5)
            {
                CurrentLicense = new LicenseInfo
                {
                    LicenseKey = lines[0],
                    ActivationDate = lines[1],
                    Email = lines[2],
                    Name = lines[3],
                    MachineId = lines[4]
                };
                // Validity here comes from the local check only. VerifyAsync must run to get the
                // server's verdict.
                IsLicenseValid = IsLicenseValidLocally();
            }
        }
        catch { }
    }

    /// <summary>
    /// Writes key, activation date, email, name and machine id, one per line. The order must match
    /// LoadLicenseFromFile.
    /// </summary>
    private void SaveLicenseToFile(LicenseInfo license)
    {
        try
        {
            // Creates the application folder if it is missing. Any write error is swallowed, so
            // activation still reports success without a saved file.
            System.IO.Directory.CreateDirectory(_licenseDir);
            var lines = new[] { license.LicenseKey, license.ActivationDate, license.Email, license.Name, license.MachineId };
            System.IO.File.WriteAllLines(_licenseFilePath, lines);
        }
        catch { }
    }

    /// <summary>
    /// Sends the parameters URL-encoded in key order and parses the reply as JSON. The HTTP status
    /// is not checked, so an error page that is not JSON throws from the deserializer.
    /// </summary>
    private async Task<JsonElement?> PostFormAsync(string url, Dictionary<string, string> parameters)
    {
        // With sorting, for example api_key, email, license_key and owner_name always appear in
        // that order in the body, whatever order the dictionary was filled in.
        var sortedParams = parameters.OrderBy(p => p.Key).Select(p => $"{WebUtility.UrlEncode(p.Key)}={WebUtility.UrlEncode(p.Value)}");
        var formContent = new StringContent(string.Join("&", sortedParams), Encoding.UTF8, "application/x-www-form-urlencoded");
        var resp = await _httpClient.PostAsync(url, formContent);
        var body = await resp.Content.ReadAsStringAsync();
        return JsonSerializer.Deserialize<JsonElement>(body);
    }

    /// <summary>
    /// Maps a server code to the category that chooses troubleshooting text. For example, 101 falls
    /// in the 100 to 103 range and gives Network, 205 gives Expired, and unlisted codes give
    /// Unknown.
    /// </summary>
    private static ErrorCategory CategorizeError(int code) => code switch
    {
        302 => ErrorCategory.LimitReached,
        210 => ErrorCategory.InvalidKey,
        201 => ErrorCategory.NotAssigned,
        202 => ErrorCategory.NotAssigned,
        >= 100 and <= 103 => ErrorCategory.Network,
        150 => ErrorCategory.Blocked,
        204 => ErrorCategory.Blocked,
        205 => ErrorCategory.Expired,
        801 => ErrorCategory.LimitReached,
        215 => ErrorCategory.Unknown,
        _ => ErrorCategory.Unknown
    };

    /// <summary>
    /// Builds a failed result that keeps the caller's message and adds fixed advice for the
    /// category.
    /// </summary>
    private static ActivationResult MakeError(ErrorCategory category, string message)
    {
        var troubleshooting = category switch
        {
            ErrorCategory.Network => "Check your internet connection and try again. If the problem persists, check that your firewall is not blocking connections to subscriptions.vendor.example.",
            ErrorCategory.Expired => "Your license has expired. Please visit https://vendor.example to renew your subscription.",
            ErrorCategory.Blocked => "Your license has been blocked. Please contact support at https://vendor.example/support/ for assistance.",
            ErrorCategory.InvalidKey => "The license key you entered is invalid. Please double-check your key and try again.",
            ErrorCategory.NotAssigned => "This license key has not been assigned. Please contact support at https://vendor.example/support/.",
            ErrorCategory.LimitReached => "The activation limit for this license has been reached. Please deactivate another device or contact support.",
            _ => "An unexpected error occurred. Please try again or contact support at https://vendor.example/support/."
        };
        return new ActivationResult { Success = false, Message = message, ErrorCategory = category, TroubleshootingInfo = troubleshooting };
    }

    /// <summary>
    /// Removes control characters first, then trims and collapses runs of whitespace. For example,
    /// "  Ann \t\n Lee " becomes "Ann  Lee" and then "Ann Lee". Because tabs are control
    /// characters, "Ann\tLee" becomes "AnnLee".
    /// </summary>
    private static string SanitizeName(string name)
    {
        name = new string(name.Where(c => !char.IsControl(c)).ToArray());
        name = Regex.Replace(name.Trim(), @"\s+", " ");
        return name;
    }

    private static string SanitizeEmail(string email)
    {
        email = new string(email.Where(c => !char.IsControl(c)).ToArray());
        return email.Trim().ToLowerInvariant();
    }

    private static bool IsValidEmail(string email)
    {
        return Regex.IsMatch(email, @"^[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,64}$");
    }

    /// <summary>
    /// Releases the shared HttpClient. The singleton reference stays, so later network calls on the
    /// instance fail and are caught by their handlers.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _httpClient.Dispose();
    }
}
