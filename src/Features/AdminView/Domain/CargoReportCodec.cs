/*
 * Turns a list of cargo lines into one text message and back, so a player's report can be sent as
 * an RPC string. Encode writes at most MaxLines lines and passes every name through Clean, so no
 * separator can appear inside a field. Decode splits the text again and drops each line that fails
 * to parse, counting it, so one broken line does not spoil the rest. Decode does not clean; it
 * only checks the shape.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using CargoToGo.Core;

namespace CargoToGo.Features.AdminView.Domain
{
    /// <summary>
    /// What the cargos of one player are worth: their pieces, grouped, and the
    /// materials the recipe wants for one of each.
    ///
    /// One report per player: the lines separated by <c>'\n'</c>, each line its
    /// piece, its token, its count and its materials separated by <c>'|'</c>;
    /// materials are separated by <c>';'</c>, a material is <c>token:amount</c>.
    /// Every character the fields could collide with is cleaned away at the
    /// seam, so a localized name cannot break the read.
    /// </summary>
    internal static class CargoReportCodec
    {
        /// <summary>The most lines one report carries.</summary>
        internal const int MaxLines = 200;
        private const char LineSep = '\n';
        private const char FieldSep = '|';
        private const char MaterialSep = ';';
        private const char AmountSep = ':';
        /// <summary>
        /// The fields are piece, token, count and materials, in that order; a line with any other
        /// number of fields is broken.
        /// </summary>
        private const int FieldCount = 4;
        private const int PairParts = 2;
        private const int CountField = 2;
        private const int MaterialsField = 3;

        /// <summary>The text one report is sent as; <paramref name="lines"/> past <c>MaxLines</c> are left out.</summary>
        internal static string Encode(IList<CargoLine> lines)
        {
            var sb = new StringBuilder();
            var written = 0;
            if (lines != null)
            {
                foreach (var line in lines)
                {
                    // Lines past 200 are dropped silently; Decode applies the same limit on its
                    // side.
                    if (written >= MaxLines) break;
                    // Separators go only between lines, so the text has no trailing newline and an
                    // empty list encodes to an empty string.
                    if (written > 0) sb.Append(LineSep);
                    AppendLine(sb, line);
                    written++;
                }
            }
            var text = sb.ToString();
            if (RuleLog.IsOn()) RuleLog.Every("CargoReportCodec.Encode", RuleLog.StatusSeconds,
                "CargoReportCodec.Encode: returns " + text.Length + " chars - lines=" + (lines == null ? 0 : lines.Count) + ", written=" + written);
            return text;
        }

        /// <summary>The lines a report's text carries; broken ones are left out and counted.</summary>
        internal static List<CargoLine> Decode(string text, out int skipped)
        {
            var lines = new List<CargoLine>();
            skipped = 0;
            // Null or empty text gives no lines and nothing skipped.
            foreach (var raw in string.IsNullOrEmpty(text) ? new string[0] : text.Split(LineSep))
            {
                // Once 200 lines are kept, every further line is counted as skipped without being
                // parsed.
                var line = lines.Count < MaxLines ? ParseLine(raw) : null;
                if (line == null) { skipped++; continue; }
                lines.Add(line);
            }
            if (RuleLog.IsOn()) RuleLog.Every("CargoReportCodec.Decode", RuleLog.StatusSeconds,
                "CargoReportCodec.Decode: returns " + lines.Count + " lines - chars=" + (text == null ? 0 : text.Length) + ", skipped=" + skipped);
            return lines;
        }

        /// <summary>A name with the reading separators taken out.</summary>
        internal static string Clean(string name)
        {
            var text = name ?? "";
            foreach (var c in new[] { LineSep, FieldSep, MaterialSep, AmountSep, '\r' })
            {
                // Each separator and the carriage return become an underscore, so 'a|b:c' is sent
                // as 'a_b_c'.
                text = text.Replace(c, '_');
            }
            if (RuleLog.IsOn()) RuleLog.Every("CargoReportCodec.Clean", RuleLog.StatusSeconds,
                "CargoReportCodec.Clean: returns " + text + " - name=" + name);
            return text;
        }

        private static void AppendLine(StringBuilder sb, CargoLine line)
        {
            // A crate with token tok, count 3 and 10 wood per cargo is written as
            // 'Crate|tok|3|wood:10'; with no materials, the line ends in the last '|'.
            sb.Append(Clean(line.Piece)).Append(FieldSep)
                .Append(Clean(line.PieceToken)).Append(FieldSep)
                .Append(line.Count.ToString(CultureInfo.InvariantCulture)).Append(FieldSep);
            for (var i = 0; i < line.Materials.Count; i++)
            {
                if (i > 0) sb.Append(MaterialSep);
                sb.Append(Clean(line.Materials[i].Token)).Append(AmountSep)
                    .Append(line.Materials[i].Amount.ToString(CultureInfo.InvariantCulture));
            }
            RuleLog.Every("CargoReportCodec.AppendLine", RuleLog.StatusSeconds,
                "CargoReportCodec.AppendLine: piece=" + line.Piece + ", materials=" + line.Materials.Count);
        }

        private static CargoLine ParseLine(string raw)
        {
            var fields = raw.Split(FieldSep);
            CargoLine line = null;
            int count;
            List<MaterialAmount> materials;
            // The piece name must be non-empty and the count at least 1, while the token may be
            // empty. For example, 'Crate|tok|0|' fails on the count, and 'Crate|tok|3' fails on
            // the field count.
            if (fields.Length == FieldCount && fields[0].Length > 0 && TryCount(fields[CountField], out count) && TryMaterials(fields[MaterialsField], out materials))
            {
                line = new CargoLine(fields[0], fields[1], count, materials);
            }
            if (RuleLog.IsOn()) RuleLog.Every("CargoReportCodec.ParseLine", RuleLog.StatusSeconds,
                "CargoReportCodec.ParseLine: returns " + (line != null ? line.Piece : "<broken>") + " - fields=" + fields.Length);
            return line;
        }

        private static bool TryCount(string s, out int count)
        {
            // Invariant culture makes the count read the same on every peer; zero and negative
            // values count as broken.
            var ok = int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) && count > 0;
            if (RuleLog.IsOn()) RuleLog.Every("CargoReportCodec.TryCount", RuleLog.StatusSeconds,
                "CargoReportCodec.TryCount: returns " + ok + " - s=" + s);
            return ok;
        }

        private static bool TryMaterials(string s, out List<MaterialAmount> materials)
        {
            materials = new List<MaterialAmount>();
            var ok = true;
            // An empty materials field is a line with no materials, not a broken one.
            foreach (var pair in s.Length == 0 ? new string[0] : s.Split(MaterialSep))
            {
                var parts = pair.Split(AmountSep);
                int amount;
                // One bad pair rejects the whole line, so 'wood:10;' fails on its empty last pair.
                if (parts.Length != PairParts || parts[0].Length == 0 || !TryCount(parts[1], out amount)) { ok = false; break; }
                materials.Add(new MaterialAmount(parts[0], amount));
            }
            if (RuleLog.IsOn()) RuleLog.Every("CargoReportCodec.TryMaterials", RuleLog.StatusSeconds,
                "CargoReportCodec.TryMaterials: returns " + ok + " - parts=" + materials.Count);
            return ok;
        }
    }
}
