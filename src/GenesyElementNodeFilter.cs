/*
 * Element part holding a GenesyFilter declaration; its text form is the declaration's target
 * child.
 */
namespace Genesy.Core
{
    public sealed class GenesyElementNodeFilter : GenesyElementNodePart
    {
        public GenesyFilter Element;

        public override string ToString()
        {
            return Element.TargetChild.ToString();
        }
    }
}
