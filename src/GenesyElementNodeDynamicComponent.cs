/*
 * Element part holding a GenesyOn declaration; its text form is the declaration's target.
 */
namespace Genesy.Core
{
    public sealed class GenesyElementNodeDynamicComponent : GenesyElementNodePart
    {
        public GenesyOn Element;

        public override string ToString()
        {
            return Element.Target.ToString();
        }
    }
}
