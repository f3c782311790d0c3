/*
 * The filters of one FFPSharp engine. Each NetworkFilter added is turned into an FFPFilter with its
 * name, policy, weight, IP version and conditions and handed to FFPManager.AddFilter; removing or
 * clearing hands the matching FFPFilters to RemoveFilter.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace VpnCommonFramework.Network.Filtering.FFPSharp
{
    /// <summary>
    /// Collection of the network filters installed on the filtering engine.
    /// </summary>
    public class FilterCollection : Collection<NetworkFilter>
    {
        readonly FFPManager _ffpManager;

        /// <summary>
        /// The engine filter of each item, at the item's index.
        /// </summary>
        internal readonly List<FFPFilter> _ffpFilters = new List<FFPFilter>();

        internal FilterCollection(FFPManager ffpManager)
        {
            _ffpManager = ffpManager;
        }

        protected override void InsertItem(int index, NetworkFilter item)
        {
            FFPFilter filter = ToFFPFilter(item);
            _ffpManager.AddFilter(filter);
            _ffpFilters.Insert(index, filter);
            base.InsertItem(index, item);
        }

        protected override void SetItem(int index, NetworkFilter item)
        {
            RemoveItem(index);
            InsertItem(index, item);
        }

        protected override void RemoveItem(int index)
        {
            _ffpManager.RemoveFilter(_ffpFilters[index]);
            _ffpFilters[index].Filter.Dispose();
            _ffpFilters.RemoveAt(index);
            base.RemoveItem(index);
        }

        protected override void ClearItems()
        {
            _ffpManager.RemoveFilter(_ffpFilters.ToArray());
            _ffpFilters.ForEach(f => f.Filter.Dispose());
            _ffpFilters.Clear();
            base.ClearItems();
        }

        static FFPFilter ToFFPFilter(NetworkFilter networkFilter)
        {
            FFPFilter filter = new FFPFilter(networkFilter.FilterName,
                networkFilter.FilterPolicy == NetworkFilterPolicy.Allow ? FFPFilter.FilterAction.Allow : FFPFilter.FilterAction.Deny,
                networkFilter.FilterWeight);
            filter.IPVersion = networkFilter.FilterIPAddressFamily == IPVersion.IPv4 ? FFPFilter.FilterIPVersion.IPv4 : FFPFilter.FilterIPVersion.IPv6;

            foreach (var port in networkFilter.PortConditions)
                filter.AddPortCondition(port);
            foreach (var networkInterface in networkFilter.NetworkInterfaceConditions)
                filter.AddInterfaceCondition(networkInterface);
            foreach (var application in networkFilter.ApplicationConditions)
                filter.AddApplicationCondition(application.ApplicationUri.LocalPath);
            foreach (var address in networkFilter.IPAddressConditions)
            {
                if (address is IPv4AddressFilterRule ipv4)
                    filter.AddIPv4DestinationCondition(ipv4.IPAddress, ipv4.Subnet);
                else if (address is IPv6AddressFilterRule ipv6)
                    filter.AddIPv6DestinationCondition(ipv6.IPAddress, ipv6.Prefix);
            }

            return filter;
        }
    }
}
