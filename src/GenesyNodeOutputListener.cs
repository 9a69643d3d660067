/*
 * Turns output into child nodes of a target node, which is the node given to the constructor or,
 * when that is null, the context node current at construction. Each output value is split into
 * nodes and appended first, then the base reports it to the execution control. Container wraps the
 * target's children, and service requests other than its own type go to the target node's context.
 */
using Talnovia.ServiceModel;
using Genesy.Nodes;
using Parser.Library;

namespace Genesy.Core
{
    public class GenesyNodeOutputListener: GenesyOutputListener, IGenesyOutputListener
    {
        protected INode _outNode;
        protected GenesyOutputContainer _container;

        public GenesyNodeOutputListener(INode outNode)
        {
            _outNode = outNode;

            if (_outNode == null)
                _outNode = GenesyContext.Current.ContextNode;
        }

        protected override void OutWork(object value, NodeParentDisposition parentDispositon)
        {
            foreach (var node in GenesyCore.ExtractNodes(value))
                _outNode.AppendChild(node, parentDispositon);

            base.OutWork(value, parentDispositon);
        }

        public override object RequireLocal(IServiceRequest request)
        {
            if(request.MatchService(this.GetType()))
                return this;
            return _outNode.Context().Require(request);
        }

        public GenesyOutputContainer Container
        {
            get
            {
                if (_container == null)
                {
                    _container = new GenesyOutputContainer();
                    // Built once on first read; later reads return the same container.
                    _container.Content = _outNode.ChildNodes();
                    _container.OutputType = GenesyOutputType.Nodes;
                }

                return _container;
            }
        }
    }
}
