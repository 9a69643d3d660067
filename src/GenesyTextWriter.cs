using System;
using System.IO;
using Genesy.Nodes;

namespace Genesy.Core
{
	/// <summary>
	/// A Genesy TextWriter to serialize Genesy documents in a legal format.
	/// </summary>
	public sealed class GenesyTextWriter : IndentTextWriter
	{
		/// <summary>
		/// Output goes through the indenting base writer, so lines written between WriteStartDefine
		/// and WriteEndDefine are indented one level deeper.
		/// </summary>
		public GenesyTextWriter(TextWriter writer)
			: base(writer, null)
		{
		}

		/// <summary>
		/// Writes an `include` statement.
		/// </summary>
		public GenesyTextWriter WriteInclude(string fileName, string module = "file", string language = "Genesy")
		{
			// Each statement starts on a fresh line. For example, WriteInclude("a.gen") gives `in
			// lang Genesy file("a.gen");`, the order the parser reads.
			WriteLine();
			Write("in lang ").Write(language).Write(" ").Write(module).Write("(");
			WriteValue(fileName);
			Write(");");

			return this;
		}

		/// <summary>
		/// Writes a define expression.
		/// </summary>
		public GenesyTextWriter WriteDefine(string name, object value = null, string contentType = null, bool formatValue = true, bool partial = false, params string[] types)
		{
			WriteLine();
			Write("def ").Write(name);
			// The types come before the content type, the order the parser reads.
			if (types != null && types.Length > 0)
			{
				Write(" : ");
				for (int i = 0; i < types.Length; i++)
				{
					if (i > 0)
						Write(", ");
					Write(types[i]);
				}
			}
			if(!string.IsNullOrEmpty(contentType))
				Write(" > ").Write(contentType);

			if (value != null)
			{
				Write(" = ");
				if (formatValue)
					WriteValue(value);
				else
					Write(value);
			}

			// A partial define is left without ";" so that a block or further text can follow it.
			if (!partial)
				Write(";");

			return this;
		}

		/// <summary>
		/// Writes a `prop` expression.
		/// </summary>
		public GenesyTextWriter WriteProperty(string name, object value = null, string type = null, bool formatValue = true, bool partial = false)
		{
			WriteLine();
			Write("prop ").Write(name);
			if (!string.IsNullOrEmpty(type))
				Write(" : ").Write(type);
			if (value != null)
			{
				Write(" = ");
				if (formatValue)
					WriteValue(value);
				else
					Write(value);
			}
			if (!partial)
				Write(";");

			return this;
		}

		/// <summary>
		/// Writes a `define` statement and the block opening.
		/// </summary>
		/// <param name="name">The define name.</param>
		/// <returns>The same writer.</returns>
		public GenesyTextWriter WriteStartDefine(string name, string contentType = null, params string[] types)
		{
			// The value is null and partial is true, so no "= value" and no ";" come before the
			// opening brace.
			WriteDefine(name, null, contentType, true, true, types);
			WriteLine().Write('{');
			
			IndentLevel++;

			return this;
		}
		
		/// <summary>
		/// Nodes are written by their Name, unquoted. Strings are quoted, with backslashes escaped
		/// before quotes, so a"b\c becomes "a\"b\\c". Numbers are written with the invariant
		/// culture, so 2.5 keeps its '.'.
		/// </summary>
		public GenesyTextWriter WriteValue(object value)
		{
			if (value is INode)
				Write(((INode)value).Name);
			else if (value is string)
				Write('"').Write(((string)value).Replace("\\", "\\\\").Replace("\"", "\\\"")).Write('"');
			else if (value is bool)
				Write((bool)value ? "true" : "false");
			else if (value == null)
				Write("null");
			else
				Write(value);
			return this;
		}

		public GenesyTextWriter WriteEndDefine()
		{
			// This must pair with WriteStartDefine. The level drops before the closing brace so
			// the brace lines up with the opening one.
			IndentLevel--;
			WriteLine().Write("}").WriteLine();

			return this;
		}
	}
}
