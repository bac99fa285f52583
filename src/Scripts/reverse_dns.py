"""Reverse DNS Lookup: each IP address's PTR host names, to CSV."""
import sys

from dns_common import normalize_ip, parse_args, ptr_names, run_tool


def ptr_rows(resolver, address):
    names, error = ptr_names(resolver, address)
    yield {"IP Address": address, "Host Names": "; ".join(names), "Error": error or ""}


if __name__ == "__main__":
    sys.exit(run_tool(parse_args(), "IP Address", normalize_ip, ["IP Address", "Host Names", "Error"], ptr_rows))
