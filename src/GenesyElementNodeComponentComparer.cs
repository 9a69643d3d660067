/*
 * Orders element node components for sorting: higher Priority first, then higher Level, lower
 * Sequence, lower ContainerPriority and higher Deep, with lower Order as the final tie-breaker.
 */
namespace Genesy.Core;

public sealed class GenesyElementNodeComponentComparer
    : IComparer<GenesyElementNodeComponent>
{
    private GenesyElementNodeComponentComparer() { }

    public int Compare(GenesyElementNodeComponent x, GenesyElementNodeComponent y)
    {
        if (x.Priority != y.Priority)
        {
            return y.Priority.CompareTo(x.Priority);
        }

        if (x.Level != y.Level)
        {
            return y.Level.CompareTo(x.Level);
        }

        if (x.Sequence != y.Sequence)
        {
            return x.Sequence.CompareTo(y.Sequence);
        }
        
        if (x.ContainerPriority != y.ContainerPriority)
        {
            return x.ContainerPriority.CompareTo(y.ContainerPriority);
        }
            
        if (x.Deep != y.Deep)
        {
            return y.Deep.CompareTo(x.Deep);
        }
        
        return x.Order.CompareTo(y.Order);
    }

    /// <summary>
    /// The only instance, since the constructor is private; it holds no state, so it can be shared.
    /// </summary>
    public static readonly GenesyElementNodeComponentComparer Instance = new();
}
