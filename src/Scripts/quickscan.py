"""Domain QuickScan: each domain's A, AAAA, MX, NS, SPF and DMARC records, to CSV."""
import sys

from dns_common import domain_columns, domain_records, normalize_domain, parse_args, run_tool

if __name__ == "__main__":
    sys.exit(run_tool(parse_args(), "Domain", normalize_domain, domain_columns(),
                      lambda resolver, domain: [domain_records(resolver, domain)]))
