/*
 * Parses and writes a restricted JSON subset with caps on bytes, depth, node count, members,
 * string size and total text. Parse decodes strict UTF-8, and one Parser then walks the text
 * recursively to produce string, bool, null, long, double, Dictionary<string,object> and
 * List<object>. Writer emits the same types with keys in ordinal order. Serialize feeds its output
 * back through Parse, so any bytes it returns parse under the same limit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Selnevan.Bridge.Control
{
    public static class StrictJson
    {
        internal static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        internal static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        public static object Parse(byte[] bytes, bool heartbeat)
        {
            if (bytes == null) throw new ArgumentNullException("bytes");
            int limit = heartbeat ? 8192 : 16384;
            if (bytes.Length > limit) throw new FormatException("PAYLOAD_TOO_LARGE");
            string text;
            try { text = Utf8.GetString(bytes); } catch (DecoderFallbackException) { throw new FormatException("MALFORMED_UTF8"); }
            // This catches only a raw U+FEFF; an escaped one is caught in Text after unescaping.
            if (text.IndexOf('\uFEFF') >= 0) throw new FormatException("BOM");
            // Caps are depth 8, 257 nodes, 128 members per container and 128-scalar keys. The
            // scalars of all strings together may not exceed the byte limit.
            Parser p = new Parser(text, 8, 257, 128, 128, limit);
            object value = p.Value(1); p.Space(); if (!p.End) throw new FormatException("trailing"); return value;
        }

        sealed class Parser
        {
            /// <summary>
            /// nodes counts values and object keys. elements counts object members and array items
            /// across the whole document, capped at 128 apart from each container's own cap.
            /// textCount sums the scalars of every string, keys included.
            /// </summary>
            readonly string s; int i, nodes; readonly int maxDepth, maxNodes, maxItems, maxKey, maxText; int textCount, elements;
            internal Parser(string text, int depth, int count, int items, int keys, int chars) { s = text; maxDepth = depth; maxNodes = count; maxItems = items; maxKey = keys; maxText = chars; }
            void Spend(int depth) { if (depth > maxDepth || ++nodes > maxNodes) throw new FormatException("tree_cap"); }
            internal bool End { get { return i == s.Length; } }
            internal void Space() { while (i < s.Length && (s[i] == ' ' || s[i] == '\n' || s[i] == '\r' || s[i] == '\t')) i++; }
            char Take() { if (i >= s.Length) throw new FormatException("eof"); return s[i++]; }
            bool Eat(char c) { Space(); if (i < s.Length && s[i] == c) { i++; return true; } return false; }
            internal object Value(int depth) { Space(); Spend(depth); if (i >= s.Length) throw new FormatException("eof"); char c = s[i];
                if (c == '"') return Text();
                // A key is charged a node at depth + 1, so an object at depth 8 can only be empty;
                // an array there also fails on its first item at depth 9. A duplicate key is
                // rejected before its value is parsed.
                if (c == '{') { i++; Dictionary<string, object> m = new Dictionary<string, object>(StringComparer.Ordinal); if (Eat('}')) return m; do { Space(); Spend(depth + 1); string k = Text(); if (ScalarLength(k) > maxKey || m.ContainsKey(k) || m.Count >= maxItems) throw new FormatException("key_cap_duplicate"); if (!Eat(':')) throw new FormatException("colon"); if (++elements > 128) throw new FormatException("element_cap"); m[k] = Value(depth + 1); if (Eat('}')) return m; } while (Eat(',')); throw new FormatException("object"); }
                if (c == '[') { i++; List<object> a = new List<object>(); if (Eat(']')) return a; do { if (a.Count >= maxItems) throw new FormatException("array_cap"); if (++elements > 128) throw new FormatException("element_cap"); a.Add(Value(depth + 1)); if (Eat(']')) return a; } while (Eat(',')); throw new FormatException("array"); }
                // Any other first character falls through to Number, which reports it as a number
                // error.
                if (c == 't') { Literal("true"); return true; } if (c == 'f') { Literal("false"); return false; } if (c == 'n') { Literal("null"); return null; } return Number(); }
            void Literal(string v) { foreach (char c in v) if (Take() != c) throw new FormatException("literal"); }
            string Text() { if (Take() != '"') throw new FormatException("string"); StringBuilder b = new StringBuilder(); for (;;) { char c=Take(); if (c=='"') { string t=b.ToString(); if (t.IndexOf('\uFEFF')>=0) throw new FormatException("BOM"); textCount+=ScalarLength(t); if (StrictJson.Utf8.GetByteCount(t)>4096 || textCount>maxText) throw new FormatException("text_cap"); return t; } if (c<0x20) throw new FormatException("control"); if (c!='\\') { b.Append(c); continue; } c=Take(); switch(c){case '"':case '/':case '\\':b.Append(c);break;case 'b':b.Append('\b');break;case 'f':b.Append('\f');break;case 'n':b.Append('\n');break;case 'r':b.Append('\r');break;case 't':b.Append('\t');break;case 'u':{int v=0;for(int k=0;k<4;k++){char h=Take();int q=h>='0'&&h<='9'?h-'0':h>='a'&&h<='f'?h-'a'+10:h>='A'&&h<='F'?h-'A'+10:-1;if(q<0)throw new FormatException("escape");v=v*16+q;}b.Append((char)v);break;}default:throw new FormatException("escape");} }}
            /// <summary>
            /// Leading zeros are not allowed, and digits must follow '.' and 'e'. A fraction or
            /// exponent gives a double that must be finite, so 1e400 fails. Otherwise the value
            /// must fit a long, so 9223372036854775808 fails and "-0" becomes 0.
            /// </summary>
            object Number() { int start=i; if(i<s.Length&&s[i]=='-')i++; if(i>=s.Length)throw new FormatException("number"); if(s[i]=='0')i++; else {if(s[i]<'1'||s[i]>'9')throw new FormatException("number");while(i<s.Length&&s[i]>='0'&&s[i]<='9')i++;} bool dbl=false; if(i<s.Length&&s[i]=='.'){dbl=true;i++;int d=i;while(i<s.Length&&s[i]>='0'&&s[i]<='9')i++;if(i==d)throw new FormatException("fraction");} if(i<s.Length&&(s[i]=='e'||s[i]=='E')){dbl=true;i++;if(i<s.Length&&(s[i]=='+'||s[i]=='-'))i++;int d=i;while(i<s.Length&&s[i]>='0'&&s[i]<='9')i++;if(i==d)throw new FormatException("exponent");} string t=s.Substring(start,i-start); if(dbl){double d;if(!double.TryParse(t,System.Globalization.NumberStyles.Float,StrictJson.Inv,out d)||double.IsNaN(d)||double.IsInfinity(d))throw new FormatException("nonfinite");return d;} long l;return long.TryParse(t,System.Globalization.NumberStyles.AllowLeadingSign,StrictJson.Inv,out l)?(object)l:throw new FormatException("integer_cap"); }
        }

        /// <summary>
        /// Counts code points rather than UTF-16 units, so "a" followed by one surrogate pair gives
        /// 2.
        /// </summary>
        internal static int ScalarLength(string s) { int n=0; for(int i=0;i<s.Length;i++){char c=s[i]; if(char.IsHighSurrogate(c)){if(i+1>=s.Length||!char.IsLowSurrogate(s[i+1]))throw new FormatException("unpaired_surrogate");i++;}else if(char.IsLowSurrogate(c))throw new FormatException("unpaired_surrogate");n++;} return n; }

        sealed class Writer
        {
            readonly int cap; int nodes; readonly StringBuilder b = new StringBuilder();
            internal Writer(int limit) { cap = limit; }
            internal string Text { get { return b.ToString(); } }
            /// <summary>
            /// cap is compared with the builder's UTF-16 length, not with UTF-8 bytes; the byte
            /// limit is enforced by the reparse in Serialize.
            /// </summary>
            void Add(string s) { if(s.Length>cap-b.Length)throw new FormatException("PAYLOAD_TOO_LARGE"); b.Append(s); }
            void Quote(string s) { if(s==null||Utf8.GetByteCount(s)>4096)throw new FormatException("string_cap"); StrictJson.ScalarLength(s); Add("\"");
                foreach(char c in s){switch(c){case '"':Add("\\\"");break;case '\\':Add("\\\\");break;case '\b':Add("\\b");break;case '\f':Add("\\f");break;case '\n':Add("\\n");break;case '\r':Add("\\r");break;case '\t':Add("\\t");break;default:if(c<0x20)Add("\\u"+((int)c).ToString("x4",Inv));else Add(c.ToString());break;}}
                Add("\""); }
            /// <summary>
            /// Depth and node caps mirror Parser's 8 and 257, and keys count as nodes here as well.
            /// Sorting keys ordinally makes equal dictionaries give identical text. Both int and
            /// long are written as integers; any other type, such as float or decimal, throws.
            /// </summary>
            internal void Value(object o, int depth) { if(depth>8||++nodes>257)throw new FormatException("tree_cap"); if(o==null)Add("null");
                else if(o is string)Quote((string)o);
                else if(o is bool)Add((bool)o?"true":"false");
                else if(o is long)Add(((long)o).ToString(StrictJson.Inv));
                else if(o is int)Add(((int)o).ToString(StrictJson.Inv));
                else if(o is double){double d=(double)o;if(double.IsNaN(d)||double.IsInfinity(d))throw new FormatException("nonfinite");Add(d.ToString("R",StrictJson.Inv));}
                else if(o is Dictionary<string,object>){Dictionary<string,object> m=(Dictionary<string,object>)o;if(m.Count>128)throw new FormatException("object_cap");List<string> ks=new List<string>(m.Keys);ks.Sort(StringComparer.Ordinal);Add("{");bool first=true;foreach(string k in ks){if(++nodes>257||ScalarLength(k)>128)throw new FormatException("key_cap");if(!first)Add(",");first=false;Quote(k);Add(":");Value(m[k],depth+1);}Add("}");}
                else if(o is List<object>){List<object> a=(List<object>)o;if(a.Count>128)throw new FormatException("array_cap");Add("[");for(int i=0;i<a.Count;i++){if(i>0)Add(",");Value(a[i],depth+1);}Add("]");}
                else throw new FormatException("unsupported_type"); }
        }

        public static byte[] Serialize(object value, bool heartbeat)
        {
            Writer w = new Writer(heartbeat ? 8192 : 16384); w.Value(value, 1);
            // The reparse enforces what Writer does not check, such as the 128-element total, the
            // text total and the byte limit after UTF-8 encoding.
            byte[] bytes = StrictJson.Utf8.GetBytes(w.Text); Parse(bytes, heartbeat); return bytes;
        }
    }
}
