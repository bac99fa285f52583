"""Match/Compare/Merge: joins two CSV files on one column.

Each value of the match column (trimmed, compared case-insensitively) gets one row holding the
columns of both files and whether the value was in both files or in only one of them.
"""
import argparse
import csv
import os
import sys

STATUS_COLUMN = "Match Status"


def read_rows(path, column):
    """The file's header and its first row for each match value, in file order."""
    with open(path, newline="", encoding="utf-8-sig") as f:
        reader = csv.DictReader(f)
        header = [h for h in (reader.fieldnames or []) if h is not None]
        key_column = next((h for h in header if h.strip().lower() == column.strip().lower()), None)
        if key_column is None:
            raise ValueError(f"Column '{column}' was not found in {os.path.basename(path)}.")
        rows = {}
        for row in reader:
            key = (row.get(key_column) or "").strip().lower()
            if key and key not in rows:
                rows[key] = row
    return header, key_column, rows


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--input", required=True)
    parser.add_argument("--input2", required=True)
    parser.add_argument("--output", required=True)
    parser.add_argument("--match-column", required=True)
    args, _ = parser.parse_known_args()

    try:
        header1, key1, rows1 = read_rows(args.input, args.match_column)
        header2, key2, rows2 = read_rows(args.input2, args.match_column)
    except (OSError, ValueError, csv.Error) as e:
        print(e, file=sys.stderr)
        return 1

    # A column that both files have is kept once for each file, named after its file.
    shared = set(header1) & set(header2)
    columns1 = [(h, f"{h} (File 1)" if h in shared else h) for h in header1 if h != key1]
    columns2 = [(h, f"{h} (File 2)" if h in shared else h) for h in header2 if h != key2]
    output_header = [args.match_column, STATUS_COLUMN] + [n for _, n in columns1] + [n for _, n in columns2]

    keys = list(rows1) + [k for k in rows2 if k not in rows1]
    with open(args.output, "w", newline="", encoding="utf-8-sig") as out:
        writer = csv.writer(out)
        writer.writerow(output_header)
        for i, key in enumerate(keys, 1):
            row1, row2 = rows1.get(key), rows2.get(key)
            if row1 and row2:
                status = "In both files"
            else:
                status = "Only in first file" if row1 else "Only in second file"
            value = (row1 or row2)[key1 if row1 else key2].strip()
            writer.writerow([value, status]
                            + [(row1 or {}).get(h, "") for h, _ in columns1]
                            + [(row2 or {}).get(h, "") for h, _ in columns2])
            out.flush()
            print(f"Progress: {i * 100 // len(keys)}% ({i}/{len(keys)} values merged)")

    both = sum(1 for k in keys if k in rows1 and k in rows2)
    print(f"Merged {len(keys)} rows ({both} in both files) written to {os.path.basename(args.output)}")
    print("SUCCESS")
    return 0


if __name__ == "__main__":
    sys.exit(main())
