"""Domain Profile Report: one PDF per domain, {output-dir}/{output}_{domain}.pdf, holding the
report header logo, the domain's logo, the reporter's details and the date, and the domain's DNS
records as the Advanced Lookup finds them."""
import datetime
import os
import sys
from xml.sax.saxutils import escape

from reportlab.lib import colors
from reportlab.lib.pagesizes import A4
from reportlab.lib.styles import getSampleStyleSheet
from reportlab.lib.units import cm
from reportlab.lib.utils import ImageReader
from reportlab.platypus import Image, Paragraph, SimpleDocTemplate, Spacer, Table, TableStyle

from dns_common import domain_columns, domain_records, make_resolver, normalize_domain, parse_args, read_items

MAX_DOMAINS = 20
STYLES = getSampleStyleSheet()


def logo(path, max_width, max_height):
    """The image scaled to fit the box, or None when no path is given."""
    if not path:
        return None
    width, height = ImageReader(path).getSize()
    scale = min(max_width / width, max_height / height)
    return Image(path, width * scale, height * scale, hAlign="LEFT")


def write_report(path, domain, row, args):
    story = []
    header_logo = logo(args.details_logo, 6 * cm, 2.5 * cm)
    if header_logo:
        story += [header_logo, Spacer(1, 0.3 * cm)]
    story.append(Paragraph(f"Domain Profile Report: {escape(domain)}", STYLES["Title"]))
    domain_logo = logo(args.main_logo, 4 * cm, 4 * cm)
    if domain_logo:
        story += [domain_logo, Spacer(1, 0.3 * cm)]

    details = [("Organization", args.organization), ("Prepared by", args.prepared_by),
               ("Title", args.title), ("Email", args.email),
               ("Date", datetime.date.today().strftime("%Y-%m-%d"))]
    for label, value in details:
        if value:
            story.append(Paragraph(f"<b>{label}:</b> {escape(value)}", STYLES["Normal"]))
    story.append(Spacer(1, 0.5 * cm))

    cell = STYLES["BodyText"]
    table = [[Paragraph("<b>Record</b>", cell), Paragraph("<b>Value</b>", cell)]]
    for column in domain_columns(args.include_dkim, args.include_location)[1:]:
        value = row.get(column, "")
        if value or column != "Error":
            table.append([Paragraph(column, cell), Paragraph(escape(value) or "None found", cell)])
    grid = Table(table, colWidths=[3.5 * cm, 13.5 * cm])
    grid.setStyle(TableStyle([("GRID", (0, 0), (-1, -1), 0.5, colors.grey),
                              ("BACKGROUND", (0, 0), (-1, 0), colors.lightgrey),
                              ("VALIGN", (0, 0), (-1, -1), "TOP")]))
    story.append(grid)
    SimpleDocTemplate(path, pagesize=A4, title=f"Domain Profile Report: {domain}").build(story)


def main():
    args = parse_args()
    try:
        domains = read_items(args.input, "Domain", normalize_domain)[:MAX_DOMAINS]
    except OSError as e:
        print(f"Could not read the input: {e}", file=sys.stderr)
        return 1
    if not domains:
        print("No valid domains were found in the input.", file=sys.stderr)
        return 1
    os.makedirs(args.output_dir or ".", exist_ok=True)
    resolver = make_resolver()
    for i, domain in enumerate(domains, 1):
        print(f"Scanning {domain}... ({i}/{len(domains)})")
        row = domain_records(resolver, domain, args.include_dkim, args.include_location)
        path = os.path.join(args.output_dir, f"{args.output}_{domain}.pdf")
        try:
            write_report(path, domain, row, args)
        except OSError as e:
            print(f"Could not write {path}: {e}", file=sys.stderr)
            return 1
        print(f"Generated PDF: {path}")
    print(f"Done: {len(domains)} report(s) generated")
    return 0


if __name__ == "__main__":
    sys.exit(main())
