/*
 * Passes each converted item on to the Out method of another listener, which then applies its own
 * disposition, flattening and conversion again. It does not call base.OutWork, so this listener
 * never reports to the execution control itself. A null target discards output and gives a null
 * Container.
 */
using Talnovia.ServiceModel;
using Parser.Library;
using Genesy.Nodes;

namespace Genesy.Core
{
    public class GenesyRedirectOutputListener : GenesyOutputListener, IGenesyOutputListener
    {
        IGenesyOutputListener _target;

        public GenesyRedirectOutputListener(IGenesyOutputListener target)
        {
            _target = target;
        }

        protected override void OutWork(object value, NodeParentDisposition parentDispositon)
        {
            if (_target != null)
                _target.Out(value, parentDispositon);
        }

        public GenesyOutputContainer Container
        {
            get 
            {
                if (_target == null)
                    return null;

                return _target.Container;
            }
        }
    }
}
