/*
 * Represents a property as a node whose value is computed on first read. LoadValue runs the
 * property element as a container inside a block. When the element has content, it installs an
 * output listener for the property type, and the listener's collected output becomes the value if
 * execution set none. GenesyPropertyNodeFlags records whether the value is loaded or loading, and
 * Clear or SetElement reset it so the next read loads again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Extension;
using System.IO;
using System.Linq;
using Talnovia.ServiceModel;
using Parser.Library;
using Genesy.Nodes;

namespace Genesy.Core
{
    public struct GenesyPropertyNodeFlags
    {
        public bool IsValueLoaded;
        public bool IsValueLoading;
        public bool IsAdopted;

        public void Clear()
        {
            IsValueLoaded = false;
            IsValueLoading = false;
            IsAdopted = false;
        }
    }


    public sealed class GenesyPropertyNode: ServiceObject, IGenesyNode
    {
        public GenesyReference PropertyType;
        /// <summary>
        /// A field, not a property, so calls such as Flags.Clear() change this node's flags in
        /// place rather than a copy.
        /// </summary>
        public GenesyPropertyNodeFlags Flags;

        
        private IGenesyPropertyElement _element;
        private GenesyEnvironment _environment;
        private INode _parent;
        private object _value;
        private string _name;
        private NodeType[] _types;

        public GenesyPropertyNode(IGenesyPropertyElement property, String name, GenesyEnvironment environment, INode parent)
        {
            _parent = parent;
            _name = name;
            _types = new NodeType[0];

            SetElement(property, environment);
        }

        internal void SetElement(IGenesyPropertyElement property, GenesyEnvironment environment )
        {
            _element = property;
            _environment = environment;

            // A null element type keeps the previous PropertyType.
            if (property.Type != null)
                this.PropertyType = property.Type;

            this.Clear();
        }

        public void Clear()
        {
            _value = null;
            Flags.Clear();
        }


        public string Name
        {
            get
            {
                return _name;
            }
        }

        public INode Parent
        {
            get
            {
                return _parent;
            }
            set
            {
                if (_parent == value)
                    return;

                _parent = value;
            }
        }

        public IEnumerable<INode> ChildNodes(string name, string[] types)
        {
            // Reading Value here can start a load; its nodes are filtered by name and all types.
            return GenesyCore.ExtractNodes(this.Value).Where(a => a.IsOfNameAndAllTypes(name, types));
        }

        public IEnumerable<NodeType> Types()
        {
            return _types;
        }
        

        public object Value
        {
            get
            {
                this.EnsureValue();
                return _value;
            }
            set
            {
                // Setting the same reference skips conversion and leaves the loaded flag as it
                // was; any other value, null included, is converted to PropertyType and marks the
                // value loaded.
                if (_value == value)
                    return;

                _value = GenesyCore.LoadValue(value, PropertyType);
                Flags.IsValueLoaded = true;
            }
        }

        public void AppendChild(INode node, NodeParentDisposition parentDisposition)
        {
            throw new NotSupportedException("Property node does not support child nodes.");
        }

        private void EnsureValue()
        {
            if (Flags.IsValueLoaded == false)
                LoadValue();
        }


        private void LoadValue()
        {
            // The loading flag stops re-entry: a read of Value during the element's own execution
            // returns the current value instead of starting another load.
            if (Flags.IsValueLoaded || Flags.IsValueLoading)
                return;

            Flags.IsValueLoading = true;

            // The element must be a GenesyContainer, or this cast throws.
            GenesyContainer container = (GenesyContainer)_element;
            using (var block = GenesyContext.Current.BeginBlock(this, container, _environment))
            {
                if (container.Content.Any())
                {
                    // The reason given at creation is replaced by Property right after.
                    GenesyContext.Current.OutputListener = GenesyCore.CreateOutputListener(null, PropertyType, null, null, GenesyOutputReason.None);
                    GenesyContext.Current.OutputListener.OutputReason = GenesyOutputReason.Property;
                }

                // Cleared so that the check after execution can tell whether execution set a value
                // through the setter.
                _value = null;
                try
                {
                    container.Execute(GenesyExecuteRequest.None);
                }
                catch
                {
                    // A later read tries to load the value again.
                    Flags.IsValueLoading = false;
                    throw;
                }

                //No value so far, but 'output' action has been performed
                if (_value == null && GenesyContext.Current.OutputListener != null)
                    this.Value = GenesyContext.Current.OutputListener.Container.Content;
            }
            
            // These flags are only reached when Execute does not throw; after an exception the
            // value stays unloaded.
            Flags.IsValueLoading = false;
            Flags.IsValueLoaded = true;
        }

        public override string ToString()
        {
            return this.Path();
        }


        public INodeComponentInstance SourceComponent { get; set; }
    }
}
