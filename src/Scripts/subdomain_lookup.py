"""Subdomain Lookup: the names from a list of common labels that resolve under each domain, with
their addresses, to CSV."""
import sys

from dns_common import DOES_NOT_EXIST, normalize_domain, parse_args, query, run_tool

LABELS = ["www", "mail", "ftp", "smtp", "pop", "imap", "webmail", "remote", "vpn", "api", "app", "blog",
          "dev", "test", "staging", "shop", "portal", "admin", "cdn", "m", "ns1", "ns2", "mx"]


def subdomain_rows(resolver, domain):
    _, error = query(resolver, domain, "SOA")
    if error:
        yield {"Domain": domain, "Error": error}
        return
    for label in LABELS:
        name = f"{label}.{domain}"
        v4, v6 = query(resolver, name, "A")[0], query(resolver, name, "AAAA")[0]
        if v4 or v6:
            yield {"Domain": domain, "Subdomain": name, "A": "; ".join(v4), "AAAA": "; ".join(v6)}


if __name__ == "__main__":
    sys.exit(run_tool(parse_args(), "Domain", normalize_domain,
                      ["Domain", "Subdomain", "A", "AAAA", "Error"], subdomain_rows))
