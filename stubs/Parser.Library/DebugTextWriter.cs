// Stand-in for the outside library Parser.Library, which no package registry serves:
// a text writer that writes to the debugger output.
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Parser.Library
{
    /// <summary>
    /// A <see cref="TextWriter"/> that writes to <see cref="Debug"/>.
    /// </summary>
    public class DebugTextWriter : TextWriter
    {
        public override Encoding Encoding
        {
            get { return Encoding.UTF8; }
        }

        public override void Write(char value)
        {
            Debug.Write(value.ToString());
        }

        public override void Write(string value)
        {
            Debug.Write(value);
        }
    }
}
