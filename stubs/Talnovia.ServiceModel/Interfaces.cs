// Stand-in for the outside service library Talnovia.ServiceModel, which no package registry serves:
// the marker and request interfaces of the service model, with only the members that genesy uses.
using System;

namespace Talnovia.ServiceModel
{
    /// <summary>
    /// Marks an interface or class as a service that can be registered in the <see cref="Context"/>.
    /// </summary>
    public interface IService
    {
    }

    /// <summary>
    /// Marks a service that is registered in a catalog under a name.
    /// </summary>
    public interface ICatalogable
    {
    }

    /// <summary>
    /// An object that has a name.
    /// </summary>
    public interface INamed
    {
        string Name { get; }
    }

    /// <summary>
    /// A request for a service, telling which types answer it.
    /// </summary>
    public interface IServiceRequest
    {
        /// <summary>
        /// Returns true when an object of type <paramref name="serviceType"/> answers the request.
        /// </summary>
        bool MatchService(Type serviceType);
    }

    /// <summary>
    /// An object that answers service requests by itself.
    /// </summary>
    public interface IServiceRequestHandler
    {
        /// <summary>
        /// Returns the object that answers the request, or null when this object has none.
        /// </summary>
        object RequireLocal(IServiceRequest request);
    }

    /// <summary>
    /// Describes a service offered by an object.
    /// </summary>
    public class ServiceInfo
    {
    }
}
