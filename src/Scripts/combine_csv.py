"""Report Combinator: every row of the .csv files directly in a folder, in one CSV file.

The output's header is the union of the files' headers in first-seen order; a file without a
column leaves it empty. The output file itself is skipped when it lies in that folder.
"""
import argparse
import csv
import os
import sys


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--folder", required=True)
    parser.add_argument("--output", required=True)
    args, _ = parser.parse_known_args()

    output = os.path.abspath(args.output)
    try:
        files = sorted(
            os.path.join(args.folder, name) for name in os.listdir(args.folder)
            if name.lower().endswith(".csv") and os.path.isfile(os.path.join(args.folder, name))
            and os.path.normcase(os.path.abspath(os.path.join(args.folder, name))) != os.path.normcase(output))
    except OSError as e:
        print(e, file=sys.stderr)
        return 1
    if not files:
        print("No CSV files found in the selected folder.", file=sys.stderr)
        return 1

    # The headers are read first, so that rows can be written as each file is read.
    header = []
    for path in files:
        with open(path, newline="", encoding="utf-8-sig") as f:
            for name in next(csv.reader(f), []):
                if name not in header:
                    header.append(name)

    total = 0
    with open(output, "w", newline="", encoding="utf-8-sig") as out:
        writer = csv.DictWriter(out, fieldnames=header, restval="", extrasaction="ignore")
        writer.writeheader()
        for i, path in enumerate(files, 1):
            print(f"Processing {os.path.basename(path)} ({i}/{len(files)})")
            with open(path, newline="", encoding="utf-8-sig") as f:
                for row in csv.DictReader(f):
                    writer.writerow(row)
                    total += 1
            out.flush()

    print(f"Combined {total} rows from {len(files)} file(s)")
    print("SUCCESS")
    return 0


if __name__ == "__main__":
    sys.exit(main())
