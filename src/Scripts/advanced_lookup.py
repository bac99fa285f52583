"""Advanced Lookup and My Domains: QuickScan's records, with the DKIM records found under the
common selectors (or the --selectors given, comma-separated) and the country of each A address."""
import sys

from dns_common import domain_columns, domain_records, normalize_domain, parse_args, run_tool

if __name__ == "__main__":
    args = parse_args()
    selectors = [s.strip() for s in args.selectors.split(",") if s.strip()]
    sys.exit(run_tool(
        args, "Domain", normalize_domain, domain_columns(args.include_dkim, args.include_location),
        lambda resolver, domain: [domain_records(resolver, domain, args.include_dkim, args.include_location, selectors)],
        lambda i, total, domain: f"Progress: '{domain}' ({i}/{total} domains scanned)"))
