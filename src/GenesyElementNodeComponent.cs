/*
 * Records one placement of a node component: the component, where it came from, its container and
 * environment, plus several ordering numbers. IsAvailable decides whether a define component's
 * condition lets it apply. ToString and FileName give a readable source location.
 */
using Talnovia.ServiceModel;
using Genesy.Core.Expression;
using Genesy.Nodes;

namespace Genesy.Core
{
    public sealed class GenesyElementNodeComponent : INodeComponentInstance
    {
        public INodeComponent Component { get; set; }
        public GenesyElementNodeComponent SourceComponent;
        public GenesyElementNodeComponentFlags Flags;
        public INode SourceNode;

        public int Priority;
        public int Deep;
        public int Order;
        public int Level;
        public NodeComponentEnvironment Environment { get; set; }
        public ICompositeNode Container { get; set; }
        public int Sequence;
        public int ContainerPriority;

        /// <summary>
        /// Shallow copy: the clone shares Component, SourceComponent, SourceNode, Environment and
        /// Container with the original.
        /// </summary>
        public GenesyElementNodeComponent Clone()
        {
            return ((GenesyElementNodeComponent)MemberwiseClone());
        }

        /// <summary>
        /// Components that are not GenesyDefine, and defines with no condition, are always
        /// available.
        /// </summary>
        public bool IsAvailable()
        {
            var result = true;
            var element = Component as GenesyDefine;
            if (element != null)
            {
                if (element.ConditionType != GenesyElementConditionType.None)
                {
                    using (GenesyContext.Current.BeginBlock(this, GenesyContextBlockFlags.None))
                    {
                        switch (element.ConditionType)
                        {
                            case GenesyElementConditionType.Undefined:
                                // Undefined: available only when the container has no definition
                                // yet for the identifier's evaluated value.
                                result = !Container.IsDefined(element.Identifier.Evaluate(), element);
                                break;
                            case GenesyElementConditionType.Custom:
                                result = element.Condition.Evaluate<bool>();
                                break;
                            case GenesyElementConditionType.InsideContext:
                                // InsideContext: every listed context must be active, and the
                                // first one missing makes the result false.
                                foreach (var item in element.ContextIdentifiers)
                                {
                                    if (!GenesyContext.Current.IsInsideUserContext(item.Evaluate()))
                                    {
                                        result = false;
                                        break;
                                    }
                                }
                                break;
                        }
                    }
                }
            }

            return result;
        }

        public override string ToString()
        {
            return string.Format("{0} @{1}", Component, FileName);
        }

        public string FileName
        {
            get
            {
                var element = Component as GenesyElement;
                if (element != null)
                {
                    // Produces e.g. "(12,4) main.gs": the start line and column indexes of the
                    // parse node, then the file name with its directory stripped.
                    return string.Format("({0},{1}) {2}", element.ParseNode.TextStart.LineIndex, element.ParseNode.TextStart.LineColumnIndex, System.IO.Path.GetFileName(element.ParseNode.Root.FileName));
                }

                // Components that are not GenesyElement have no source location.
                return "";
            }
        }
    }
}
