/*
 * Keeps a version counter for each name that the resolvers report, so callers can tell whether a
 * name's resolution may have changed. The resolver list comes from CreateResolversList as a
 * HistoryCollection whose change events hook each added resolver's ResolverVersionChanged event.
 * Adding or removing a resolver, or a version change inside one, raises the counters of all names
 * that resolver lists, and also raises ResolverVersion.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Extension;
using System.Linq;
using Genesy.Nodes;

namespace Genesy.Core
{
    public class GenesyGlobalResolutionContext : GenesyResolutionContext
    {
        /// <summary>
        /// Created on first use; a name's count only grows, starting at 1.
        /// </summary>
        Dictionary<String, int> _elementVersions;


        public GenesyGlobalResolutionContext(IEnumerable<INodeResolver> resolvers, GenesyResolverFlags flags)
            : base(resolvers, flags)
        {
            this.Resolvers.HistoryEnabled = true;
        }

        public HistoryCollection<INodeResolver> Resolvers
        {
            get
            {
                // This cast holds only while _resolvers is the list built by CreateResolversList.
                return (HistoryCollection<INodeResolver>)_resolvers;
            }
        }

        public int GetVersion(String nodeName)
        {
            int version;
            // A name no resolver has reported gives -1, which is below every stored count.
            if (_elementVersions != null && _elementVersions.TryGetValue(nodeName, out version))
                return version;

            return -1;
        }

        #region versioning

        void OnInnerResolverVersionChanged(object sender, EventArgs e)
        {
            // Together with the increment inside UpdateElementsVersion, a resolver that lists any
            // names raises ResolverVersion by two here; for example a resolver naming "a" and "b"
            // adds 1 to each name and 2 to ResolverVersion.
            this.ResolverVersion++;
            this.UpdateElementsVersion((INodeResolver)sender);
        }

        /// <summary>
        /// Version-change handlers are hooked on add and unhooked on remove; a replace is taken as
        /// the removal of the old resolvers and the addition of the new ones. A Reset, which
        /// carries no items, changes no subscriptions or versions.
        /// </summary>
        void OnResolversChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    foreach (var resolver in e.NewItems.OfType<INodeResolver>())
                        resolver.ResolverVersionChanged += new EventHandler(OnInnerResolverVersionChanged);
                    break;

                case NotifyCollectionChangedAction.Remove:
                    foreach (var resolver in e.OldItems.OfType<INodeResolver>())
                        resolver.ResolverVersionChanged -= new EventHandler(OnInnerResolverVersionChanged);
                    break;

                case NotifyCollectionChangedAction.Replace:
                    OnResolversChanged(sender, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, e.OldItems));
                    OnResolversChanged(sender, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, e.NewItems));
                    return;
            }

            // Add and Remove both raise the counts of the affected resolver's names. Adding a
            // resolver that lists "x" sets x to 1, and removing it sets x to 2. A Replace returns
            // early above, but its two recursive calls do these updates, and a Move changes
            // nothing.
            IList list = null;

            if (e.Action == NotifyCollectionChangedAction.Add)
                list = e.NewItems;
            if (e.Action == NotifyCollectionChangedAction.Remove)
                list = e.OldItems;

            if (list != null)
            {
                foreach (var resolver in list.Cast<INodeResolver>())
                    this.UpdateElementsVersion(resolver);
            }
        }

        void UpdateElementsVersion(INodeResolver resolver)
        {
            var changed = false;

            if (_elementVersions == null)
                _elementVersions = new Dictionary<String, int>();


            // A null name list changes nothing; a name listed twice is counted twice.
            var names = resolver.EnumResolverNames();
            if (names != null)
            {
                foreach (var name in names)
                {
                    if (_elementVersions.ContainsKey(name))
                        _elementVersions[name]++;
                    else
                        _elementVersions[name] = 1;

                    changed = true;
                }
            }

            // Raised once per call, however many names were counted.
            if (changed)
                this.ResolverVersion++;
        }
        #endregion

        protected override IList<INodeResolver> CreateResolversList()
        {
            var resolvers = new HistoryCollection<INodeResolver>();
            resolvers.CollectionChanged += new NotifyCollectionChangedEventHandler(OnResolversChanged);
            return resolvers;
        }
    }
}
