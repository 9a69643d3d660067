/*
 * Pairs a value of type T with its environment and component; Clear resets all three to defaults.
 */
namespace Genesy.Core
{
    public struct GenesyComponentValue<T>
    {
        public GenesyEnvironment Environment;
        public GenesyElementNodeComponent Component;
        public T Value;

        public void Clear()
        {
            this.Environment = null;
            this.Component = null;
            this.Value = default(T);
        }
    }
}
