"""The look-ups that the DNS tools share: reading the item list, querying records, writing rows.

The resolver is the system's own, unless OBROBEX_DNS_SERVER ("host" or "host:port") names the
DNS server to ask instead.
"""
import argparse
import bisect
import csv
import io
import ipaddress
import os
import re
import sys

import dns.exception
import dns.rdatatype
import dns.resolver
import dns.reversename

SCRIPTS_DIR = os.path.dirname(os.path.abspath(__file__))
LOCATION_DB = os.environ.get("OBROBEX_IP2LOCATION_DB", os.path.join(SCRIPTS_DIR, "IP2LOCATION-LITE-DB1.CSV"))

DKIM_SELECTORS = ["default", "google", "selector1", "selector2", "k1", "k2", "s1", "s2", "dkim", "mail"]
DOES_NOT_EXIST = "Domain does not exist"


def make_resolver():
    server = os.environ.get("OBROBEX_DNS_SERVER", "").strip()
    resolver = dns.resolver.Resolver(configure=not server)
    if server:
        host, _, port = server.rpartition(":") if server.count(":") == 1 else (server, "", "")
        resolver.nameservers = [host]
        resolver.port = int(port or 53)
    resolver.timeout = 3
    resolver.lifetime = 6
    return resolver


def normalize_domain(text):
    """As the domain view models do: no scheme, no leading www., nothing from the first slash."""
    domain = re.sub(r"^(https?://)?(www\.)?", "", text.strip(), flags=re.IGNORECASE).split("/")[0]
    if re.match(r"^[a-zA-Z0-9-]+\.[a-zA-Z0-9.-]+\.[a-zA-Z]{2,}$", domain) or \
            re.match(r"^[a-zA-Z0-9-]+\.[a-zA-Z]{2,}$", domain):
        return domain
    return None


def normalize_email(text):
    email = text.strip()
    return email.lower() if re.match(r"^[a-zA-Z0-9._%+-]+@[a-zA-Z0-9.-]+\.[a-zA-Z]{2,}$", email) else None


def normalize_ip(text):
    try:
        return str(ipaddress.ip_address(text.strip().strip("[]")))
    except ValueError:
        return None


def read_items(path, header, normalize):
    """The valid items, distinct whatever their case, of a typed list or of the user's .txt or
    .csv file. A CSV file gives its column headed `header` when it has one, else every cell."""
    with open(path, encoding="utf-8-sig", newline="") as f:
        text = f.read()
    if path.lower().endswith(".csv"):
        rows = [row for row in csv.reader(io.StringIO(text)) if row]
        names = [cell.strip().lower() for cell in rows[0]] if rows else []
        if header.lower() in names:
            column = names.index(header.lower())
            cells = [row[column] for row in rows[1:] if len(row) > column]
        else:
            cells = [cell for row in rows for cell in row]
    else:
        cells = re.split(r"[\s,]+", text)
    items, seen = [], set()
    for cell in cells:
        item = normalize(cell)
        if item and item.lower() not in seen:
            seen.add(item.lower())
            items.append(item)
    return items


def record_text(record):
    if record.rdtype == dns.rdatatype.TXT:
        return b"".join(record.strings).decode("utf-8", "replace")
    return record.to_text().rstrip(".")


def query(resolver, name, rdtype):
    """(values, error) for name's records of one type. No records is not an error; a name that
    doesn't exist gives DOES_NOT_EXIST."""
    try:
        answer = resolver.resolve(name, rdtype, raise_on_no_answer=False)
        return [record_text(r) for r in answer], None
    except dns.resolver.NXDOMAIN:
        return [], DOES_NOT_EXIST
    except dns.exception.DNSException as e:
        return [], f"{rdtype} look-up failed ({type(e).__name__})"


def txt_starting(resolver, name, prefix):
    """(values, error) for name's TXT records that start with prefix; a name that doesn't exist
    has none, which is not an error."""
    values, error = query(resolver, name, "TXT")
    failed = error and error != DOES_NOT_EXIST
    return [v for v in values if v.lower().startswith(prefix)], f"{error} for {name}" if failed else None


def domain_records(resolver, domain, include_dkim=False, include_location=False, selectors=None):
    """One row of the domain's records: A, AAAA, MX, NS, SPF and DMARC, with DKIM and Location
    when asked for. A failed look-up is told in the row's Error column."""
    row = {"Domain": domain}
    addresses, error = query(resolver, domain, "A")
    if error == DOES_NOT_EXIST:
        row["Error"] = error
        return row
    errors = [error] if error else []
    row["A"] = "; ".join(addresses)
    for rdtype in ("AAAA", "MX", "NS"):
        values, error = query(resolver, domain, rdtype)
        row[rdtype] = "; ".join(values)
        errors += [error] if error else []
    for column, name, prefix in (("SPF", domain, "v=spf1"), ("DMARC", f"_dmarc.{domain}", "v=dmarc1")):
        values, error = txt_starting(resolver, name, prefix)
        row[column] = "; ".join(values)
        errors += [error] if error else []
    if include_dkim:
        found = []
        for s in selectors or DKIM_SELECTORS:
            values, error = txt_starting(resolver, f"{s}._domainkey.{domain}", "")
            found += [f"{s}: {v}" for v in values if "p=" in v]
            errors += [error] if error else []
        row["DKIM"] = "; ".join(found)
    if include_location:
        row["Location"] = "; ".join(f"{a}: {country(a)}" for a in addresses)
    row["Error"] = "; ".join(errors)
    return row


def domain_columns(include_dkim=False, include_location=False):
    return (["Domain", "A", "AAAA", "MX", "NS", "SPF", "DMARC"] + (["DKIM"] if include_dkim else [])
            + (["Location"] if include_location else []) + ["Error"])


_location_ranges = None


def country(address):
    """The country of an IPv4 address from the IP2Location LITE DB1 CSV file; "-" when unknown."""
    global _location_ranges
    if _location_ranges is None:
        with open(LOCATION_DB, encoding="utf-8-sig", newline="") as f:
            _location_ranges = sorted((int(r[0]), int(r[1]), r[2], r[3]) for r in csv.reader(f) if len(r) >= 4)
    try:
        number = int(ipaddress.IPv4Address(address))
    except ValueError:
        return "-"
    i = bisect.bisect_right(_location_ranges, (number, float("inf"))) - 1
    if i >= 0 and _location_ranges[i][0] <= number <= _location_ranges[i][1] and _location_ranges[i][2] != "-":
        return f"{_location_ranges[i][3]} ({_location_ranges[i][2]})"
    return "-"


def ptr_names(resolver, address):
    values, error = query(resolver, dns.reversename.from_address(address), "PTR")
    return values, ("No PTR record" if error == DOES_NOT_EXIST else error)


class RowWriter:
    """Writes the output CSV a row at a time, so a stopped run leaves the rows found so far."""

    def __init__(self, path, columns):
        self.file = open(path, "w", newline="", encoding="utf-8-sig")
        self.writer = csv.DictWriter(self.file, fieldnames=columns, restval="", extrasaction="ignore")
        self.writer.writeheader()
        self.file.flush()

    def write(self, row):
        self.writer.writerow(row)
        self.file.flush()

    def close(self):
        self.file.close()


def parse_args():
    """The options PythonExecutor passes; those a script doesn't use are ignored."""
    parser = argparse.ArgumentParser()
    for name in ("--input", "--output", "--output-dir", "--selectors", "--organization", "--prepared-by",
                 "--title", "--email", "--main-logo", "--details-logo"):
        parser.add_argument(name, default="")
    for flag in ("--include-dkim", "--include-location"):
        parser.add_argument(flag, action="store_true")
    return parser.parse_known_args()[0]


def percent_progress(i, total, item):
    return f"Progress: {i * 100 // total}% ({i}/{total}) {item}"


def run_tool(args, item_header, normalize, columns, rows_for, progress=percent_progress):
    """Reads the items, writes the rows that rows_for(resolver, item) gives for each, as each is
    found, and prints a progress line after each item."""
    try:
        items = read_items(args.input, item_header, normalize)
    except OSError as e:
        print(f"Could not read the input: {e}", file=sys.stderr)
        return 1
    if not items:
        print("No valid entries were found in the input.", file=sys.stderr)
        return 1
    resolver = make_resolver()
    writer = RowWriter(args.output, columns)
    for i, item in enumerate(items, 1):
        for row in rows_for(resolver, item):
            writer.write(row)
        print(progress(i, len(items), item))
    writer.close()
    print(f"Done: {len(items)} entries looked up, results written to {os.path.basename(args.output)}")
    return 0
