/*
 * Sends generated text to a new DebugTextWriter made on each Open. It ignores the parameter and
 * language, and takes all writing, indentation and section handling from BaseTextOutputProvider.
 */
using System;
using System.IO;
using Talnovia.ServiceModel;
using Parser.Library;
using Genesy.Nodes;


namespace Genesy.Core
{
    [Catalogable("debug")]
    public sealed class DebugOutputProvider : BaseTextOutputProvider
    {
        protected override void SetParameters(String parameter, String language)
        {
        }

        protected override TextWriter CreateTextWriter()
        {
            return new DebugTextWriter();
        }

        public override string OutputName
        {
            get
            {
                return "Debug";
            }
        }

        public override string Name
        {
            get
            {
                return "debug";
            }
        }
    }
}
