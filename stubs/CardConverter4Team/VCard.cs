// Stand-in for the maker's COM vCard converter CardConverter4Team, written from its callers in ZallaVo.
// vCard text handling: splitting a buffer into cards and property lines (vCard 2.1 and 3.0),
// unfolding, QUOTED-PRINTABLE / BASE64 / CHARSET decoding, escaping and folding.
using System;
using System.Collections.Generic;
using System.Text;

namespace CardConverter4Team
{
	/// <summary>One unfolded, decoded property line.</summary>
	internal sealed class VLine
	{
		internal string Name;                                   // upper case, group removed
		internal readonly List<string> Types = new List<string>(); // TYPE values and bare 2.1 parameters, upper case
		internal string Raw;                                    // value as written (after transfer decoding), still escaped
		internal byte[] Data;                                   // BASE64 value

		internal bool Is(string type) => Types.Contains(type);
	}

	internal static class VCard
	{
		// Bytes are first mapped 1:1 onto chars so that unfolding never cuts a multi-byte character.
		static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
		static readonly Encoding StrictUtf8 = new UTF8Encoding(false, true);

		internal static List<CardContact> Parse(byte[] data, string product)
		{
			var result = new List<CardContact>();
			if (data == null || data.Length == 0)
				return result;

			CardContact current = null;
			int depth = 0;
			foreach (string logical in LogicalLines(data))
			{
				var line = ParseLine(logical);
				if (line == null)
					continue;
				string value = line.Raw?.Trim().ToUpperInvariant();
				if (line.Name == "BEGIN" && value == "VCARD")
				{
					if (depth++ == 0)
						current = new CardContact(product);
				}
				else if (line.Name == "END" && value == "VCARD")
				{
					if (depth > 0 && --depth == 0)
					{
						result.Add(current);
						current = null;
					}
				}
				else if (depth == 1)
				{
					current.Read(line);
				}
			}
			return result;
		}

		// Physical lines -> logical lines: folded lines (leading blank) and QP soft line breaks.
		static List<string> LogicalLines(byte[] data)
		{
			string text = Latin1.GetString(data);
			if (text.StartsWith("\u00EF\u00BB\u00BF", StringComparison.Ordinal))
				text = text.Substring(3);

			var lines = new List<string>();
			StringBuilder cur = null;
			bool qp = false;
			foreach (string phys in text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
			{
				if (cur != null && qp && cur.Length > 0 && cur[cur.Length - 1] == '=')
				{
					cur.Length--;
					cur.Append(phys);
				}
				else if (cur != null && phys.Length > 0 && (phys[0] == ' ' || phys[0] == '\t'))
				{
					cur.Append(phys, 1, phys.Length - 1);
				}
				else
				{
					if (cur != null)
						lines.Add(cur.ToString());
					cur = new StringBuilder(phys);
					int colon = phys.IndexOf(':');
					qp = colon > 0 && phys.Substring(0, colon).ToUpperInvariant().Contains("QUOTED-PRINTABLE");
				}
			}
			if (cur != null)
				lines.Add(cur.ToString());
			return lines;
		}

		static VLine ParseLine(string logical)
		{
			int colon = logical.IndexOf(':');
			if (colon <= 0)
				return null;

			string[] head = logical.Substring(0, colon).Split(';');
			var line = new VLine { Name = head[0].Trim().ToUpperInvariant() };
			int dot = line.Name.LastIndexOf('.');
			if (dot >= 0)
				line.Name = line.Name.Substring(dot + 1);

			string encoding = null, charset = null;
			for (int i = 1; i < head.Length; i++)
			{
				string p = head[i].Trim();
				int eq = p.IndexOf('=');
				string key = eq < 0 ? null : p.Substring(0, eq).Trim().ToUpperInvariant();
				string val = (eq < 0 ? p : p.Substring(eq + 1)).Trim().Trim('"');
				string upper = val.ToUpperInvariant();
				if (key == "ENCODING" || (key == null && (upper == "QUOTED-PRINTABLE" || upper == "BASE64" || upper == "B")))
					encoding = upper;
				else if (key == "CHARSET")
					charset = val;
				else if (key == null || key == "TYPE")
					foreach (string t in upper.Split(','))
						if (t.Trim().Length > 0)
							line.Types.Add(t.Trim());
			}

			string raw = logical.Substring(colon + 1);
			if (encoding == "B" || encoding == "BASE64")
			{
				try { line.Data = Convert.FromBase64String(raw.Replace(" ", "").Replace("\t", "")); }
				catch (FormatException) { line.Data = null; }
				return line;
			}

			byte[] bytes = encoding == "QUOTED-PRINTABLE" ? DecodeQP(raw) : Latin1.GetBytes(raw);
			line.Raw = Decode(bytes, charset);
			return line;
		}

		static byte[] DecodeQP(string s)
		{
			var bytes = new List<byte>(s.Length);
			for (int i = 0; i < s.Length; i++)
			{
				if (s[i] == '=' && i + 2 < s.Length && IsHex(s[i + 1]) && IsHex(s[i + 2]))
				{
					bytes.Add(Convert.ToByte(s.Substring(i + 1, 2), 16));
					i += 2;
				}
				else
					bytes.Add((byte)s[i]);
			}
			return bytes.ToArray();
		}

		static bool IsHex(char c) => (c >= '0' && c <= '9') || (c >= 'A' && c <= 'F') || (c >= 'a' && c <= 'f');

		// CHARSET when given, else UTF-8, else (not valid UTF-8) Latin-1.
		static string Decode(byte[] bytes, string charset)
		{
			if (!string.IsNullOrEmpty(charset))
			{
				try { return Encoding.GetEncoding(charset).GetString(bytes); }
				catch (ArgumentException) { }
				catch (NotSupportedException) { }
			}
			try { return StrictUtf8.GetString(bytes); }
			catch (DecoderFallbackException) { return Latin1.GetString(bytes); }
		}

		// --- values ---

		internal static string Escape(string s)
		{
			if (string.IsNullOrEmpty(s))
				return string.Empty;
			return s.Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,")
				.Replace("\r\n", "\\n").Replace("\n", "\\n").Replace("\r", "\\n");
		}

		internal static string Unescape(string s)
		{
			if (s == null || s.IndexOf('\\') < 0)
				return s;
			var sb = new StringBuilder(s.Length);
			for (int i = 0; i < s.Length; i++)
			{
				char c = s[i];
				if (c != '\\' || i + 1 == s.Length)
				{
					sb.Append(c);
					continue;
				}
				char n = s[++i];
				if (n == 'n' || n == 'N')
					sb.Append("\r\n");
				else if (n == '\\' || n == ';' || n == ',' || n == ':')
					sb.Append(n);
				else
					sb.Append(c).Append(n);
			}
			return sb.ToString();
		}

		/// <summary>Splits on separators that are not escaped, unescaping each part.</summary>
		internal static List<string> Split(string s, char sep)
		{
			var parts = new List<string>();
			int start = 0;
			for (int i = 0; i < s.Length; i++)
			{
				if (s[i] == '\\')
					i++;
				else if (s[i] == sep)
				{
					parts.Add(Unescape(s.Substring(start, i - start)));
					start = i + 1;
				}
			}
			parts.Add(Unescape(s.Substring(start)));
			return parts;
		}

		/// <summary>Appends "head:value" folded at 75 octets of UTF-8, never inside a character.</summary>
		internal static void Append(StringBuilder sb, string head, string value)
		{
			string line = head + ":" + value;
			int octets = 0;
			for (int i = 0; i < line.Length; i++)
			{
				char c = line[i];
				bool pair = char.IsHighSurrogate(c) && i + 1 < line.Length && char.IsLowSurrogate(line[i + 1]);
				int n = pair ? 4 : c < 0x80 ? 1 : c < 0x800 ? 2 : 3;
				if (octets + n > 75)
				{
					sb.Append("\r\n ");
					octets = 1;
				}
				sb.Append(c);
				if (pair)
					sb.Append(line[++i]);
				octets += n;
			}
			sb.Append("\r\n");
		}
	}
}
