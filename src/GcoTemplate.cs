using System;
using System.Collections.Generic;

namespace ZendeTra
{
    /// <summary>
    /// A piece of UI text written once in English, where it is used, with named holes such as
    /// <c>{seconds}</c>. It is split into text and holes; a translated row is built from the same
    /// holes, so the English and the translation cannot drift apart.
    /// </summary>
    internal sealed class GcoTemplate
    {
        /// <summary>
        /// Parses once at construction. Arity counts distinct names, so "{a} and {a}" has Arity 1
        /// and takes one argument.
        /// </summary>
        internal GcoTemplate(string english)
        {
            English = english ?? string.Empty;
            var names = new List<string>();
            var segments = new List<Segment>();
            var mistake = Parse(English, names, true, segments);
            if (mistake == null)
            {
                _segments = segments.ToArray();
                Arity = names.Count;
            }
            else
            {
                // A template with broken braces is written out plain rather than refused.
                _segments = new[] { new Segment(English) };
                // A malformed template keeps Arity 0, so every Format or In call on it sends the
                // arity warning once.
                Malformed = true;
            }
        }

        /// <summary>The English as written in the code. The one key a table hangs on.</summary>
        internal string English { get; }

        /// <summary>
        /// The number of distinct holes. A name used twice counts once, and it is numbered by where
        /// it first appears.
        /// </summary>
        internal int Arity { get; }

        internal bool Malformed { get; }

        /// <summary>The text in the player's language.</summary>
        internal string Format(string a0)
            => Build(GcoText.Current, 1, a0, null, null, null);

        internal string Format(string a0, string a1)
            => Build(GcoText.Current, 2, a0, a1, null, null);

        internal string Format(string a0, string a1, string a2)
            => Build(GcoText.Current, 3, a0, a1, a2, null);

        internal string Format(string a0, string a1, string a2, string a3)
            => Build(GcoText.Current, 4, a0, a1, a2, a3);

        /// <summary>
        /// The same text in a named language rather than the current one.
        /// </summary>
        internal string In(GcoUiLanguage language, string a0)
            => Build(language, 1, a0, null, null, null);

        internal string In(GcoUiLanguage language, string a0, string a1)
            => Build(language, 2, a0, a1, null, null);

        internal string In(GcoUiLanguage language, string a0, string a1, string a2)
            => Build(language, 3, a0, a1, a2, null);

        /// <summary>
        /// The leading text of the template in the given language, up to the first rich-text tag,
        /// with spaces and colons trimmed.
        /// </summary>
        internal string Head(GcoUiLanguage language)
        {
            var segments = _segments;
            if (language == GcoUiLanguage.ChineseSimplified)
            {
                var row = GcoText.TemplateRow(English, false);
                if (row?.Template != null)
                {
                    segments = row.Template;
                }
            }
            // Only the first segment is looked at, so a template that opens with a hole gives an
            // empty head.
            var first = segments.Length != 0 && segments[0].Text != null ? segments[0].Text : string.Empty;
            var hole = first.IndexOf('<');
            // Both the ASCII colon and the full-width colon are trimmed, so the English and the
            // Chinese heads come out alike.
            return (hole >= 0 ? first.Substring(0, hole) : first).Trim(' ', ':', '：');
        }

        private string Build(GcoUiLanguage language, int count, string a0, string a1, string a2, string a3)
        {
            // Warned once per template instance, so a bad call in a per-frame path does not flood
            // the log.
            if (count != Arity && !_arityWarned)
            {
                _arityWarned = true;
                GcoText.Warn?.Invoke("GCO text: the template \"" + English + "\" takes " + Arity + " argument(s), not " + count + ".");
            }
            // A row that is missing or not renderable falls back to the English segments inside
            // ChineseSegments.
            var segments = language == GcoUiLanguage.ChineseSimplified ? ChineseSegments() : _segments;
            // The builder is thread-static, so each thread reuses its own and calls on different
            // threads never share one.
            var builder = _builder ?? (_builder = new System.Text.StringBuilder(256));
            foreach (var segment in segments)
            {
                if (segment.Text != null)
                {
                    builder.Append(segment.Text);
                }
                else if (segment.Argument < count)
                {
                    // A hole numbered at or above the supplied count is dropped, so too few
                    // arguments leave gaps rather than throwing.
                    builder.Append(segment.Argument == 0 ? a0 : segment.Argument == 1 ? a1 : segment.Argument == 2 ? a2 : a3);
                }
            }
            var text = builder.ToString();
            // A builder that grew past 4096 characters is let go, so one long string does not keep
            // a large buffer alive on the thread.
            if (builder.Capacity > 4096)
            {
                _builder = null;
            }
            else
            {
                builder.Length = 0;
            }
            return text;
        }

        private Segment[] ChineseSegments()
        {
            var stamp = GcoText.Stamp;
            // The row is fetched again only when the table stamp moves. The null check covers the
            // first call and a failed lookup.
            if (stamp != _rowStamp || _row == null)
            {
                _row = GcoText.TemplateRow(English, true);
                _rowStamp = stamp;
            }
            // Falls back to the English segments when there is no translated template or RenderRow
            // refuses the row.
            return _row?.Template != null && GcoText.RenderRow(_row) ? _row.Template : _segments;
        }

        /// <summary>
        /// Splits a template into the text and the holes, counting the holes in first-use order.
        /// <c>addNames</c> is false when the text to be matched belongs to someone else: its holes
        /// have to be the ones the English has.
        /// </summary>
        internal static string Parse(string text, List<string> names, bool addNames, List<Segment> segments)
        {
            var start = 0;
            for (var i = 0; i < text.Length; i++)
            {
                var ch = text[i];
                if (ch == '}')
                {
                    // A closing brace that belongs to a hole is skipped when i jumps to close, so
                    // any '}' found here is unmatched.
                    return "has a lone '}'";
                }
                if (ch != '{')
                {
                    continue;
                }
                // A "{" with no name after it, or with no closing one, is refused.
                var close = text.IndexOf('}', i + 1);
                if (close < 0 || !IsName(text, i + 1, close))
                {
                    return "has a malformed placeholder";
                }
                if (i > start)
                {
                    segments.Add(new Segment(text.Substring(start, i - start)));
                }
                var name = text.Substring(i + 1, close - i - 1);
                // Holes are numbered by first use. In "{b} {a} {b}", b is 0 and a is 1, and the
                // arguments follow that order.
                var number = names.IndexOf(name);
                if (number < 0)
                {
                    // A translation may only reuse the English names. A new name fails the parse
                    // instead of adding an argument.
                    if (!addNames)
                    {
                        return "has {" + name + "}, which the English does not";
                    }
                    number = names.Count;
                    names.Add(name);
                }
                segments.Add(new Segment(number));
                // Resumes after the closing brace. The loop's i++ then moves past it.
                i = close;
                start = close + 1;
            }
            if (start < text.Length)
            {
                segments.Add(new Segment(text.Substring(start)));
            }
            return null;
        }

        private static bool IsName(string text, int start, int end)
        {
            if (end <= start)
            {
                return false;
            }
            for (var i = start; i < end; i++)
            {
                var ch = text[i];
                // A name starts with a letter or underscore. Digits are allowed only after the
                // first character, so "{2x}" is refused.
                if (!(ch >= 'A' && ch <= 'Z' || ch >= 'a' && ch <= 'z' || ch == '_' || (i > start && ch >= '0' && ch <= '9')))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>One run of the template - text, or a hole to be filled in.</summary>
        internal readonly struct Segment
        {
            /// <summary>
            /// Null marks a hole. Argument is then its number.
            /// </summary>
            internal readonly string Text;
            internal readonly int Argument;

            internal Segment(string text)
            {
                Text = text;
                // -1 means a text run. Build never fills it, because Text is checked first.
                Argument = -1;
            }

            internal Segment(int argument)
            {
                Text = null;
                Argument = argument;
            }
        }

        private readonly Segment[] _segments;
        private bool _arityWarned;

        // The translated row is looked up again only when the table's stamp changes.
        private GcoText.Row _row;

        [ThreadStatic] private static System.Text.StringBuilder _builder;
        /// <summary>
        /// -1 together with the null row makes sure the first Chinese render looks the row up.
        /// </summary>
        private int _rowStamp = -1;
    }
}
