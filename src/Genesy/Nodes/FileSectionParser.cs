/*
 * Scans text line by line for sections opened by '#section name ' and closed by '#endsection'.
 * Each start and end is reported to overridable hooks with a zero-based line, a column and the
 * match length. Unless IgnoreContent is set, the text between the markers is gathered in one
 * reused buffer and passed to the end hook. The file and reader overloads both feed the
 * line-sequence overload, which reads lines lazily as it enumerates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Genesy.Nodes;

public abstract class FileSectionParser
{
	/// <summary>
	/// The name must be followed by a space, so '#section foo body' gives the name 'foo' and
	/// content starting after the 13-character match.
	/// </summary>
	public static Regex SectionStart = new Regex(@"\#section ([a-zA-Z0-9-_]+) ");

	public static Regex SectionEnd = new Regex(@"\#endsection");

	public bool IgnoreContent;

	public void Parse(string fileName)
	{
		using (StreamReader reader = new StreamReader(fileName))
		{
			Parse(reader);
		}
	}

	public void Parse(TextReader reader)
	{
		Parse(new TextLineReader(reader));
	}

	public void Parse(IEnumerable<string> lines)
	{
		StringBuilder buffer = null;
		string sectionName = null;

		OnParseStart();

		int lineNo = 0;

		foreach (string line in lines)
		{
			var ss = SectionStart.Match(line);
			var es = SectionEnd.Match(line);

			if (ss.Success)
			{
				sectionName = ss.Groups[1].Value;

				OnSectionStart(new TextPosition { Column = ss.Index, Length = ss.Length, Line = lineNo }, sectionName);

				if (!IgnoreContent)
				{
					if (buffer == null)
						buffer = new StringBuilder();

					// A start line always empties the buffer, so the content belongs only to the
					// most recently opened section.
					buffer.Length = 0;

					// When the end marker is on the same line, the content is just the text
					// between the two markers, with no line break.
					if (!es.Success)
						buffer.Append(line.Substring(ss.Index + ss.Length)).Append("\r\n");
					else
						buffer.Append(line.Substring(ss.Index + ss.Length, es.Index - (ss.Index + ss.Length)));
				}
			}

			if (es.Success && sectionName != null)
			{
				// Text before an end marker on its own line is kept, so 'abc#endsection' adds
				// 'abc'; text after the marker is dropped.
				if (!IgnoreContent && !ss.Success && es.Index > 0)
					buffer.Append(line.Substring(0, es.Index));

				// With IgnoreContent set, the buffer stays null and the reported content is null.
				OnSectionEnd(new TextPosition { Column = es.Index, Length = es.Length, Line = lineNo }, sectionName, buffer?.ToString());
				sectionName = null;
			}

			// Lines inside an open section are kept whole with the writer's CR LF; a start line was
			// already handled.
			if (!IgnoreContent && sectionName != null && !ss.Success)
				buffer.Append(line).Append("\r\n");

			lineNo++;
		}

		OnParseEnd();
	}

	protected virtual void OnParseStart() { }
	protected virtual void OnParseEnd() { }
	protected virtual void OnSectionStart(TextPosition position, string name) { }
	protected virtual void OnSectionEnd(TextPosition position, string name, string content) { }

	public class TextLineReader: IEnumerable<string>
	{
		private TextReader _reader;

		public TextLineReader(TextReader reader)
		{
			_reader = reader;
		}

		public IEnumerator<string> GetEnumerator()
		{
			string line;

			while ((line = _reader.ReadLine()) != null)
			{
				yield return line;
			}
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}

	public struct TextPosition
	{
		public int Line;
		public int Column;
		public int Length;
	}
}
