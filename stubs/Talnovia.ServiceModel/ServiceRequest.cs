// Stand-in for the outside service library Talnovia.ServiceModel, which no package registry serves:
// the request for a service of a given type.
using System;

namespace Talnovia.ServiceModel
{
    /// <summary>
    /// Requests a service by type: any object whose type is assignable to the requested type answers.
    /// </summary>
    public class ServiceRequest : IServiceRequest
    {
        public ServiceRequest(Type serviceType)
        {
            if (serviceType == null)
                throw new ArgumentNullException(nameof(serviceType));

            ServiceType = serviceType;
        }

        /// <summary>The requested service type.</summary>
        public Type ServiceType { get; }

        public bool MatchService(Type serviceType)
        {
            return serviceType != null && ServiceType.IsAssignableFrom(serviceType);
        }

        public override string ToString()
        {
            return ServiceType.FullName;
        }
    }
}
