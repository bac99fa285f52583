"""Email Explorer: each address's domain with that domain's MX, SPF and DMARC records, to CSV."""
import sys

from dns_common import normalize_email, parse_args, query, run_tool, txt_starting


def email_rows(resolver, email):
    domain = email.split("@", 1)[1]
    mx, error = query(resolver, domain, "MX")
    yield {"Email Address": email, "Domain": domain, "MX": "; ".join(mx),
           "SPF": "; ".join(txt_starting(resolver, domain, "v=spf1")),
           "DMARC": "; ".join(txt_starting(resolver, f"_dmarc.{domain}", "v=dmarc1")),
           "Error": error or ""}


if __name__ == "__main__":
    sys.exit(run_tool(parse_args(), "Email Address", normalize_email,
                      ["Email Address", "Domain", "MX", "SPF", "DMARC", "Error"], email_rows))
