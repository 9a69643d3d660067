using System;
using System.IO;
using Talnovia.ServiceModel;
using Parser.Library;
using Genesy.Nodes;


namespace Genesy.Core
{
    /// <summary>
    /// Writes to Console.Out. Close flushes the writer and leaves it open, because the console
    /// writer belongs to the whole process.
    /// </summary>
    [Catalogable("console")]
    public sealed class ConsoleOutputProvider : BaseTextOutputProvider
    {
        protected override void SetParameters(String parameter, String language)
        {
        }

        protected override TextWriter CreateTextWriter()
        {
            return Console.Out;
        }

        public override void Close()
        {
            if (_out != null)
            {
                _out.Flush();
                // The base closes this stand-in instead of the console writer.
                _out = TextWriter.Null;
            }
            base.Close();
        }

        public override string OutputName
        {
            get
            {
                return "Console";
            }
        }

        public override string Name
        {
            get
            {
                return "console";
            }
        }
    }
}
