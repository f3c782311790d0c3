/*
 * Native structures and enums of the Windows Filtering Platform (fwptypes.h, fwpmtypes.h) and of
 * the IP helper API (ifdef.h, netioapi.h), laid out as the Windows SDK declares them. Only the
 * types FFPSharp passes to or reads from fwpuclnt.dll and iphlpapi.dll are declared.
 */
using System;
using System.Runtime.InteropServices;

namespace VpnCommonFramework.Network.Filtering.FFPSharp
{
    /// <summary>
    /// GUID: Data4 (unsigned char[8]) is held as its eight bytes in memory order; Pack keeps the
    /// native 4-byte alignment.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    internal struct GUID
    {
        public uint Data1;
        public ushort Data2;
        public ushort Data3;
        /// <summary>
        /// ToGUID fills this from bytes 8 to 15 of Guid.ToByteArray, so on a little-endian machine
        /// the eight bytes land in memory in their original order and the struct stays 16 bytes
        /// long.
        /// </summary>
        public ulong Data4;
    }

    /// <summary>
    /// The values have gaps, so each member carries its number explicitly; the type tag tells the
    /// engine which member of a value union to read.
    /// </summary>
    internal enum FWP_DATA_TYPE
    {
        FWP_EMPTY = 0,
        FWP_UINT8 = 1,
        FWP_UINT16 = 2,
        FWP_UINT32 = 3,
        FWP_UINT64 = 4,
        FWP_BYTE_BLOB_TYPE = 12,
        FWP_SECURITY_DESCRIPTOR_TYPE = 14,
        FWP_V4_ADDR_MASK = 0x100,
        FWP_V6_ADDR_MASK = 0x101,
        FWP_RANGE_TYPE = 0x102
    }

    internal enum FWP_MATCH_TYPE
    {
        FWP_MATCH_EQUAL = 0,
        /// <summary>
        /// FWP_MATCH_RANGE compares against an FWP_RANGE0 passed as an FWP_RANGE_TYPE condition
        /// value; FWP_MATCH_NOT_EQUAL matches every value but the one given.
        /// </summary>
        FWP_MATCH_RANGE = 5,
        FWP_MATCH_NOT_EQUAL = 10
    }

    /// <summary>
    /// CharSet.Unicode marshals both strings as pointers to wide strings, the wchar_t* fields of
    /// the native struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct FWPM_DISPLAY_DATA0
    {
        public string name;
        public string description;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct FWP_BYTE_BLOB
    {
        /// <summary>
        /// size counts the bytes that data points to.
        /// </summary>
        public uint size;
        public IntPtr data;
    }

    /// <summary>
    /// All members share offset 0; the IntPtr members make the union pointer-sized as in the native
    /// header, where 64-bit values travel by pointer rather than inline.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct FWP_VALUE0_UNION
    {
        [FieldOffset(0)] public byte uint8;
        [FieldOffset(0)] public ushort uint16;
        [FieldOffset(0)] public uint uint32;
        [FieldOffset(0)] public IntPtr uint64;
    }

    /// <summary>
    /// The union follows the 4-byte type tag at pointer alignment, so on 64-bit it starts at offset
    /// 8.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct FWP_VALUE0
    {
        public FWP_DATA_TYPE type;
        public FWP_VALUE0_UNION Union;
    }

    /// <summary>
    /// The IntPtr members point to separately allocated unmanaged data of the type the tag names,
    /// such as an FWP_V4_ADDR_AND_MASK for FWP_V4_ADDR_MASK; that memory must stay valid through
    /// the FwpmFilterAdd0 call.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct FWP_CONDITION_VALUE0_UNION
    {
        [FieldOffset(0)] public byte uint8;
        [FieldOffset(0)] public ushort uint16;
        [FieldOffset(0)] public uint uint32;
        [FieldOffset(0)] public IntPtr uint64;
        [FieldOffset(0)] public IntPtr byteBlob;
        [FieldOffset(0)] public IntPtr sd;
        [FieldOffset(0)] public IntPtr v4AddrMask;
        [FieldOffset(0)] public IntPtr v6AddrMask;
        [FieldOffset(0)] public IntPtr rangeValue;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct FWP_CONDITION_VALUE0
    {
        public FWP_DATA_TYPE type;
        public FWP_CONDITION_VALUE0_UNION Union;
    }

    /// <summary>
    /// Both bounds are inclusive and carry the same type tag; a remote port range 1000 to 2000 is
    /// two FWP_UINT16 values.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct FWP_RANGE0
    {
        public FWP_VALUE0 valueLow;
        public FWP_VALUE0 valueHigh;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct FWP_V4_ADDR_AND_MASK
    {
        /// <summary>
        /// Both fields are in host byte order; a /24 network gives mask 0xFFFFFF00.
        /// </summary>
        public uint addr;
        public uint mask;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct FWP_V6_ADDR_AND_MASK
    {
        /// <summary>
        /// The 16 address bytes are in network order, and prefixLength runs from 0 to 128, so a /64
        /// network gives 64.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] addr;
        public byte prefixLength;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct FWPM_FILTER_CONDITION0
    {
        /// <summary>
        /// fieldKey is one of the condition keys in WFPGuids, converted with ToGUID; it has to be a
        /// field the filter's layer supports.
        /// </summary>
        public GUID fieldKey;
        public FWP_MATCH_TYPE matchType;
        public FWP_CONDITION_VALUE0 conditionValue;
    }

    /// <summary>
    /// FWPM_ACTION0: type is FWP_ACTION_BLOCK (0x1001) or FWP_ACTION_PERMIT (0x1002); the GUID is
    /// the union of filterType and calloutKey.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct FWPM_ACTION0
    {
        public uint type;
        public GUID filterType;
    }

    /// <summary>
    /// The unnamed union of FWPM_FILTER0: rawContext or providerContextKey.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct FWPM_FILTER0_CONTEXT
    {
        /// <summary>
        /// Both members start at offset 0; the 16-byte GUID sets the union's size, so reserved,
        /// filterId and effectiveWeight after it sit at their native offsets.
        /// </summary>
        [FieldOffset(0)] public ulong rawContext;
        [FieldOffset(0)] public GUID providerContextKey;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct FWPM_FILTER0
    {
        public GUID filterKey;
        public FWPM_DISPLAY_DATA0 displayData;
        public uint flags;
        /// <summary>
        /// A GUID* in the native struct: IntPtr.Zero means no provider, otherwise it points to
        /// unmanaged memory holding the provider key.
        /// </summary>
        public IntPtr providerKey;
        public FWP_BYTE_BLOB providerData;
        public GUID layerKey;
        public GUID subLayerKey;
        /// <summary>
        /// FWP_EMPTY lets the engine pick the weight, FWP_UINT8 gives a value from 0 to 15, and
        /// FWP_UINT64 points to a full 64-bit weight.
        /// </summary>
        public FWP_VALUE0 weight;
        /// <summary>
        /// Must equal the number of FWPM_FILTER_CONDITION0 entries laid out one after another at
        /// filterCondition; zero makes the filter match all traffic at its layer.
        /// </summary>
        public uint numFilterConditions;
        public IntPtr filterCondition;
        public FWPM_ACTION0 action;
        public FWPM_FILTER0_CONTEXT context;
        public IntPtr reserved;
        /// <summary>
        /// filterId and effectiveWeight are set by the engine; FwpmFilterAdd0 returns the new ID
        /// through its id argument, and FwpmFilterDeleteById0 later takes that ID.
        /// </summary>
        public ulong filterId;
        public FWP_VALUE0 effectiveWeight;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct FWPM_SESSION0
    {
        public GUID sessionKey;
        public FWPM_DISPLAY_DATA0 displayData;
        public uint flags;
        public uint txnWaitTimeoutInMSec;
        public uint processId;
        public IntPtr sid;
        public string username;
        /// <summary>
        /// A native BOOL, hence int; this field and processId, sid and username are filled in by
        /// the engine, not by the caller.
        /// </summary>
        public int kernelMode;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct FWPM_PROVIDER0
    {
        public GUID providerKey;
        public FWPM_DISPLAY_DATA0 displayData;
        public uint flags;
        public FWP_BYTE_BLOB providerData;
        /// <summary>
        /// Marshaled as a wide-string pointer; null leaves the provider without a service name.
        /// </summary>
        public string serviceName;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct FWPM_SUBLAYER0
    {
        public GUID subLayerKey;
        public FWPM_DISPLAY_DATA0 displayData;
        public uint flags;
        /// <summary>
        /// providerKey is a GUID* as in FWPM_FILTER0; weight orders sublayers within a layer,
        /// higher weights evaluated first.
        /// </summary>
        public IntPtr providerKey;
        public FWP_BYTE_BLOB providerData;
        public ushort weight;
    }

    /// <summary>
    /// NET_LUID: Value, or the bit fields Reserved:24, NetLuidIndex:24, IfType:16.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct NET_LUID
    {
        /// <summary>
        /// ConvertInterfaceIndexToLuid writes this value through its ref parameter.
        /// </summary>
        public ulong Value;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct MIB_IF_ROW2
    {
        public NET_LUID InterfaceLuid;
        public uint InterfaceIndex;
        public GUID InterfaceGuid;
        /// <summary>
        /// 257 is IF_MAX_STRING_SIZE plus a terminator and 32 below is IF_MAX_PHYS_ADDRESS_LENGTH;
        /// changing either shifts every later field.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 257)]
        public string Alias;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 257)]
        public string Description;
        /// <summary>
        /// Only the first PhysicalAddressLength bytes of PhysicalAddress are meaningful.
        /// </summary>
        public uint PhysicalAddressLength;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] PhysicalAddress;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] PermanentPhysicalAddress;
        public uint Mtu;
        public uint Type;
        public uint TunnelType;
        public uint MediaType;
        public uint PhysicalMediumType;
        public uint AccessType;
        public uint DirectionType;
        /// <summary>
        /// A byte of bit flags in the native struct; sequential layout pads after it so OperStatus
        /// lands on a 4-byte boundary.
        /// </summary>
        public byte InterfaceAndOperStatusFlags;
        public uint OperStatus;
        public uint AdminStatus;
        public uint MediaConnectState;
        public GUID NetworkGuid;
        public uint ConnectionType;
        public ulong TransmitLinkSpeed;
        public ulong ReceiveLinkSpeed;
        public ulong InOctets;
        public ulong InUcastPkts;
        public ulong InNUcastPkts;
        public ulong InDiscards;
        public ulong InErrors;
        public ulong InUnknownProtos;
        public ulong InUcastOctets;
        public ulong InMulticastOctets;
        public ulong InBroadcastOctets;
        public ulong OutOctets;
        public ulong OutUcastPkts;
        public ulong OutNUcastPkts;
        public ulong OutDiscards;
        public ulong OutErrors;
        public ulong OutUcastOctets;
        public ulong OutMulticastOctets;
        public ulong OutBroadcastOctets;
        public ulong OutQLen;
    }

    /// <summary>
    /// MIB_IF_TABLE2: NumEntries followed by Table[ANY_SIZE]; declared with its one inline row.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct MIB_IF_TABLE2
    {
        public uint NumEntries;
        /// <summary>
        /// Further rows follow this one contiguously, one row size apart, NumEntries rows in all.
        /// </summary>
        public MIB_IF_ROW2 Table;
    }
}
