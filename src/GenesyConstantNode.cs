/*
 * A constant node that unwraps assigned values through GenesyCore.ExtractValue and counts its
 * creations in the current run's statistics. Once it has a parent, it expands its types to the
 * full hierarchy of its first type.
 */
using System.Reflection.Emit;
using Talnovia.ServiceModel;
using Genesy.Nodes;

namespace Genesy.Core
{
    public sealed class GenesyConstantNode : ConstantNode, IGenesyNode
    {
        public GenesyConstantNode(object? value)
            : base(value)
        {
            Initialize();
        }

        public GenesyConstantNode(object? value, string? name)
            : base(value, name)
        {
            Initialize();
        }

        private void Initialize()
        {
            // The editor loads inputs outside of any run, where there is no context to count in.
            if (GenesyContext.Current != null)
                GenesyContext.Current.Stats.ConstantNodeCount++;
        }

        public override object? Value
        {
            set => base.Value = GenesyCore.ExtractValue(value);
        }

        protected override void LoadTypes()
        {
            if (string.IsNullOrEmpty(_name))
            {
                LoadName();
            }

            // Without a parent the types are left as loaded. TextOutCommand values get no types;
            // any other value has its hierarchy resolved inside a block opened on the parent,
            // which relies on _types already holding at least one entry.
            if (_parent != null)
            {
                if (_value is TextOutCommand)
                {
                    _types = [];
                    return;
                }

                using (GenesyContext.Current.BeginBlock(_parent))
                {
                    _types = GenesyCore.TypeHierarchy(_types[0].Name).ToArray();
                }
            }
        }

        public INodeComponentInstance? SourceComponent { get; set; }
    }
}
