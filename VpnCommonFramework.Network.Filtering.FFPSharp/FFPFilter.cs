/*
 * Wraps one native FWPM_FILTER0 together with an unmanaged array of up to 32 conditions that it
 * points at. A filter is created with a name, action and weight, then grown by the Add...Condition
 * methods, each of which builds an FFPCondition and copies its native struct into the next array
 * slot. FFPManager later stamps the layer, provider and sublayer onto the struct, adds it once per
 * layer, and records every returned id in internalFilterIdList so RemoveFilter can delete them.
 * The properties translate between the enums and the raw native fields in place.
 */
using System;
using System.Runtime.InteropServices;
using System.Net;
using System.Net.NetworkInformation;
using System.Collections.Generic;

namespace VpnCommonFramework.Network.Filtering.FFPSharp
{
    /// <summary>
    /// Represents an FFP filter (a rule) to be added to the engine.
    /// </summary>
    internal class FFPFilter
    {
        /// <summary>
        /// Represents the action to take if filter conditions are met.
        /// </summary>
        public enum FilterAction
        {
            /// <summary>
            /// Represents the filter's intent to allow (or whitelist conditions that match the filter).
            /// </summary>
            Allow = 0,

            /// <summary>
            /// Represents the filter's intent to deny (or block conditions that match the filter).
            /// </summary>
            Deny = 1
        }

        /// <summary>
        /// Represents the authority level of the filter.
        /// </summary>
        public enum FilterAuthority
        {
            /// <summary>
            /// The filter will be revoked if another process has superseding authority to change firewall rules.
            /// </summary>
            Soft = 0,

            /// <summary>
            /// The filter cannot be overriden, even by superseding authority (such as administrators).
            /// </summary>
            Hard = 1
        }
        /// <summary>
        /// Represents the IP version filter applies to.
        /// </summary>
        public enum FilterIPVersion
        {
            /// <summary>
            /// Represents an IPv4 (or AF_INET) value.
            /// </summary>
            IPv4 = 0,

            /// <summary>
            /// Represents an IPv6 (or AF_INET6) value.
            /// </summary>
            IPv6 = 1
        }

        /// <summary>
        /// Represents the match predicate type of the filter.
        /// </summary>
        public enum FilterMatchType
        {
            /// <summary>
            /// Satisfies the condition if it is fulfilled.
            /// </summary>
            Equal = 0,

            /// <summary>
            /// Satisfies the condition if it is not fulfilled.
            /// </summary>
            NotEqual = 1
        }

        /// <summary>
        /// Holds the native struct by value so the properties edit its fields in place. It owns the
        /// providerKey and condition-array blocks and frees both on Dispose or finalization.
        /// </summary>
        public class NativeFilter:IDisposable
        {
            private bool Disposed;

            public FWPM_FILTER0 m_filter;

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            public void Dispose(bool Disposing)
            {
                // Repeated calls, including one from the finalizer after an explicit Dispose,
                // return at once.
                if (Disposed)
                {
                    return;
                }
                // providerKey is allocated only when FFPManager adds the filter, so it can still
                // be zero here.
                if (m_filter.providerKey != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(m_filter.providerKey);
                    m_filter.providerKey = IntPtr.Zero;
                }

                // The condition array is allocated in the FFPFilter constructor. Freeing it does
                // not free the memory that the copied condition structs point at, which belongs to
                // each FFPCondition.
                if (m_filter.filterCondition != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(m_filter.filterCondition);
                    m_filter.filterCondition = IntPtr.Zero;
                }

                Disposed = true;
            }

            /// <summary>
            /// Destructor that automatically calls Dispose(false).
            /// </summary>
            ~NativeFilter()
            {
                // This runs when Dispose was never called, so both blocks are still freed.
                Dispose(false);
            }
        }

        /// <summary>
        /// Holds the native FWP (Windows) filter object used to encapsulate the rule.
        /// </summary>
        public NativeFilter Filter;
        /// <summary>
        /// Selects whether FFPManager uses the IPv4 or the IPv6 layer keys. It starts true and is
        /// switched by AddIPv6DestinationCondition or the IPVersion setter.
        /// </summary>
        public bool isIPv4;

        /// <summary>
        /// Receives one engine id per layer the filter is added to, so each successful AddFilter
        /// call adds three entries.
        /// </summary>
        public List<UInt64> internalFilterIdList;

        /// <summary>
        /// The added conditions, kept alive with the filter: the copied condition structs point at
        /// memory that each frees when it is collected.
        /// </summary>
        readonly List<FFPCondition> _conditions = new List<FFPCondition>();

        /// <summary>
        /// Gets or sets the name of the filter.
        /// </summary>
        public string Name
        {
            get
            {
                return Filter.m_filter.displayData.name;
            }
            set
            {
                Filter.m_filter.displayData.name = value;
            }
        }

        /// <summary>
        /// Gets or sets the action the filter will take the conditions match.
        /// </summary>
        public FilterAction Action
        {
            get
            {
                // Only 4098 reads back as Allow. Any other action type, including zero, reads as
                // Deny.
                if ((Filter.m_filter.action.type) == 4098u)
                {
                    return FilterAction.Allow;
                }
                return FilterAction.Deny;
            }
            set
            {
                // The setter writes 4098 for Allow and 4097 for Deny, the only two values it
                // produces.
                Filter.m_filter.action.type = (value == FilterAction.Allow ? 4098u : 4097u);
            }
        }

        /// <summary>
        /// Gets or sets the filter's relative weight (importance in relation to other filters).
        /// </summary>
        public byte Weight
        {
            get
            {
                // The getter reads the uint8 member whatever the value's type is. An empty weight
                // was stored with a zero byte, so it reads back as 0.
                return Filter.m_filter.weight.Union.uint8;
            }
            set
            {
                FWP_VALUE0 weightValue = new FWP_VALUE0();
                // A weight of 0 is stored as an FWP_EMPTY value rather than a uint8 zero. For
                // example, 0 gives an empty value, while 5 gives FWP_UINT8 holding 5.
                weightValue.type = (value == 0 ? FWP_DATA_TYPE.FWP_EMPTY : FWP_DATA_TYPE.FWP_UINT8);
                weightValue.Union.uint8 = value;
                Filter.m_filter.weight = weightValue;
            }
        }

        /// <summary>
        /// Gets or sets the filter's authority level (see enum for additional info).
        /// </summary>
        public FilterAuthority Authority
        {
            get
            {
                // The whole flags word is compared, so Hard is reported only when 8 is the only
                // bit set.
                if (Filter.m_filter.flags == 8u)
                {
                    return FilterAuthority.Hard;
                }
                return FilterAuthority.Soft;
            }
            set
            {
                // The setter replaces every flag bit, not just the one for Hard.
                Filter.m_filter.flags = ((value == FilterAuthority.Hard) ? 8u : 0u);
            }
        }

        /// <summary>
        /// Gets or sets the filter's local network behavior. i.e. match to an IPv4 or IPv6 rule set.
        /// </summary>
        public FilterIPVersion IPVersion
        {
            get
            {
                if (isIPv4)
                {
                    return FilterIPVersion.IPv4;
                }

                return FilterIPVersion.IPv6;
            }
            set
            {
                // Only a bool is stored. It picks the layers at add time and does not change any
                // condition.
                isIPv4 = value == FilterIPVersion.IPv4;
            }
        }

        /// <summary>
        /// Represents an FFP rule to be added to the engine.
        /// </summary>
        /// <param name="filterName">Name of the filter (auto generated if null or empty string).</param>
        /// <param name="action">Action the filter will take when conditions are met.</param>
        /// <param name="weight">Relative weight of the filter.</param>
        public FFPFilter(string filterName, FilterAction action, byte weight)
        {
            Filter = new NativeFilter();
            // Room for exactly 32 conditions is allocated up front and never grown, and
            // AddCondition enforces that limit.
            Filter.m_filter.filterCondition = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(FWPM_FILTER_CONDITION0)) * 32);
            Filter.m_filter.numFilterConditions = 0;

            // A null or empty name is replaced by a new GUID formatted with hyphens, so every
            // filter carries a display name.
            if (string.IsNullOrEmpty(filterName))
            {
                filterName = string.Format("{0}", Guid.NewGuid());
            }

            Name = filterName;
            Action = action;
            Weight = weight;
            // Every filter starts as Hard and IPv4; callers change either one through the
            // properties.
            Authority = FilterAuthority.Hard;
            IPVersion = FilterIPVersion.IPv4;

            internalFilterIdList = new List<ulong>();
        }

        /// <summary>
        /// Sets the native WFP filter's filterCondition field to add a condition parameter to the filter. 
        /// </summary>
        /// <param name="condition">FFPCondition object to add to the filter.</param>
        /// <exception cref="Exception">Filter has reached maximum condition allowed.</exception>
        public void AddCondition(FFPCondition condition)
        {
            // The array is full at 32 conditions, so the 33rd throws instead of writing past the
            // block.
            if (Filter.m_filter.numFilterConditions == 32)
            {
                throw new Exception("Condition maximum per filter has been reached.");
            }

            // The slot address is the base plus the slot size times the current count. For
            // example, with two conditions stored, the new one lands at base + 2 ×
            // SizeOf(FWPM_FILTER_CONDITION0).
            IntPtr conditionPtr = (IntPtr)((long)Filter.m_filter.filterCondition + Marshal.SizeOf(typeof(FWPM_FILTER_CONDITION0)) * Filter.m_filter.numFilterConditions);
            // The struct is copied, including its union pointer. The memory that pointer
            // references still belongs to the condition object, so that object must not be
            // disposed before the filter is added.
            Marshal.StructureToPtr(condition.Condition.cFilterCondition, conditionPtr, true);

            // The count is raised only after the copy, so a throwing copy leaves the count
            // unchanged.
            Filter.m_filter.numFilterConditions += 1;
            _conditions.Add(condition);
        }

        /// <summary>
        /// Adds an application path to the filter.
        /// </summary>
        /// <param name="applicationPath">Path to the application to add to the filter.</param>
        public void AddApplicationCondition(string applicationPath)
        {
            // This throws from the condition constructor when the path does not exist. A null or
            // empty path adds the NotEqual empty-value condition instead.
            AddCondition(new FFPApplicationCondition(applicationPath));
        }


        /// <summary>
        /// Adds a network interface to the filter.
        /// </summary>
        /// <param name="networkInterface">Interface to use as an anchor.</param>
        public void AddInterfaceCondition(NetworkInterface networkInterface)
        {
            AddInterfaceCondition(networkInterface, FilterMatchType.Equal);
        }

        /// <summary>
        /// Adds an interface condition to the filter.
        /// </summary>
        /// <param name="networkInterface">Interface to add to the filter</param>
        /// <param name="matchType">If filter is Equal or NotEqual</param>
        public void AddInterfaceCondition(NetworkInterface networkInterface, FilterMatchType matchType)
        {
            FFPInterfaceCondition condition = new FFPInterfaceCondition(networkInterface);
            // The match type is set after construction and overrides the Equal default. NotEqual
            // makes the condition hold for traffic on any other adapter.
            condition.Condition.SetMatchType(matchType);

            AddCondition(condition);
        }

        /// <summary>
        /// Adds a port to the filter.
        /// </summary>
        /// <param name="port"></param>
        public void AddPortCondition(UInt16 port)
        {
            AddCondition(new FFPPortCondition(port));
        }

        /// <summary>
        /// Adds a port range condition to the filter.
        /// </summary>
        /// <param name="minPort">Starting port.</param>
        /// <param name="maxPort">Ending port.</param>
        public void AddPortRangeCondition(UInt16 minPort, UInt16 maxPort)
        {
            AddCondition(new FFPPortCondition(minPort, maxPort));
        }
        
        /// <summary>
        /// Adds all Windows RAS (Remote Access Service) devices to the filter.
        /// </summary>
        /// <param name="matchType">If the match is negated or not.</param>
        public void AddRasDeviceConditions(FilterMatchType matchType)
        {
            // GetIfTable2 allocates the table and returns it through pTable. The finally block
            // below releases it on the success path.
            IntPtr pTable = new IntPtr();

            if (NetNativeMethods.GetIfTable2(ref pTable) == 0)
            {
                try
                {
                    MIB_IF_TABLE2 table = (MIB_IF_TABLE2)Marshal.PtrToStructure(pTable, typeof(MIB_IF_TABLE2));

                    // The first row's offset is the table struct size minus one row size. This
                    // assumes the managed MIB_IF_TABLE2 holds the count plus exactly one inline
                    // row, with any padding between them.
                    int dwTotalSize = Marshal.SizeOf(typeof(MIB_IF_TABLE2));
                    int dwRowSize = Marshal.SizeOf(typeof(MIB_IF_ROW2));
                    int dwFirstRowOffset = dwTotalSize - dwRowSize;

                    List<MIB_IF_ROW2> rowList = new List<MIB_IF_ROW2>();

                    IntPtr pTableCurrent = pTable + dwFirstRowOffset;
                    // Rows are read by stepping dwRowSize bytes NumEntries times. For example,
                    // three entries are read at offset, offset + row and offset + 2 × row.
                    for (int i = 0; i < table.NumEntries; i += 1)
                    {
                        rowList.Add((MIB_IF_ROW2)Marshal.PtrToStructure(pTableCurrent, typeof(MIB_IF_ROW2)));
                        pTableCurrent += dwRowSize;
                    }

                    foreach (var row in rowList)
                    {
                        // Only rows whose Type is 23 become conditions, each as a LUID condition
                        // with the requested match type. Many matching adapters can therefore
                        // reach the 32-condition limit and throw.
                        if (row.Type == 23u)
                        {
                            FFPLuidInterfaceCondition condition = new FFPLuidInterfaceCondition(row.InterfaceLuid.Value);
                            condition.Condition.SetMatchType(matchType);
                            AddCondition(condition);
                        }
                    }
                }
                finally
                {
                    // The table is freed even when building a condition throws partway through the
                    // rows.
                    NetNativeMethods.FreeMibTable(pTable);
                }
            }
            else
            {
                // A non-zero result from GetIfTable2 leaves nothing to free and is reported as an
                // exception.
                throw new Exception("Cannot retrieve MIB_IF_TABLE2 data");
            }
        }

        /// <summary>
        /// Represents a filter condition that matches an IPv4 address and subnet.
        /// </summary>
        /// <param name="ipAddress">Remote destination IP address</param>
        /// <param name="subnetMask">Subnet mask of remote destination</param>
        /// <exception cref="Exception">If IP address and subnet are not valid an exception is thrown.</exception>
        public void AddIPv4DestinationCondition(IPAddress ipAddress, IPAddress subnetMask)
        {
            AddCondition(new FFPIPv4DestinationCondition(ipAddress, subnetMask));
        }

        /// <summary>
        /// Adds an IPv6 destination to the filter.
        /// </summary>
        /// <param name="ipAddress">IP address of the desired IPv6 remote destination.</param>
        /// <param name="prefixLength">IPv6 prefix length.</param>
        public void AddIPv6DestinationCondition(IPAddress ipAddress, byte prefixLength)
        {
            AddCondition(new FFPIPv6DestinationCondition(ipAddress, prefixLength));

            // Adding an IPv6 destination moves the whole filter to the IPv6 layers. Nothing here
            // switches it back to IPv4.
            if(IPVersion != FilterIPVersion.IPv6)
            {
                IPVersion = FilterIPVersion.IPv6;
            }
        }
        
        /// <summary>
        /// Represents a filter condition that matches a Windows service.
        /// </summary>
        /// <param name="ServiceName">Name of the service.</param>
        public void AddServiceCondition(string ServiceName)
        {
            // This throws from the condition constructor when no SID can be made for the name.
            AddCondition(new FFPServiceCondition(ServiceName));
        }
        
        /// <summary>
        /// Returns the raw native WFP filter data structure that is used when a filter transaction is added to the engine.
        /// </summary>
        /// <returns>Native FWP (Windows) filter containing all specified conditions and properties.</returns>
        public FWPM_FILTER0 GetNativeFilter()
        {
            // Returns a copy of the struct, but the pointers inside it still reference the blocks
            // that NativeFilter owns.
            return Filter.m_filter;
        }

        
        /// <summary>
        /// Generates or updates the filter's unique key (global unique identifier; GUID).
        /// </summary>
        public void UpdateGUID()
        {
            // Only filterKey changes. Conditions, layer and provider stay as they are, so the next
            // add differs from the last only in its key and whatever the caller changes.
            Filter.m_filter.filterKey = WFPGuids.ToGUID(Guid.NewGuid());
        }
    }
}
