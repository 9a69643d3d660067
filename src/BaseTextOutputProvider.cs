/*
 * Turns generated values into indented text on a TextWriter that a subclass supplies. Open calls
 * SetParameters and announces the provider to the execution control, and only then asks
 * CreateTextWriter for the writer, so a subclass can build the writer from its parameters.
 * WriteWork unfolds strings, output commands, sequences, value providers and nodes down to text.
 * Every piece ends in WriteText, which puts the current indentation in front of it after a line
 * end and drops it while a kept section is open.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Extension;
using System.Globalization;
using System.Linq;
using System.Text;
using System.IO;
using Talnovia.ServiceModel;
using Parser.Library;
using Genesy.Nodes;


namespace Genesy.Core
{
    public abstract class BaseTextOutputProvider : IGenesyOutputProvider, IIndentTextWriter
    {
        /// <summary>
        /// Static, so nested WriteWork calls of all providers in the process share one depth count,
        /// which is checked against MaxWriteStackSize.
        /// </summary>
        private static int _writeCount = 0;

        /// <summary>
        /// Stays null unless a subclass fills it, and while it is null no section is ever kept.
        /// </summary>
        protected SectionTable _sectionTable;
        /// <summary>
        /// True between a Section and its EndSection command when stored text was found for the
        /// section; while it is true, WriteText sends nothing to _out.
        /// </summary>
        protected bool _openSectionActive;
        protected string _openSection;
        protected TextWriter _out;
        /// <summary>
        /// Set only by WriteLine; text that carries its own line breaks does not set it, so no
        /// indentation follows those breaks.
        /// </summary>
        protected bool _isNewLine;
        protected StringBuilder _indentText;
        /// <summary>
        /// String form of _indentText, rebuilt on every indent change so WriteText does not rebuild
        /// it for each line.
        /// </summary>
        protected string _indentTextCache;
        /// <summary>
        /// Holds one entry per indent level with that level's characters, so IndentSub removes
        /// exactly the width each level added.
        /// </summary>
        protected Stack<String> _indentStack;

        /// <summary>
        /// When true, every text piece is also echoed to the console, including text held back
        /// inside a kept section.
        /// </summary>
        public static bool ConsoleMode = false;

        protected abstract void SetParameters(String parameter, String language);
        protected abstract TextWriter CreateTextWriter();


        public abstract string OutputName
        {
            get;
        }

        public abstract string Name
        {
            get;
        }


        public void Open(String parameter, String language)
        {
            this.SetParameters(parameter, language);

            GenesyContext.Current.ExecutionControl.BeginOutput(this);

            _out = CreateTextWriter();
            // The indent state is created here, so IndentAdd, IndentSub and IndentLevel need Open
            // to have run first, and each Open starts again at level zero.
            _indentStack = new Stack<string>();
            _indentText = new StringBuilder();
            _indentTextCache = "";
        }

        public virtual void Close()
        {
            // The check on _out means a second Close neither closes the writer again nor reports
            // EndOutput twice.
            if (_out != null)
            {
                _out.Close();
                _out.Dispose();
                _out = null;

                GenesyContext.Current.ExecutionControl.EndOutput(this);
            }
        }

        public virtual void Write(object value)
        {
            // Each top-level Write starts at indent level zero and pops any levels that earlier
            // output left open.
            this.IndentLevel = 0;

            if (value != null)
            {
                this.WriteWork(value);
                // Goes through WriteText rather than WriteLine, so these line ends do not set
                // _isNewLine.
                this.WriteWork("\r\n\r\n");
            }
        }

        protected void WriteWork(object value)
        {
            _writeCount++;
            if (_writeCount > GenesyCore.Options.MaxWriteStackSize)
                GenesyContext.Current.ExecutionControl.Exception(new StackOverflowException("Write recursion detected."));

            try
            {
                if (_out == null)
                    GenesyContext.Current.ExecutionControl.Exception(new GenesyRuntimeException("Output provider is not open. Call 'Open' method prior any Write."));

                // Strings are tested before IEnumerable because a string is also a sequence and
                // would otherwise be written one character at a time.
                string text = value as String;
                if (text != null)
                {
                    WriteText(text);
                    return;
                }

                if (value is TextOutCommand)
                {
                    var command = (TextOutCommand)value;

                    switch (command.CommandType)
                    {
                        case TextOutCommandType.Newline:
                            WriteLine();
                            break;
                        case TextOutCommandType.PathBreak:
                            break;
                        case TextOutCommandType.Section:
                            if (_openSection != null)
                                GenesyContext.Current.ExecutionControl.Exception(new GenesyRuntimeException("Nesteted sections are not supported."));

                            // Spaces become underscores, so "My Part" is written as "#section
                            // My_Part " and looked up in the table as My_Part.
                            _openSection = command.SectionName.Replace(' ', '_');
                            WriteText("#section ");
                            WriteText(_openSection);
                            WriteText(" ");

                            string sectionContent;
                            // When the table holds the name, its stored text follows the marker
                            // and the flag then drops everything generated until EndSection;
                            // otherwise the generated text is written as usual.
                            if (_sectionTable != null && _sectionTable.Content.TryGetValue(_openSection, out sectionContent))
                            {
                                WriteText(sectionContent);
                                _openSectionActive = true;
                            }
                            else
                            {
                                _openSectionActive = false;
                            }
                            break;
                        case TextOutCommandType.EndSection:
                            // A kept section's text already ends with what stood before the end
                            // marker, so a line end from the suppressed text adds no indentation.
                            if (_openSectionActive)
                                _isNewLine = false;
                            _openSection = null;
                            _openSectionActive = false;
                            // Written after the flag is cleared, so the end marker always reaches
                            // the writer.
                            WriteText("#endsection ");
                            break;
                    }

                    // Indent changes run after the command's own action. A Newline command with
                    // IndentLevel 1 therefore ends the line first, and the added level applies
                    // from the next text on; negative values pop levels.
                    if (command.IndentLevel > 0)
                        IndentAdd(command.IndentLevel, command.IndentChars);
                    if (command.IndentLevel < 0)
                        IndentSub(-command.IndentLevel);

                    return;
                }

                var enumerable = value as IEnumerable;
                if (enumerable != null)
                {
                    foreach (var o in enumerable)
                        this.WriteWork(o);

                    return;
                }

                // A value provider is asked for its value with a null type, and the result goes
                // through these same rules again.
                var provider = value as IValueProvider;
                if (provider != null)
                {
                    this.WriteWork(provider.Value(null));
                    return;
                }

                var node = value as INode;
                if (node != null)
                {
                    // A node with a value writes only that value; a node without one writes its
                    // child nodes in order.
                    var nodeValue = node.Value;
                    if (nodeValue != null)
                    {
                        this.WriteWork(nodeValue);
                        return;
                    }
                    else
                    {
                        foreach (var childNode in node.ChildNodes())
                            this.WriteWork(childNode);

                        return;
                    }
                }

                // Any other value is formatted with the invariant culture, so numbers use a dot as
                // decimal separator whatever the current culture; a null value writes nothing.
                if(value != null)
                    this.WriteText(String.Format(CultureInfo.InvariantCulture, "{0}", value));

            }
            finally
            {
                _writeCount--;
            }
        }


        IIndentTextWriter IIndentTextWriter.WriteLine(string text)
        {
            this.WriteText(text);
            this.WriteLine();
            return this;
        }

        IIndentTextWriter IIndentTextWriter.Write(string text)
        {
            this.WriteText(text);
            return this;
        }

        protected void WriteLine()
        {
            WriteText("\r\n");
            _isNewLine = true;
        }


        protected void WriteText(string text)
        {
            // The flag is cleared before the recursive call, so writing the indentation does not
            // start another indentation.
            if (_isNewLine)
            {
                _isNewLine = false;
                WriteText(_indentTextCache);
            }

            if (ConsoleMode)
                Console.Write(text);
            if (_openSectionActive == false)
                _out.Write(text);
        }


        public void IndentAdd(int count, string chars)
        {
            // Null or empty characters give four spaces per level.
            if (String.IsNullOrEmpty(chars))
                chars = "    ";

            // Each level is pushed on its own: IndentAdd(2) with a tab pushes two single-tab
            // entries and makes the cache two tabs.
            for (int i = 0; i < count; i++)
            {
                _indentStack.Push(chars);
                _indentText.Append(chars);
            }

            _indentTextCache = _indentText.ToString();
        }

        public void IndentSub(int count)
        {
            // count must not exceed the current level, since Stack.Pop throws on an empty stack;
            // each pop shortens the builder by that level's width.
            for (int i = 0; i < count; i++)
            {
                var s = _indentStack.Pop();
                _indentText.Length -= s.Length;
            }

            _indentTextCache = _indentText.ToString();
        }

        public int IndentLevel 
        {
            get
            {
                return _indentStack.Count;
            }
            set
            {
                // Raising the level adds four-space levels. Lowering it from 3 to 1 calls
                // IndentSub(2), which removes the last two levels whatever characters they used.
                var diff = value - _indentStack.Count;
                if (diff > 0)
                    this.IndentAdd(diff, null);
                if (diff < 0)
                    this.IndentSub(-diff);
            }
        }
    }
}
