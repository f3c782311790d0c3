/*
 * Collects filter settings through chained setters and Add calls, then GetResult validates them
 * and produces a NetworkFilter. Policy, family and weight are nullable so that validation can tell
 * unset values from set ones. IsValid fills a missing family from the first IP rule and a missing
 * weight from the policy before GetResult reads the values. Any validation failure reaches callers
 * as InvalidNetworkFilterException.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Net.NetworkInformation;

namespace VpnCommonFramework.Network.Filtering
{
    public class NetworkFilterBuilder
    {
        /// <summary>
        /// Default weights, used only when SetFilterWeight was not called: 2 for Deny and 5 for
        /// Allow.
        /// </summary>
        private const byte FFP_DENY_FILTER_WEIGHT = 2;
        private const byte FFP_ALLOW_FILTER_WEIGHT = 5;

        private string _filterName = string.Empty;
        private List<NetworkInterface> _networkInterfaceConditions = new List<NetworkInterface>();
        private List<ushort> _portConditions = new List<ushort>();
        private List<ApplicationFilterRule> _applicationConditions = new List<ApplicationFilterRule>();
        private List<IPAddressFilterRule> _ipAddressConditions = new List<IPAddressFilterRule>();
        private NetworkFilterPolicy? _filterPolicy = null;
        private byte? _filterWeight = null;
        private IPVersion? _filterIPAddressFamily = null;

        public NetworkFilterBuilder SetFilterName(string filterName)
        {
            _filterName = filterName;
            return this;
        }

        public NetworkFilterBuilder AddNetworkInterfaceCondition(NetworkInterface networkInterface)
        {
            _networkInterfaceConditions.Add(networkInterface);
            return this;
        }

        public NetworkFilterBuilder AddPortCondition(ushort port)
        {
            _portConditions.Add(port);
            return this;
        }

        public NetworkFilterBuilder AddApplicationCondition(ApplicationFilterRule applicationFilterRule)
        {
            _applicationConditions.Add(applicationFilterRule);
            return this;
        }

        public NetworkFilterBuilder AddIPv4Address(IPAddress address, IPAddress subnet)
        {
            _ipAddressConditions.Add(new IPv4AddressFilterRule(address, subnet));
            return this;
        }

        public NetworkFilterBuilder AddIPv4AddressCondition(IPv4AddressFilterRule ipAddressFilterRule)
        {
            _ipAddressConditions.Add(ipAddressFilterRule);
            return this;
        }

        public NetworkFilterBuilder AddIPv6AddressCondition(IPv6AddressFilterRule ipAddressFilterRule)
        {
            _ipAddressConditions.Add(ipAddressFilterRule);
            return this;
        }

        /// <summary>
        /// Without a prefix argument, the rule covers a /64 network rather than a single address.
        /// </summary>
        public NetworkFilterBuilder AddIPv6AddressCondition(IPAddress address, byte prefix = 64)
        {
            _ipAddressConditions.Add(new IPv6AddressFilterRule(address, prefix));
            return this;
        }

        public NetworkFilterBuilder SetFilterPolicy(NetworkFilterPolicy networkFilterPolicy)
        {
            _filterPolicy = networkFilterPolicy;
            return this;
        }

        public NetworkFilterBuilder SetFilterIPAddressFamily(IPVersion filterIpAddressFamily)
        {
            _filterIPAddressFamily = filterIpAddressFamily;
            return this;
        }

        public NetworkFilterBuilder SetFilterWeight(byte filterWeight)
        {
            _filterWeight = filterWeight;
            return this;
        }

        /// <summary>
        /// Returns true or throws ArgumentException. It also writes the inferred family and the
        /// default weight into the builder's fields, so it must run before GetResult reads them.
        /// </summary>
        private bool IsValid()
        {
            if (string.IsNullOrEmpty(_filterName))
            {
                throw new ArgumentException("No filter name.");
            }

            // If both values are set, this block is skipped. If the family is missing and there is
            // at least one IP rule, the family is inferred, but a missing policy still throws
            // afterwards. If the family is set but the policy is missing, it throws at once.
            if (!_filterPolicy.HasValue || !_filterIPAddressFamily.HasValue)
            {
                if (!_filterIPAddressFamily.HasValue)
                {
                    if (_ipAddressConditions?.Count >= 1)
                    {
                        _filterIPAddressFamily = _ipAddressConditions[0].IPAddress.AddressFamily == AddressFamily.InterNetwork ? IPVersion.IPv4 : IPVersion.IPv6;
                    }
                    else
                    {
                        throw new ArgumentException("No filter policy or IP address family.");
                    }
                }
                else
                {
                    throw new ArgumentException("No filter policy or IP address family.");
                }

                if (!_filterPolicy.HasValue)
                {
                    throw new ArgumentException("No filter policy or IP address family.");
                }
            }

            // One condition of any kind is enough; a filter with only a name, policy and family is
            // rejected.
            if (_ipAddressConditions?.Count == 0 &&
                _networkInterfaceConditions?.Count == 0 &&
                _applicationConditions?.Count == 0 &&
                _portConditions?.Count == 0)
            {
                throw new ArgumentException("No filter conditions exist.");
            }

            if (!_filterWeight.HasValue)
            {
                // Any policy other than Deny, which here means Allow, gets the allow weight of 5.
                _filterWeight = _filterPolicy == NetworkFilterPolicy.Deny ? FFP_DENY_FILTER_WEIGHT : FFP_ALLOW_FILTER_WEIGHT;
            }

            return true;
        }

        public NetworkFilter GetResult()
        {
            try
            {
                IsValid();
            }
            catch (Exception e)
            {
                // Every exception from validation is wrapped, including non-argument ones such as
                // a null reference, keeping its message and the original as the inner exception.
                throw new InvalidNetworkFilterException(e.Message, e);
            }

            // The lists are passed as the same instances, not copies. Calling an Add method after
            // GetResult therefore changes the returned filter, and two GetResult calls yield
            // filters that share one set of lists.
            return new NetworkFilter()
            {
                FilterName = _filterName,
                FilterWeight = _filterWeight.Value,
                FilterIPAddressFamily = _filterIPAddressFamily.Value,
                FilterPolicy = _filterPolicy.Value,
                ApplicationConditions = _applicationConditions,
                IPAddressConditions = _ipAddressConditions,
                NetworkInterfaceConditions = _networkInterfaceConditions,
                PortConditions = _portConditions
            };
        }
    }
}
