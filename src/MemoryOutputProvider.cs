/*
 * MemoryWriter is a StringWriter that records whether it has been closed. MemoryOutputProvider
 * writes into a new MemoryWriter on each Open and uses the parameter as its output name, ignoring
 * the language.
 */
using System;
using System.IO;
using Talnovia.ServiceModel;
using Parser.Library;
using Genesy.Nodes;


namespace Genesy.Core
{
    public sealed class MemoryWriter : System.IO.StringWriter
    {
        bool _isClosed = false;

        public bool IsClosed
        {
            get
            {
                return _isClosed;
            }
        }

        public override void Close()
        {
            // Set before base.Close, so IsClosed is true from then on.
            _isClosed = true;

            base.Close();
        }
    }

    [Catalogable("memory")]
    public class MemoryOutputProvider : BaseTextOutputProvider
    {
        String _outputName;

        public override string OutputName
        {
            get 
            {
                return _outputName;
            }
        }

        protected override void SetParameters(String parameter, String language)
        {
            // Any string, null included, is taken as the name without a check.
            _outputName = parameter;
        }

        protected override TextWriter CreateTextWriter()
        {
            return new MemoryWriter();
        }

        public override string Name
        {
            get
            {
                return "memory";
            }
        }    
    }
}
