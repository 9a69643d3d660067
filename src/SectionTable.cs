/*
 * Gathers a parsed file's sections into Content by name; when a name repeats, the last content
 * wins.
 */
using System.Collections.Generic;
using Genesy.Nodes;

namespace Genesy.Core
{
	public class SectionTable : FileSectionParser
	{
		public Dictionary<string, string> Content;

		protected override void OnParseStart()
		{
			IgnoreContent = false;
			Content = new Dictionary<string,string>();
		}

		protected override void OnSectionEnd(TextPosition position, string name, string content)
		{
			Content[name] = content;
		}
	}
}
