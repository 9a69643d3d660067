/*
 * Element part holding a GenesyTransform declaration; its text form is the declaration's target.
 */
namespace Genesy.Core
{
    public sealed class GenesyElementNodeTransform : GenesyElementNodePart
    {
        public GenesyTransform Element;

        public override string ToString()
        {
            return Element.Target.ToString();
        }
    }
}
