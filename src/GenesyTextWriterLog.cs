/*
 * Log service that writes each entry as one line: the upper-cased category name, a colon, then the
 * text, for example "ERROR: ..." for an exception. Clear does something only when the writer
 * implements ITextWriterClear.
 */
using System;
using Talnovia.ServiceModel;
using System.IO;

namespace Genesy.Core
{
    public sealed class GenesyTextWriterLog : ServiceObject, IGenesyLog
    {
        TextWriter _writer;

        public GenesyTextWriterLog(TextWriter writer)
        {
            _writer = writer;
        }

        public void Write(string text, GenesyLogCategory category)
        {
            _writer.WriteLine("{0}: {1}", category.ToString().ToUpper(), text);
        }

        public void Clear()
        {
            var clear = _writer as ITextWriterClear;
            if (clear != null)
                clear.Clear();
        }

        public void WriteException(Exception ex)
        {
            Write(ex.ToString(), GenesyLogCategory.Error);
        }
    }
}
