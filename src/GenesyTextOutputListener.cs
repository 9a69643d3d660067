/*
 * Collects output as a list of content pieces. Runs of simple values are joined into one string,
 * value providers are asked for a string and fed back in, and any other object closes the current
 * run and is added as it is. Metadata output is always treated as Shared here. Container flushes
 * the pending text once and then keeps returning the same list.
 */
using System.Collections.Generic;
using System.Extension;
using System.Globalization;
using System.Text;
using Talnovia.ServiceModel;
using Parser.Library;
using Genesy.Nodes;

namespace Genesy.Core
{
    public class GenesyTextOutputListener : GenesyOutputListener, IGenesyOutputListener
    {
        protected List<object> _content;
        protected StringBuilder _curString;
        protected GenesyOutputContainer _container;

        public GenesyTextOutputListener()
        {
            _curString = new StringBuilder();
            _content = new List<object>();
        }

        protected override NodeParentDisposition GetParentDisposition(NodeParentDisposition requestedParentDispositon)
        {
            if (requestedParentDispositon == NodeParentDisposition.Metadata)
                return NodeParentDisposition.Shared;

            return requestedParentDispositon;
        }

        protected override void OutWork(object value, NodeParentDisposition parentDispositon)
        {
            if (value != null)
            {
                // For example, outputs "a", 5, a node N and then "b" give the list [TextOut("a5"),
                // N], with "b" waiting in the buffer until a flush.
                if (value.GetType().IsSimple())
                    _curString.AppendFormat(CultureInfo.InvariantCulture, "{0}", value);
                else
                {
                    var valueProvider = value as IValueProvider;
                    if (valueProvider != null)
                    {
                        // The nested call reports the string to the execution control, and this
                        // call then reports the provider itself as well.
                        this.OutWork(valueProvider.Value(typeof(string)), parentDispositon);
                    }
                    else
                    {
                        Flush();
                        _content.Add(value);
                    }
                }
            }

            base.OutWork(value, parentDispositon);
        }

        protected void Flush()
        {
            // An empty buffer adds no empty TextOut.
            if (_curString.Length > 0)
            {
                _content.Add(new TextOut(_curString.ToString()));
                _curString.Clear();
            }
        }

        public GenesyOutputContainer Container
        {
            get
            {
                if (_container == null)
                {
                    // Flushed only when the container is first built; text written after that
                    // enters the shared list only when a later non-simple value flushes it.
                    Flush();
                    _container = new GenesyOutputContainer();
                    _container.Content = _content;
                    _container.OutputType = GenesyOutputType.Text;
                }

                return _container;
            }
        }
    }
}
