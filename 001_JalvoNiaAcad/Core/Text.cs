using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace JalvoNia.Core
{
    public static class TextUtil
    {
        private static readonly char[] ListSeparators = { ',', ';', '，', '；', '、', '|', '\r', '\n', '\t' };

        /// <summary>Null, empty or only white space.</summary>
        public static bool IsBlank(string s)
        {
            return string.IsNullOrWhiteSpace(s);
        }

        /// <summary>
        /// True when item matches an entry of a list separated by , ; ， ； 、 | or line breaks.
        /// Case is ignored and an entry may use * and ? wildcards ("TK*").
        /// </summary>
        public static bool ListContains(string list, string item)
        {
            if (IsBlank(list) || item == null) return false;
            string value = item.Trim();
            foreach (string raw in list.Split(ListSeparators, StringSplitOptions.RemoveEmptyEntries))
            {
                string entry = raw.Trim();
                if (entry.Length == 0) continue;
                if (entry.IndexOf('*') < 0 && entry.IndexOf('?') < 0)
                {
                    if (string.Equals(entry, value, StringComparison.OrdinalIgnoreCase)) return true;
                    continue;
                }
                string pattern = "^" + Regex.Escape(entry).Replace("\\*", ".*").Replace("\\?", ".") + "$";
                if (Regex.IsMatch(value, pattern, RegexOptions.IgnoreCase)) return true;
            }
            return false;
        }
    }

    /// <summary>Drawing number and name of a sheet from its title block.</summary>
    public static class TitleText
    {
        private static readonly string[] NumberLabels = { "图号", "图纸编号", "图纸号", "图纸代号", "DWGNO", "DRAWINGNO", "DWGNUMBER", "DRAWINGNUMBER", "DRAWNO" };
        private static readonly string[] NameLabels = { "图名", "图纸名称", "图纸名", "DWGNAME", "DRAWINGNAME", "DRAWINGTITLE", "TITLE" };

        /// <summary>
        /// Fills DrawingNumber and DrawingName from the texts inside the frame. Each value comes
        /// from the first source that gives one: the picked sample area (fractions of the frame
        /// from its min corner), an attribute tagged like 图号/图名, a text labelled
        /// "图号：…" or the nearest text right of a 图号/图名 label on the same row. Values found
        /// earlier are kept when nothing is found. Texts without content are ignored.
        /// </summary>
        public static void Apply(PlotSheet sheet, IList<TextHit> texts, RecognitionSettings settings)
        {
            if (sheet == null || texts == null) return;
            double minX = Math.Min(sheet.MinX, sheet.MaxX), maxX = Math.Max(sheet.MinX, sheet.MaxX);
            double minY = Math.Min(sheet.MinY, sheet.MaxY), maxY = Math.Max(sheet.MinY, sheet.MaxY);
            double w = maxX - minX, h = maxY - minY;
            if (w <= 0 || h <= 0) return;
            var inside = new List<TextHit>();
            for (int i = 0; i < texts.Count; i++)
            {
                var t = texts[i];
                if (t == null || IsBlank(t.Text)) continue;
                if (t.X >= minX && t.X <= maxX && t.Y >= minY && t.Y <= maxY) inside.Add(t);
            }
            string number = null, name = null;
            if (settings != null && settings.HasNumberSample)
                number = InBox(inside, minX + settings.NumberX * w, minY + settings.NumberY * h, settings.NumberW * w, settings.NumberH * h);
            if (settings != null && settings.HasNameSample)
                name = InBox(inside, minX + settings.NameX * w, minY + settings.NameY * h, settings.NameW * w, settings.NameH * h);
            if (IsBlank(number)) number = FromAttributes(inside, NumberLabels);
            if (IsBlank(name)) name = FromAttributes(inside, NameLabels);
            if (IsBlank(number)) number = FromLabels(inside, NumberLabels, NameLabels, w, h);
            if (IsBlank(name)) name = FromLabels(inside, NameLabels, NumberLabels, w, h);
            if (!IsBlank(number)) sheet.DrawingNumber = number.Trim();
            if (!IsBlank(name)) sheet.DrawingName = name.Trim();
        }

        /// <summary>Texts whose insertion point is in the box (grown by 5 %), read in rows top to bottom.</summary>
        private static string InBox(List<TextHit> texts, double x, double y, double bw, double bh)
        {
            if (bw <= 0 || bh <= 0) return null;
            double gx = bw * 0.05, gy = bh * 0.05;
            var hits = new List<TextHit>();
            foreach (var t in texts)
                if (t.X >= x - gx && t.X <= x + bw + gx && t.Y >= y - gy && t.Y <= y + bh + gy) hits.Add(t);
            if (hits.Count == 0) return null;
            double rowTol = bh * 0.15;
            hits.Sort((a, b) => b.Y.CompareTo(a.Y));
            var sb = new StringBuilder();
            for (int start = 0; start < hits.Count;)
            {
                int end = start + 1;
                while (end < hits.Count && hits[start].Y - hits[end].Y <= rowTol) end++;
                var row = hits.GetRange(start, end - start);
                row.Sort((a, b) => a.X.CompareTo(b.X));
                foreach (var t in row) Join(sb, t.Text.Trim());
                start = end;
            }
            return sb.ToString();
        }

        private static string FromAttributes(List<TextHit> texts, string[] labels)
        {
            foreach (var t in texts)
                if (t.IsAttribute && IsLabel(t.Tag, labels)) return t.Text;
            return null;
        }

        private static string FromLabels(List<TextHit> texts, string[] labels, string[] otherLabels, double w, double h)
        {
            double rowTol = h * 0.015, reach = w * 0.3;
            foreach (var t in texts)
            {
                if (t.IsAttribute) continue;
                string text = t.Text.Trim();
                int colon = text.IndexOfAny(new[] { ':', '：' });
                if (colon > 0 && IsLabel(text.Substring(0, colon), labels))
                {
                    string rest = text.Substring(colon + 1).Trim();
                    if (rest.Length > 0) return rest;
                }
                else if (!IsLabel(text, labels)) continue;
                TextHit best = null;
                foreach (var o in texts)
                {
                    if (o == t || o.X <= t.X || o.X - t.X > reach || Math.Abs(o.Y - t.Y) > rowTol) continue;
                    if (IsLabel(o.Text, labels) || IsLabel(o.Text, otherLabels)) continue;
                    if (best == null || o.X < best.X) best = o;
                }
                if (best != null) return best.Text;
            }
            return null;
        }

        /// <summary>A label matches after dropping spaces, dots, underscores, colons and case.</summary>
        private static bool IsLabel(string s, string[] labels)
        {
            if (IsBlank(s)) return false;
            var sb = new StringBuilder();
            foreach (char c in s)
                if (!char.IsWhiteSpace(c) && c != '.' && c != '_' && c != '-' && c != ':' && c != '：') sb.Append(char.ToUpperInvariant(c));
            string k = sb.ToString();
            foreach (string l in labels)
                if (k == l) return true;
            return false;
        }

        /// <summary>Appends a piece; a space separates it only between two Latin letters or digits.</summary>
        internal static void Join(StringBuilder sb, string piece)
        {
            if (piece.Length == 0) return;
            if (sb.Length > 0 && IsLatin(sb[sb.Length - 1]) && IsLatin(piece[0])) sb.Append(' ');
            sb.Append(piece);
        }

        private static bool IsLatin(char c)
        {
            return c < 128 && char.IsLetterOrDigit(c);
        }

        private static bool IsBlank(string s)
        {
            return TextUtil.IsBlank(s);
        }
    }
}
