/*
 * Offers the child nodes of Node to a collection request, filtered to those that match the
 * requested element type. A counter blocks re-entry: while a Collect call or a
 * BeginCollect/EndCollect pair is active, Collect returns null. A request that carries arguments,
 * or whose element type fails the content-type check, also gets null.
 */
using System.Diagnostics.CodeAnalysis;
using Genesy.Nodes;
using System.Linq;

namespace Genesy.Core
{
    public class GenesyChildNodeCollector : IGenesyCollector
    {
        private int _isCollecting;
        private GenesyReference _contentType;
        private INode _contentTypeNode;

        public INode Node;

        public GenesyChildNodeCollector(INode node)
        {
            Node = node;
        }

        public GenesyCollectResult Collect(GenesyReference elementType, object[] arguments, GenesyCollectFlags flags)
        {
            if (_isCollecting != 0)
                return null;

            if (!CanCollect(elementType))
                return null;

            if (arguments != null && arguments.Length > 0)
                return null;

            _isCollecting++;

            GenesyCollectResult collectResult = new GenesyCollectResult();
            collectResult.Nodes = Node.ChildNodes().Where(a => a.IsMatch(elementType));
            collectResult.Continue = true;

            _isCollecting--;
            return collectResult;
        }
        

        /// <summary>
        /// The content type and its node are looked up once and then cached. A node with no content
        /// type accepts any element type. When the content type is simple, it also accepts an
        /// element type whose node matches the content type in the reverse direction.
        /// </summary>
        private bool CanCollect(GenesyReference elementType)
        {
            if (_contentType == null)
                _contentType = Node.ContentType();

            if (_contentType != null)
            {
                if (_contentTypeNode == null)
                    _contentTypeNode = _contentType.ResolveSingleNode();

                if (!_contentTypeNode.IsMatch(elementType))
                {
                    if (_contentType.IsSimpleType)
                    {
                        if (!elementType.ResolveSingleNode().IsMatch(_contentType))
                            return false;
                    }
                    else
                        return false;
                }
            }

            return true;
        }

        public void BeginCollect()
        {
            _isCollecting++;
        }

        public void EndCollect()
        {
            _isCollecting--;
        }

        public int Priority
        {
            get => 0;
        }

        public int Order
        {
            get => 0;
        }
    }
}
