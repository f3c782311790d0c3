/*
 * Builds single Windows Filtering Platform filter conditions, each wrapping one
 * FWPM_FILTER_CONDITION0 whose field key, match type and value say what to compare. The base class
 * defaults to an Equal match on the local interface and owns at most one unmanaged block that
 * backs the value pointer, released on Dispose or finalization, with any memory a subclass holds
 * beside it. Subclasses fill the value from an adapter, a LUID, a remote port or range, an
 * application id, an IPv4 or IPv6 remote address, or a security descriptor granting a service SID.
 * FFPFilter.AddCondition copies the native struct into its own array, so the pointed-to memory must
 * stay alive until the filter is added to the engine.
 */
using System;
using System.Runtime.InteropServices;
using System.Net;
using System.Net.NetworkInformation;

namespace VpnCommonFramework.Network.Filtering.FFPSharp
{ 
    /// <summary>
    /// Represents a condition to be added to a filter.
    /// </summary>
    internal class FFPCondition:IDisposable
    {
        /// <summary>
        /// Represents the underlying WFP data structure of the condition.
        /// </summary>
        public class FFPUnmanagedCondition
        {
            /// <summary>
            /// Represents a native data structure that contains the information necessary to match a condition.
            /// </summary>
            public FWPM_FILTER_CONDITION0 cFilterCondition;

            /// <summary>
            /// Sets the key to match for in the FWPM_FILTER_CONDITION0 structure.
            /// </summary>
            /// <param name="key">GUID presenting the key. </param>
            public void SetConditionType(Guid key)
            {
                // The key is stored in its native GUID form through WFPGuids.ToGUID. It decides
                // which connection field the condition compares.
                cFilterCondition.fieldKey = WFPGuids.ToGUID(key);
            }

            /// <summary>
            /// Represents the predicate for the match operation.
            /// </summary>
            public void SetMatchType(FFPFilter.FilterMatchType matchType)
            {
                // Only two native values are produced: Equal writes 0 and every other
                // FilterMatchType writes 10. A new enum member would therefore also become 10.
                cFilterCondition.matchType = matchType == FFPFilter.FilterMatchType.Equal ? FWP_MATCH_TYPE.FWP_MATCH_EQUAL : FWP_MATCH_TYPE.FWP_MATCH_NOT_EQUAL;
            }

            /// <summary>
            /// Sets the value of the data to match.
            /// </summary>
            /// <param name="conditionValue"></param>
            public void SetConditionValue(FWP_CONDITION_VALUE0 conditionValue)
            {
                // The value struct is assigned by copy, but any pointer inside it still refers to
                // memory owned elsewhere, usually this condition's tracked block.
                cFilterCondition.conditionValue = conditionValue;
            }
        }

        /// <summary>
        /// Set once the first Dispose call has run, so later calls, including the finalizer, return
        /// at once.
        /// </summary>
        private bool Disposed = false;
        /// <summary>
        /// The single unmanaged block this instance owns and the struct type it was sized for.
        /// FreeIntPtr needs the type to destroy the block before freeing it.
        /// </summary>
        private IntPtr HGlobal = IntPtr.Zero;
        private Type HGlobalType;

        /// <summary>
        /// Represents the underlying WFP data structure of the condition.
        /// </summary>
        public FFPUnmanagedCondition Condition = new FFPUnmanagedCondition();

        /// <summary>
        /// Represents a native data structure that contains the information necessary to match a condition.
        /// </summary>
        public FFPCondition()
        {
            // Every condition starts as an Equal match on the local interface field. Subclasses
            // then overwrite the key and value, and callers may change the match type afterwards.
            Condition.SetConditionType(WFPGuids.FWPM_CONDITION_IP_LOCAL_INTERFACE);
            Condition.SetMatchType(FFPFilter.FilterMatchType.Equal);
        }

        /// <summary>
        /// Allocate an IntPtr to the unmanaged Windows process's memory, which is independent of the managed process.
        /// </summary>
        /// <param name="type">Data type of the structure being allocated</param>
        /// <returns>Pointer to the allocated structure</returns>
        protected IntPtr AllocIntPtr(Type type)
        {
            // Only one block per instance is allowed. A second call before freeing throws instead
            // of losing the earlier pointer.
            if (HGlobal != IntPtr.Zero)
            {
                throw new Exception("FFPCondition can only track one allocation per instance, free the previous IntPtr first.");
            }

            HGlobalType = type;
            // The size comes from Marshal.SizeOf of the type, for example 8 bytes for UInt64. The
            // memory is uninitialized until the caller copies data into it.
            HGlobal = Marshal.AllocHGlobal(Marshal.SizeOf(HGlobalType));

            return HGlobal;
        }

        /// <summary>
        /// Frees a previous IntPtr allocation.
        /// </summary>
        /// <param name="Ptr">The pointer to release</param>
        protected void FreeIntPtr(IntPtr Ptr)
        {
            // While a block is held, the pointer passed in must be that same block, so the
            // instance never frees memory it did not allocate.
            if (HGlobal != IntPtr.Zero)
            {
                if (Ptr != HGlobal)
                {
                    throw new Exception("Attempt to free unknown IntPtr");
                }
            }

            // DestroyStructure releases any marshaled fields nested inside HGlobalType before the
            // block itself is freed.
            Marshal.DestroyStructure(HGlobal, HGlobalType);
            Marshal.FreeHGlobal(HGlobal);

            // Clearing both fields lets AllocIntPtr run again and makes Dispose skip the free.
            HGlobal = IntPtr.Zero;
            HGlobalType = null;
        }

        /// <summary>
        /// Disposes the FFPCondition object.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // This stops the finalizer from running cleanup again after an explicit Dispose.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes the FFPCondition object. Subclasses that own memory beside the tracked block
        /// free it before calling this.
        /// </summary>
        public virtual void Dispose(bool Disposing)
        {
            if (Disposed)
            {
                return;
            }
            if (HGlobal != IntPtr.Zero)
            {
                // The tracked block is freed whatever the Disposing flag says, because it is
                // unmanaged memory and no managed object depends on it.
                FreeIntPtr(HGlobal);
            }

            Disposed = true;
        }

        /// <summary>
        /// Destructor that automatically calls Dispose(false).
        /// </summary>
        ~FFPCondition()
        {
            // This runs when Dispose was never called, so the tracked block is still released at
            // collection time.
            Dispose(false);
        }
    }


    /// <summary>
    /// Represents a condition to be added to a filter that matches an interface.
    /// </summary>
    internal class FFPInterfaceCondition:FFPCondition
    {
        /// <summary>
        /// Adds an interface condition to an FFPCondition object from a NetworkInterface (if valid).
        /// </summary>
        /// <param name="networkInterface">Network interface to translate into an FFPCondition object representation</param>
        /// <exception cref="InvalidOperationException">Network interface does not have a valid IP configuration.</exception>
        public FFPInterfaceCondition(NetworkInterface networkInterface)
        {
            // The adapter is identified by its LUID, a 64-bit value. The value therefore travels
            // as FWP_UINT64 through a pointer rather than inline.
            Condition.SetConditionType(WFPGuids.FWPM_CONDITION_IP_LOCAL_INTERFACE);

            FWP_CONDITION_VALUE0 conditionValue = new FWP_CONDITION_VALUE0();
            conditionValue.type = FWP_DATA_TYPE.FWP_UINT64;
            
            NET_LUID interfaceLuid = new NET_LUID();
            uint? ipV4Index = null;
            uint? ipV6Index = null;
            // Each protocol getter is wrapped on its own so that an adapter failing one lookup
            // still reports the other index. The outer catch covers GetIPProperties itself
            // failing, which leaves both indexes null.
            try
            {
                var ipProperties = networkInterface.GetIPProperties();
                IPv4InterfaceProperties ipV4 = null;
                IPv6InterfaceProperties ipV6 = null;
                try { ipV4 = ipProperties.GetIPv4Properties(); }
                catch { }
                try { ipV6 = ipProperties.GetIPv6Properties(); }
                catch { }

                // The null-conditional operator turns missing properties into a null index instead
                // of throwing.
                ipV4Index = (uint?)ipV4?.Index;
                ipV6Index = (uint?)ipV6?.Index;
            }
            catch { }

            // With neither index there is no way to resolve a LUID, so construction stops here.
            if (!ipV4Index.HasValue && !ipV6Index.HasValue)
            {
                throw new InvalidOperationException("Network interface provided has no IPv4 or IPv6 properties.");
            }

            // The IPv6 index is tried first. If its conversion returns non-zero, the IPv4 index is
            // tried when one exists, since either index identifies the same adapter.
            if (ipV6Index != null)
            {
                if (NetNativeMethods.ConvertInterfaceIndexToLuid(ipV6Index.Value, ref interfaceLuid) != 0)
                {
                    if (ipV4Index != null)
                    {
                        NetNativeMethods.ConvertInterfaceIndexToLuid(ipV4Index.Value, ref interfaceLuid);
                    }
                }
            }
            else
            {
                // Only the IPv4 index exists on this branch, and the check above guarantees it has
                // a value.
                NetNativeMethods.ConvertInterfaceIndexToLuid(ipV4Index.Value, ref interfaceLuid);
            }

            // Marshal.Copy takes long arrays, so the LUID is reinterpreted bit for bit. A LUID
            // above Int64.MaxValue becomes negative, but the same eight bytes are written.
            long[] value = new long[] { unchecked((long)interfaceLuid.Value) };
            // The 8-byte block is owned by this condition and freed on Dispose. The condition must
            // therefore outlive the engine call that reads the filter.
            conditionValue.Union.uint64 = AllocIntPtr(typeof(UInt64));
            Marshal.Copy(value, 0, conditionValue.Union.uint64, value.Length);

            Condition.SetConditionValue(conditionValue);
        }
    }

    /// <summary>
    /// FFPCondition created with a network interface LUID.
    /// </summary>
    internal class FFPLuidInterfaceCondition : FFPCondition
    {
        /// <summary>
        /// Creates an FFPInterfaceCondition object based on a LUID.
        /// </summary>
        /// <param name="luid">LUID value</param>
        /// <exception cref="Exception">Invalid LUID (must be greater than 0)</exception>
        public FFPLuidInterfaceCondition(UInt64 luid)
        {
            // The parameter is unsigned, so this check rejects exactly zero.
            if (luid <= 0) {
                throw new Exception("Invalid adapter LUID.");
            }

            Condition.SetConditionType(WFPGuids.FWPM_CONDITION_IP_LOCAL_INTERFACE);

            FWP_CONDITION_VALUE0 conditionValue = new FWP_CONDITION_VALUE0();
            conditionValue.type = FWP_DATA_TYPE.FWP_UINT64;

            // This uses the same encoding as FFPInterfaceCondition: the LUID goes into an owned
            // 8-byte block that the uint64 member points at.
            long[] value = new long[] { unchecked((long)luid) };
            conditionValue.Union.uint64 = AllocIntPtr(typeof(UInt64));
            Marshal.Copy(value, 0, conditionValue.Union.uint64, value.Length);

            Condition.SetConditionValue(conditionValue);
        }
    }

    /// <summary>
    /// FFPCondition created with a specific port range.
    /// </summary>
    internal class FFPPortCondition : FFPCondition
    {
        /// <summary>
        /// Initialize a port condition based off a single port value.
        /// </summary>
        public FFPPortCondition(UInt16 port)
        {
            // The condition compares the remote port, so it matches on the peer's port rather than
            // the local one.
            Condition.SetConditionType(WFPGuids.FWPM_CONDITION_IP_REMOTE_PORT);

            FWP_CONDITION_VALUE0 conditionValue = new FWP_CONDITION_VALUE0();
            conditionValue.type = FWP_DATA_TYPE.FWP_UINT16;
            // A 16-bit port fits inline in the union, so nothing is allocated and Dispose has
            // nothing to free.
            conditionValue.Union.uint16 = port;

            Condition.SetConditionValue(conditionValue);
        }

        /// <summary>
        /// Initialize a port condition based off port ranges.
        /// </summary>
        public FFPPortCondition(UInt16 portMin, UInt16 portMax)
        {
            Condition.SetConditionType(WFPGuids.FWPM_CONDITION_IP_REMOTE_PORT);

            // Both ends are FWP_UINT16 values in a range. For example, portMin 1000 and portMax
            // 2000 describe ports 1000 through 2000.
            FWP_RANGE0 nativePortRangeCondition = new FWP_RANGE0();

            nativePortRangeCondition.valueLow = new FWP_VALUE0();
            nativePortRangeCondition.valueLow.type = FWP_DATA_TYPE.FWP_UINT16;
            nativePortRangeCondition.valueLow.Union.uint16 = portMin;

            nativePortRangeCondition.valueHigh = new FWP_VALUE0();
            nativePortRangeCondition.valueHigh.type = FWP_DATA_TYPE.FWP_UINT16;
            nativePortRangeCondition.valueHigh.Union.uint16 = portMax;

            FWP_CONDITION_VALUE0 conditionValue = new FWP_CONDITION_VALUE0();
            conditionValue.type = FWP_DATA_TYPE.FWP_RANGE_TYPE;

            // The range struct is too large for the union, so it is marshaled into the block this
            // condition owns and releases.
            conditionValue.Union.rangeValue = AllocIntPtr(typeof(FWP_RANGE0));
            Marshal.StructureToPtr(nativePortRangeCondition, conditionValue.Union.rangeValue, true);

            Condition.SetConditionValue(conditionValue);
            // A range value is matched by the range match type, which SetMatchType does not produce.
            Condition.cFilterCondition.matchType = FWP_MATCH_TYPE.FWP_MATCH_RANGE;
        }

    }

    /// <summary>
    /// FFPCondition created with an application path.
    /// </summary>
    internal class FFPApplicationCondition : FFPCondition
    {
        /// <summary>
        /// Represents a filter condition that matches an application path.
        /// </summary>
        /// <param name="applicationPath">Path to the application</param>
        /// <exception cref="Exception">If the application does not exist.</exception>
        public FFPApplicationCondition(string applicationPath)
        {
            Condition.SetConditionType(WFPGuids.FWPM_CONDITION_ALE_APP_ID);

            // A null or empty path produces a NotEqual comparison against an FWP_EMPTY value
            // instead of a path match. It returns before the file check.
            if (string.IsNullOrEmpty(applicationPath))
            {
                FWP_CONDITION_VALUE0 emptyValue = new FWP_CONDITION_VALUE0();
                emptyValue.type = FWP_DATA_TYPE.FWP_EMPTY;
                Condition.SetConditionValue(emptyValue);
                Condition.SetMatchType(FFPFilter.FilterMatchType.NotEqual);
                return;
            }

            // The path must exist on disk before the native call turns it into an application id.
            if (System.IO.File.Exists(applicationPath) == false)
            {
                throw new Exception("Application does not exist.");
            }

            FWP_CONDITION_VALUE0 conditionValue = new FWP_CONDITION_VALUE0();
            conditionValue.type = FWP_DATA_TYPE.FWP_BYTE_BLOB_TYPE;

            IntPtr appPathBlob = IntPtr.Zero;
            // FwpmGetAppIdFromFileName0 allocates the blob itself and returns its address through
            // appPathBlob, which becomes the byteBlob member. Dispose hands it back to the engine.
            WFPNativeMethods.FwpmGetAppIdFromFileName0(applicationPath, ref appPathBlob);
            conditionValue.Union.byteBlob = appPathBlob;

            Condition.SetConditionValue(conditionValue);
        }

        /// <summary>
        /// Frees the engine-allocated application id blob with FwpmFreeMemory0, which zeroes the pointer.
        /// </summary>
        public override void Dispose(bool Disposing)
        {
            if (Condition.cFilterCondition.conditionValue.Union.byteBlob != IntPtr.Zero)
                WFPNativeMethods.FwpmFreeMemory0(ref Condition.cFilterCondition.conditionValue.Union.byteBlob);
            base.Dispose(Disposing);
        }
    }

    /// <summary>
    /// FFPCondition targeting an IPv4 destination.
    /// </summary>
    internal class FFPIPv4DestinationCondition : FFPCondition
    {
        /// <summary>
        /// Represents a filter condition that matches an IP address and subnet.
        /// </summary>
        /// <param name="ipAddress">Remote destination IP address</param>
        /// <param name="subnetMask">Subnet mask of remote destination</param>
        /// <exception cref="Exception">If IP address and subnet are not valid an exception is thrown.</exception>
        public FFPIPv4DestinationCondition(IPAddress ipAddress, IPAddress subnetMask)
        {
            // The address and mask are stored as 32-bit integers in host byte order.
            FWP_V4_ADDR_AND_MASK nativeIPCondition = new FWP_V4_ADDR_AND_MASK();

            // A null address leaves addr at zero. Likewise, a null mask below leaves mask at zero.
            if (ipAddress != null)
            {
                nativeIPCondition.addr = unchecked((uint)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(ipAddress.GetAddressBytes(), 0)));
            }

            if (subnetMask != null)
            {
                nativeIPCondition.mask = unchecked((uint)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(subnetMask.GetAddressBytes(), 0)));
            }

            Condition.SetConditionType(WFPGuids.FWPM_CONDITION_IP_REMOTE_ADDRESS);
            // Unlike most subclasses, the value is written straight into cFilterCondition rather
            // than through SetConditionValue. The type and pointer set here are the whole value.
            Condition.cFilterCondition.conditionValue.type = FWP_DATA_TYPE.FWP_V4_ADDR_MASK;
            Condition.cFilterCondition.conditionValue.Union.v4AddrMask = AllocIntPtr(typeof(FWP_V4_ADDR_AND_MASK));
            Marshal.StructureToPtr(nativeIPCondition, Condition.cFilterCondition.conditionValue.Union.v4AddrMask, true);
        }
    }


    /// <summary>
    /// FFPCondition targeting an IPv6 destination.
    /// </summary>
    internal class FFPIPv6DestinationCondition : FFPCondition
    {
        /// <summary>
        /// Represents a filter condition that matches an IP address and prefix length.
        /// </summary>
        /// <param name="ipAddress">Remote destination IP address</param>
        /// <param name="prefixLength">Prefix length of remote destination</param>
        public FFPIPv6DestinationCondition(IPAddress ipAddress, byte prefixLength)
        {
            // prefixLength is how many leading address bits take part in the match. For example,
            // 64 covers every address sharing the first 64 bits.
            FWP_V6_ADDR_AND_MASK nativeIPCondition = new FWP_V6_ADDR_AND_MASK
            {
                prefixLength = prefixLength
            };

            if (ipAddress != null)
            {
                // The address bytes are copied in network order as GetAddressBytes returns them. A
                // null address leaves addr unset.
                nativeIPCondition.addr = ipAddress.GetAddressBytes();
            }

            Condition.SetConditionType(WFPGuids.FWPM_CONDITION_IP_REMOTE_ADDRESS);
            Condition.cFilterCondition.conditionValue.type = FWP_DATA_TYPE.FWP_V6_ADDR_MASK;
            // The struct carries a byte array, so it is marshaled into an owned block sized by
            // Marshal.SizeOf of the struct.
            Condition.cFilterCondition.conditionValue.Union.v6AddrMask = AllocIntPtr(typeof(FWP_V6_ADDR_AND_MASK));
            Marshal.StructureToPtr(nativeIPCondition, Condition.cFilterCondition.conditionValue.Union.v6AddrMask, true);
        }
    }


    /// <summary>
    /// Represents the FFP service condition class.
    /// </summary>
    internal class FFPServiceCondition : FFPCondition
    {
        /// <summary>
        /// This mirrors the native counted string that RtlCreateServiceSid takes: two byte counts
        /// followed by a pointer to UTF-16 text.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public sealed class UnicodeString
        {
            private ushort Length;
            private ushort MaximumLength;
            [MarshalAs(UnmanagedType.LPWStr)]
            private string Buffer;

            public UnicodeString(string str)
            {
                // The lengths count bytes at two per character. For example, a 5-character name
                // gives Length 10 and MaximumLength 11.
                Length = unchecked((ushort)(str.Length * 2));
                MaximumLength = unchecked((ushort)(str.Length * 2 + 1));
                Buffer = str;
            }
        }

        /// <summary>
        /// The call returns a status where zero means success. cbServiceSid carries the buffer
        /// capacity in and the SID's actual length out.
        /// </summary>
        [DllImport("ntdll.dll", EntryPoint = "RtlCreateServiceSid")]
        public static extern uint RtlCreateServiceSid([In] UnicodeString pServiceName,
                          [Out][MarshalAs(UnmanagedType.LPArray)] Byte[] sid,
                          [In, Out] ref int cbServiceSid);

        /// <summary>
        /// The security descriptor bytes the tracked blob header points at.
        /// </summary>
        private IntPtr sdData = IntPtr.Zero;

        /// <summary>
        /// Construct a service FFPCondition.
        /// </summary>
        /// <param name="ServiceName">Name of the service.</param>
        /// <exception cref="System.Exception">Failed to retrieve SID to service.</exception>
        public FFPServiceCondition(string ServiceName)
        {
            // The 1024-byte buffer is the capacity offered, and sidDataSize is passed in as that
            // capacity. It comes back holding the SID's real length.
            byte[] sidData = new byte[1024];
            int sidDataSize = sidData.Length;

            // Any non-zero status is reported as an invalid service name.
            if (RtlCreateServiceSid(new UnicodeString(ServiceName), sidData, ref sidDataSize) != 0)
            {
                throw new Exception("Invalid service.");
            }

            // The condition compares the user id field against a byte blob that holds a security
            // descriptor granting the service SID.
            Condition.SetConditionType(WFPGuids.FWPM_CONDITION_ALE_USER_ID);

            FWP_CONDITION_VALUE0 conditionValue = new FWP_CONDITION_VALUE0();
            conditionValue.type = FWP_DATA_TYPE.FWP_SECURITY_DESCRIPTOR_TYPE;

            // A self-relative security descriptor: owner and group LocalSystem (S-1-5-18) at 20 and
            // 32, and at 44 a DACL whose one access-allowed ACE grants the SID
            // FWP_ACTRL_MATCH_FILTER (1). Only the returned SID length is copied.
            byte[] localSystem = { 1, 1, 0, 0, 0, 0, 0, 5, 18, 0, 0, 0 };
            byte[] descriptor = new byte[60 + sidDataSize];
            descriptor[0] = 1;
            BitConverter.GetBytes((ushort)0x8004).CopyTo(descriptor, 2); // SE_SELF_RELATIVE | SE_DACL_PRESENT
            descriptor[4] = 20; descriptor[8] = 32; descriptor[16] = 44;
            localSystem.CopyTo(descriptor, 20);
            localSystem.CopyTo(descriptor, 32);
            descriptor[44] = 2;
            BitConverter.GetBytes((ushort)(16 + sidDataSize)).CopyTo(descriptor, 46);
            descriptor[48] = 1;
            BitConverter.GetBytes((ushort)(8 + sidDataSize)).CopyTo(descriptor, 54);
            descriptor[56] = 1;
            Array.Copy(sidData, 0, descriptor, 60, sidDataSize);

            FWP_BYTE_BLOB blob = new FWP_BYTE_BLOB();
            blob.size = unchecked((uint)descriptor.Length);
            blob.data = sdData = Marshal.AllocHGlobal(descriptor.Length);
            Marshal.Copy(descriptor, 0, blob.data, descriptor.Length);

            // The FWP_BYTE_BLOB header is the tracked block, and the sd member points at it. The
            // value therefore points to a header that in turn points to the descriptor bytes.
            conditionValue.Union.sd = AllocIntPtr(typeof(FWP_BYTE_BLOB));
            Marshal.StructureToPtr(blob, conditionValue.Union.sd, true);

            Condition.SetConditionValue(conditionValue);
        }

        /// <summary>
        /// Frees the descriptor bytes, then the tracked header.
        /// </summary>
        public override void Dispose(bool Disposing)
        {
            if (sdData != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(sdData);
                sdData = IntPtr.Zero;
            }
            base.Dispose(Disposing);
        }
    }
}
