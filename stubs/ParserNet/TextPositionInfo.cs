// Stand-in for the outside parsing library ParserNet, which no package registry serves:
// a position in a source text.
namespace ParserNet
{
    /// <summary>
    /// A line and column in a source text.
    /// </summary>
    public struct TextPositionInfo
    {
        public TextPositionInfo(int lineIndex, int lineColumnIndex)
        {
            LineIndex = lineIndex;
            LineColumnIndex = lineColumnIndex;
        }

        public int LineIndex { get; }

        public int LineColumnIndex { get; }

        /// <summary>
        /// Returns the position moved <paramref name="columns"/> columns to the right.
        /// </summary>
        public TextPositionInfo AddColumns(int columns)
        {
            return new TextPositionInfo(LineIndex, LineColumnIndex + columns);
        }
    }
}
