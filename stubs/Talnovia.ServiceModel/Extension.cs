// Stand-in for the outside service library Talnovia.ServiceModel, which no package registry serves:
// the base class of extension objects, adapters that add a service to objects of another type.
namespace Talnovia.ServiceModel
{
    /// <summary>
    /// Base class of an adapter that implements a service for an instance of <typeparamref name="T"/>.
    /// Adapters are never created by their users: <see cref="ServiceExtensions.Require{T}(object)"/>
    /// finds the non-abstract subclasses by reflection, creates one per object and sets
    /// <see cref="_instance"/>.
    /// </summary>
    public abstract class Extension<T> : IExtension
    {
        /// <summary>The extended object.</summary>
        protected T _instance;

        void IExtension.Attach(object instance)
        {
            _instance = (T)instance;
        }
    }

    /// <summary>
    /// Lets the service model attach an adapter to its object without knowing the adapter's type
    /// argument.
    /// </summary>
    internal interface IExtension
    {
        void Attach(object instance);
    }
}
