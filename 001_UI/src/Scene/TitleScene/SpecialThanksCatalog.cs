/*
 * Parses a two-column CSV of credit names into an ordered, read-only list. A
 * character-by-character state machine splits the text into rows and fields, handling
 * double-quoted fields and doubled quotes inside them. The rows are then checked for the exact
 * header and for an order column counting up from 1 with no gaps. Every failure returns false with
 * a message and leaves the out catalog as the shared Empty instance, so callers can read Names
 * either way.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;

namespace Scene.TitleScene
{
    /// <summary>
    /// 制作協力氏名カタログ。
    ///
    /// CSV契約:
    /// - ヘッダーは「order,SpecialThanks」だけを持つ。
    /// - 1列目はorderで、1から始まる連番で順序を直接表す。
    /// - 空行は読み飛ばす。
    /// </summary>
    public sealed class SpecialThanksCatalog
    {
        private const string OrderHeader = "order";
        private const string NameHeader = "SpecialThanks";

        public IReadOnlyList<string> Names { get; }

        /// <summary>
        /// One shared instance with no names, handed out on every failure path.
        /// </summary>
        public static SpecialThanksCatalog Empty { get; } = new(Array.Empty<string>());

        private SpecialThanksCatalog(IReadOnlyList<string> names)
        {
            Names = names;
        }

        public static bool TryParse(
            TextAsset source,
            out SpecialThanksCatalog catalog,
            out string error)
        {
            // Unity's overloaded bool check, so a missing or destroyed TextAsset counts as
            // unassigned.
            if (!source)
            {
                catalog = Empty;
                error = "Special Thanks data is not assigned.";
                return false;
            }

            return TryParse(source.text, out catalog, out error);
        }

        public static bool TryParse(
            string csv,
            out SpecialThanksCatalog catalog,
            out string error)
        {
            catalog = Empty;
            if (string.IsNullOrWhiteSpace(csv))
            {
                error = "Special Thanks data is empty.";
                return false;
            }

            if (!TryParseRows(csv, out var rows, out error))
            {
                return false;
            }

            if (rows.Count == 0
                || rows[0].Count != 2
                || !string.Equals(rows[0][0].TrimStart('\uFEFF').Trim(), OrderHeader)
                || !string.Equals(rows[0][1].Trim(), NameHeader))
            {
                error = $"Special Thanks CSV header must be '{OrderHeader},{NameHeader}'.";
                return false;
            }

            var names = new List<string>(rows.Count - 1);
            for (var row = 1; row < rows.Count; row++)
            {
                var fields = rows[row];
                // Blank lines arrive as a single empty field and are skipped without using up an
                // order number.
                if (IsEmptyRow(fields))
                {
                    continue;
                }

                if (fields.Count != 2)
                {
                    error = $"Special Thanks CSV must contain exactly two columns. Row: {row + 1}.";
                    return false;
                }

                // The expected order counts only accepted names. For example, rows ordered 1, 2, 4
                // fail at the third with "Expected: 3".
                var expectedOrder = names.Count + 1;
                // NumberStyles.None admits digits only, so "-1" or "1.0" fail the same way a wrong
                // number does.
                if (!int.TryParse(fields[0].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var actualOrder)
                    || actualOrder != expectedOrder)
                {
                    error = $"Special Thanks order must be consecutive. Expected: {expectedOrder}.";
                    return false;
                }

                var name = fields[1].Trim();
                if (string.IsNullOrWhiteSpace(name))
                {
                    error = $"Special Thanks name must not be empty. Order: {expectedOrder}.";
                    return false;
                }

                names.Add(name);
            }

            catalog = new SpecialThanksCatalog(names);
            error = string.Empty;
            return true;
        }

        private static bool TryParseRows(
            string csv,
            out List<List<string>> rows,
            out string error)
        {
            rows = new List<List<string>>();
            var row = new List<string>();
            var field = new StringBuilder();
            var inQuotedField = false;

            for (var index = 0; index < csv.Length; index++)
            {
                var character = csv[index];
                // Inside quotes every character, commas and line breaks included, joins the field.
                // A doubled quote adds one literal quote, and a single quote closes the field. For
                // example, "a,""b""" yields a,"b".
                if (inQuotedField)
                {
                    if (character != '"')
                    {
                        field.Append(character);
                        continue;
                    }

                    if (index + 1 < csv.Length && csv[index + 1] == '"')
                    {
                        field.Append('"');
                        index++;
                        continue;
                    }

                    inQuotedField = false;
                    continue;
                }

                switch (character)
                {
                    // A quote opens a quoted field only at the start of a field; a quote later in
                    // an unquoted field is an error. Text after a closing quote joins the same
                    // field, so "ab"c gives abc.
                    case '"' when field.Length == 0:
                        inQuotedField = true;
                        break;
                    case '"':
                        error = "Special Thanks CSV contains an unexpected quote.";
                        return false;
                    case ',':
                        row.Add(field.ToString());
                        field.Clear();
                        break;
                    case '\r':
                        // CRLF counts as one break, and a lone CR also ends the row.
                        if (index + 1 < csv.Length && csv[index + 1] == '\n')
                        {
                            index++;
                        }
                        CompleteRow(rows, row, field);
                        break;
                    case '\n':
                        CompleteRow(rows, row, field);
                        break;
                    default:
                        field.Append(character);
                        break;
                }
            }

            if (inQuotedField)
            {
                error = "Special Thanks CSV contains an unclosed quoted field.";
                return false;
            }

            // Keeps a final row that lacks a trailing newline. After a trailing newline, field and
            // row are both empty, so no extra row is added.
            if (field.Length > 0 || row.Count > 0)
            {
                CompleteRow(rows, row, field);
            }

            error = string.Empty;
            return true;
        }

        private static void CompleteRow(
            ICollection<List<string>> rows,
            List<string> row,
            StringBuilder field)
        {
            row.Add(field.ToString());
            field.Clear();
            // A copy is stored because the same row list is cleared and reused for the next row.
            rows.Add(new List<string>(row));
            row.Clear();
        }

        /// <summary>
        /// A line holding only "," has two empty fields, so it is not treated as empty and then
        /// fails the order check.
        /// </summary>
        private static bool IsEmptyRow(IReadOnlyList<string> row)
            => row.Count == 1 && string.IsNullOrWhiteSpace(row[0]);
    }
}
