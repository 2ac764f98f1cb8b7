/*
 * Holds one language's user-visible strings as a key-to-pattern map and turns keys, or TextLine
 * values, into finished text. Parse reads the table with a private reader that accepts only a
 * single JSON object whose keys and values are all strings. Duplicate keys and trailing text are
 * rejected with an InvalidDataException naming the source and line. Lookups fall back to the key
 * in brackets. Fill formats patterns with the invariant culture after first putting any TextLine
 * arguments into words through the same table, so nested lines are translated recursively.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace PEClassic.Localisation
{
    // A translation is ONE flat JSON object mapping keys to patterns, read once.
    public sealed class TextTable
    {
        /// <summary>
        /// Keys are matched ordinally, so case-sensitively, both in Parse and in Empty.
        /// </summary>
        private readonly Dictionary<string, string> _entries;
        private readonly string _language;

        private TextTable(string language, Dictionary<string, string> entries)
        {
            _language = language;
            _entries = entries;
        }

        // The pattern under a key, or the key itself in square brackets when a
        // language has no such word, so a hole in a table is loud rather than blank.
        public string this[string key]
        {
            get
            {
                string pattern;
                // A null key gives `[]` rather than throwing, because the null check stops it
                // before TryGetValue.
                return key != null && _entries.TryGetValue(key, out pattern) ? pattern : Missing(key);
            }
        }

        // `{0}` and friends are filled in the ORDER the pattern gives, so a translation
        // can put its arguments where its own language wants them.
        public string Format(string key, params object[] args)
        {
            return Fill(this[key], args);
        }

        public string Word(TextLine line)
        {
            // An empty TextLine, such as default(TextLine) with a null Key, yields an empty string
            // rather than `[]`.
            return line.IsEmpty ? string.Empty : Fill(this[line.Key], line.Args);
        }

        public static TextTable Empty(string language)
        {
            // Every key looked up in an empty table comes back bracketed.
            return new TextTable(language, new Dictionary<string, string>(StringComparer.Ordinal));
        }

        public static TextTable Parse(string json, string language, string source)
        {
            Dictionary<string, string> entries = new Dictionary<string, string>(StringComparer.Ordinal);
            FlatJsonReader reader = new FlatJsonReader(json, source);
            reader.Expect('{');
            // `{}` is a valid empty table. Otherwise pairs are read while a comma follows, so a
            // trailing comma before `}` fails in ReadString, which expects a quote.
            if (!reader.TryTake('}'))
            {
                do
                {
                    string key = reader.ReadString();
                    reader.Expect(':');
                    string pattern = reader.ReadString();
                    // A repeated key rejects the whole table instead of letting the later pattern
                    // replace the earlier one.
                    if (entries.ContainsKey(key))
                        throw new InvalidDataException(source + ": the key " + key + " is given twice.");
                    entries.Add(key, pattern);
                }
                while (reader.TryTake(','));
                reader.Expect('}');
            }
            // Anything other than whitespace after the closing brace, such as a second object,
            // rejects the whole file.
            reader.ExpectEnd();
            return new TextTable(language, entries);
        }

        private string Fill(string pattern, object[] args)
        {
            if (args == null || args.Length == 0) return pattern;
            // The arguments are copied into a new array, so the caller's array is left as it was
            // while TextLine entries are replaced by their words.
            object[] spoken = new object[args.Length];
            for (int i = 0; i < args.Length; i++)
                spoken[i] = args[i] is TextLine ? Word((TextLine)args[i]) : args[i];
            // Example: the pattern `{1} of {0}` with arguments 3 and 5 gives `5 of 3`.
            // string.Format throws a FormatException when the pattern is malformed or names an
            // index past the arguments.
            return string.Format(CultureInfo.InvariantCulture, pattern, spoken);
        }

        private static string Missing(string key) { return "[" + key + "]"; }

        // The little reader a flat string table needs, and no more: it holds only
        // objects of strings, the strings only escape what they must, and a single
        // value stored as something else is a broken table rather than a string.
        private sealed class FlatJsonReader
        {
            private readonly string _text;
            private readonly string _source;
            private int _at;

            public FlatJsonReader(string text, string source)
            {
                _text = text ?? string.Empty;
                _source = source;
                // A leading byte-order mark is stepped over by starting the position after it.
                if (_text.Length > 0 && _text[0] == '\uFEFF') _at = 1;   // an editor's saved file
            }

            public void Expect(char wanted)
            {
                if (!TryTake(wanted)) throw Error("expected '" + wanted + "'");
            }

            public bool TryTake(char wanted)
            {
                // Whitespace is skipped before every token, so layout between tokens never
                // matters.
                SkipSpace();
                if (_at < _text.Length && _text[_at] == wanted) { _at++; return true; }
                return false;
            }

            public void ExpectEnd()
            {
                SkipSpace();
                if (_at != _text.Length) throw Error("text after the object");
            }

            public string ReadString()
            {
                Expect('"');
                StringBuilder sb = new StringBuilder();
                while (_at < _text.Length)
                {
                    // Every character other than a quote or a backslash is copied as it stands,
                    // raw newlines included.
                    char c = _text[_at++];
                    if (c == '"') return sb.ToString();
                    if (c != '\\') { sb.Append(c); continue; }
                    // A backslash as the last character leaves the loop and is reported as an
                    // unterminated string.
                    if (_at >= _text.Length) break;
                    char esc = _text[_at++];
                    switch (esc)
                    {
                        case '"': case '\\': case '/': sb.Append(esc); break;
                        case 'n': sb.Append('\n'); break;
                        case 't': sb.Append('\t'); break;
                        case 'r': sb.Append('\r'); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'u':
                            int code;
                            if (_at + 4 > _text.Length || !int.TryParse(_text.Substring(_at, 4),
                                NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code))
                                throw Error("a bad \\u escape");
                            sb.Append((char)code);
                            _at += 4;
                            break;
                        default: throw Error("an unknown escape \\" + esc);
                    }
                }
                throw Error("an unterminated string");
            }

            private void SkipSpace()
            {
                while (_at < _text.Length && char.IsWhiteSpace(_text[_at])) _at++;
            }

            private InvalidDataException Error(string what)
            {
                // Lines are counted by the newlines before the current position, starting at 1, so
                // the error names the line the reader had reached.
                int line = 1;
                for (int i = 0; i < _at && i < _text.Length; i++)
                    if (_text[i] == '\n') line++;
                return new InvalidDataException(_source + ": " + what + " on line " + line + ".");
            }
        }
    }

    // One user-visible string: a key and its arguments, put into words by a
    // TextTable when it is shown.
    public readonly struct TextLine
    {
        public readonly string Key;
        /// <summary>
        /// May be null or empty, in which case Fill returns the pattern unchanged. An element that
        /// is itself a TextLine is translated before formatting.
        /// </summary>
        public readonly object[] Args;

        public TextLine(string key, params object[] args)
        {
            Key = key;
            Args = args;
        }

        public bool IsEmpty { get { return string.IsNullOrEmpty(Key); } }

        /// <summary>
        /// Returns only the key, untranslated and without arguments; text for display goes through
        /// TextTable.Word.
        /// </summary>
        public override string ToString() { return Key; }
    }
}
