/*
 * Treats two parameters as equal when their names match and ignores everything else, so sets and
 * Distinct collapse same-named parameters; one shared instance serves all callers.
 */
namespace Genesy.Core
{
    public class GenesyParameterNameEqualityComparer : IEqualityComparer<GenesyParameter>
    {
        public static readonly GenesyParameterNameEqualityComparer Instance = new GenesyParameterNameEqualityComparer();

        private GenesyParameterNameEqualityComparer()
        {
        }

        public bool Equals(GenesyParameter x, GenesyParameter y)
        {
            return x.Name == y.Name;
        }

        public int GetHashCode(GenesyParameter obj)
        {
            return obj.Name.GetHashCode();
        }
    }
}
