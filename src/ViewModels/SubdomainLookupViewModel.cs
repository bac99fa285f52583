using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.Input;
using ObroBex.Services;

namespace ObroBex.ViewModels;

/// <summary>
/// ViewModel for the Subdomain Lookup tool: domains, typed or from a .txt/.csv file, to a CSV of
/// the common subdomains that resolve.
/// </summary>
public partial class SubdomainLookupViewModel : LookupListViewModel
{
    public SubdomainLookupViewModel() : base(ScriptMode.Subdomain, "domain", "domains", "Subdomain lookup")
    {
    }

    [RelayCommand]
    private void ValidateAndNormalizeDomains() => ValidateAndNormalizeItems();

    /// <summary>
    /// As the domain tools do: no scheme, no leading www., nothing from the first slash.
    /// </summary>
    protected override string? Normalize(string text)
    {
        var normalized = Regex.Replace(text.Trim(), @"^(https?://)?(www\.)?", "", RegexOptions.IgnoreCase);
        var slashIndex = normalized.IndexOf('/');
        if (slashIndex >= 0)
            normalized = normalized[..slashIndex];
        return Regex.IsMatch(normalized, @"^([a-zA-Z0-9-]+\.)+[a-zA-Z]{2,}$") ? normalized : null;
    }
}
