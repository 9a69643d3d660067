using System;
using System.IO;
using Talnovia.ServiceModel;
using Parser.Library;
using Genesy.Nodes;


namespace Genesy.Core
{
    /// <summary>
    /// Writes to Console.Out. Close disposes the writer it returned.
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
