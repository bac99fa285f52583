using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.Input;
using ObroBex.Services;

namespace ObroBex.ViewModels;

/// <summary>
/// ViewModel for the Reverse DNS Lookup tool: IPv4 and IPv6 addresses, typed or from a .txt/.csv
/// file, to a CSV of their PTR host names.
/// </summary>
public partial class ReverseDNSViewModel : LookupListViewModel
{
    public ReverseDNSViewModel() : base(ScriptMode.ReverseDNS, "IP address", "IP addresses", "Reverse DNS lookup")
    {
    }

    [RelayCommand]
    private void ValidateAndNormalizeIps() => ValidateAndNormalizeItems();

    /// <summary>
    /// Gives the address in its standard form: IPv4 as four dotted numbers, IPv6 compressed.
    /// IPAddress.TryParse alone would also take short forms such as "10.1" as IPv4.
    /// </summary>
    protected override string? Normalize(string text)
    {
        var candidate = text.Trim().Trim('[', ']');
        if (!IPAddress.TryParse(candidate, out var address))
            return null;
        if (address.AddressFamily == AddressFamily.InterNetwork &&
            !Regex.IsMatch(candidate, @"^\d{1,3}(\.\d{1,3}){3}$"))
            return null;
        return address.ToString();
    }
}
