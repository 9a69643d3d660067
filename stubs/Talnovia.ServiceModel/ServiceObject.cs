// Stand-in for the outside service library Talnovia.ServiceModel, which no package registry serves:
// the base class of objects that answer service requests.
namespace Talnovia.ServiceModel
{
    /// <summary>
    /// Base class of services and of objects that answer service requests themselves.
    /// </summary>
    public class ServiceObject : IServiceRequestHandler
    {
        /// <summary>
        /// Answers a request with this object when its type matches, otherwise with null.
        /// </summary>
        public virtual object RequireLocal(IServiceRequest request)
        {
            return request.MatchService(GetType()) ? this : null;
        }
    }
}
