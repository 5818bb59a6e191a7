// Stand-in for Kajabity's JavaPropertyReader (Kajabity.Tools.Java), which is not served:
// reads a Java .properties stream into a Hashtable. Lines are "key=value", "key: value" or
// "key value"; '#' and '!' start comments; a line ending in an odd number of backslashes
// continues on the next line; \t \n \r \f \uXXXX and escaped separators are unescaped.
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Text;

namespace Kajabity.Tools.Java
{
    /// <summary>
    /// Each logical line is split into a key, which ends at the first unescaped '=', ':' or blank,
    /// and a value, which starts after one optional '=' or ':' and the blanks around it. Both are
    /// unescaped and stored in the caller's Hashtable, where a repeated key keeps its last value.
    /// </summary>
    public class JavaPropertyReader
    {
        private readonly Hashtable _hashtable;

        public JavaPropertyReader(Hashtable hashtable)
        {
            _hashtable = hashtable;
        }

        public void Parse(Stream stream)
        {
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string logical = line.TrimStart(' ', '\t', '\f');
                    if (logical.Length == 0 || logical[0] == '#' || logical[0] == '!')
                    {
                        continue;
                    }
                    while (EndsWithContinuation(logical))
                    {
                        string next = reader.ReadLine();
                        logical = logical.Substring(0, logical.Length - 1) + (next == null ? "" : next.TrimStart(' ', '\t', '\f'));
                        if (next == null)
                        {
                            break;
                        }
                    }
                    ParseLine(logical);
                }
            }
        }

        private static bool EndsWithContinuation(string line)
        {
            int count = 0;
            for (int i = line.Length - 1; i >= 0 && line[i] == '\\'; i--)
            {
                count++;
            }
            return count % 2 == 1;
        }

        private void ParseLine(string line)
        {
            int i = 0;
            while (i < line.Length && line[i] != '=' && line[i] != ':' && line[i] != ' ' && line[i] != '\t' && line[i] != '\f')
            {
                i += line[i] == '\\' ? 2 : 1;
            }
            int keyEnd = Math.Min(i, line.Length);
            while (i < line.Length && (line[i] == ' ' || line[i] == '\t' || line[i] == '\f'))
            {
                i++;
            }
            if (i < line.Length && (line[i] == '=' || line[i] == ':'))
            {
                i++;
                while (i < line.Length && (line[i] == ' ' || line[i] == '\t' || line[i] == '\f'))
                {
                    i++;
                }
            }
            _hashtable[Unescape(line.Substring(0, keyEnd))] = Unescape(line.Substring(i));
        }

        private static string Unescape(string text)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c != '\\' || i + 1 >= text.Length)
                {
                    sb.Append(c);
                    continue;
                }
                c = text[++i];
                switch (c)
                {
                    case 't': sb.Append('\t'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        if (i + 4 < text.Length)
                        {
                            sb.Append((char)int.Parse(text.Substring(i + 1, 4), NumberStyles.HexNumber));
                            i += 4;
                        }
                        break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }
    }
}
