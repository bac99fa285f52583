"""Email Explorer: each address's domain with that domain's MX, SPF and DMARC records, to CSV."""
import sys

from dns_common import normalize_email, parse_args, query, run_tool, txt_starting


def email_rows(resolver, email):
    domain = email.split("@", 1)[1]
    mx, error = query(resolver, domain, "MX")
    spf, spf_error = txt_starting(resolver, domain, "v=spf1")
    dmarc, dmarc_error = txt_starting(resolver, f"_dmarc.{domain}", "v=dmarc1")
    yield {"Email Address": email, "Domain": domain, "MX": "; ".join(mx), "SPF": "; ".join(spf),
           "DMARC": "; ".join(dmarc), "Error": "; ".join(e for e in (error, spf_error, dmarc_error) if e)}


if __name__ == "__main__":
    sys.exit(run_tool(parse_args(), "Email Address", normalize_email,
                      ["Email Address", "Domain", "MX", "SPF", "DMARC", "Error"], email_rows))
