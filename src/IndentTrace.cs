/*
 * Writes nested diagnostic trace output. Begin starts a new line at the current depth, indents any
 * line breaks in the text to match, and goes one level deeper; End steps back one level and starts
 * a new line. Each level adds three spaces.
 */
using System;
using System.Diagnostics;

namespace Genesy.Core
{
	public static class IndentTrace
	{
		static IndentTrace()
		{
			IndentCount = 0;
		}

		static string _indentText;
		static int _indentCount;

		public static int IndentCount
		{
			get
			{
				return _indentCount;
			}
			set
			{
				_indentCount = value;
				// Rebuilt on every change, so depth 2 gives a newline followed by 6 spaces, and
				// depth 0 or less gives a bare newline.
				_indentText = "\n";
				if (_indentCount > 0)
					_indentText += new string(' ', 3 * _indentCount);
			}
		}

		public static void Begin(string text, params object[] args)
		{
			Trace.Write(_indentText);
			Trace.Write(String.Format(text, args).Replace("\r", "").Replace("\n", _indentText));

			IndentCount++;
		}

		public static void End()
		{
			IndentCount--;
			Trace.Write(_indentText);
		}
	}
}
