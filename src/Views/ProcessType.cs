namespace ObroBex.Views;

/// <summary>
/// The tool whose run ProcessCompletionDialog reports.
/// </summary>
public enum ProcessType
{
    QuickScan,
    AdvancedLookup,
    SubdomainLookup,
    ReverseDNSLookup,
    DomainProfileReport,
    EmailExplorer,
    MyDomains,
    MatchMerge,
    Combinator
}
