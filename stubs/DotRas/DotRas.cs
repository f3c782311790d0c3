// Stand-in for DotRas (the Windows RAS dialler): phone book entries and active connections are kept in this process; a dial resolves the entry's server address,
// and plays the IKEv2 server's side from the VPN API stand-in's data.json (file in env var VPNAPI_DATA, else data.json beside the program): the credentials must be
// one of its users' vpnUsername/vpnPassword, a user whose subscription has not expired.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;

namespace DotRas
{
    public enum RasPhoneBookType { User, AllUsers }

    public enum RasVpnStrategy { Default, IkeV2Only }

    public enum RasDeviceType { Vpn }

    public class RasDevice
    {
        public string Name { get; private set; }
        public RasDeviceType DeviceType { get; private set; }

        public static RasDevice Create(string name, RasDeviceType deviceType) => new RasDevice { Name = name, DeviceType = deviceType };
    }

    public class RasEntry
    {
        public string Name { get; set; }
        public string PhoneNumber { get; set; }
        public RasVpnStrategy VpnStrategy { get; set; }
        public RasDevice Device { get; set; }

        public static RasEntry CreateVpnEntry(string name, string serverAddress, RasVpnStrategy strategy, RasDevice device)
            => new RasEntry { Name = name, PhoneNumber = serverAddress, VpnStrategy = strategy, Device = device };
    }

    public class RasEntryCollection
    {
        private readonly List<RasEntry> _entries;

        internal RasEntryCollection(List<RasEntry> entries) => _entries = entries;

        public RasEntry this[string name] => _entries.FirstOrDefault(e => e.Name == name);

        public bool Contains(string name) => this[name] != null;

        public void Add(RasEntry entry)
        {
            if (Contains(entry.Name)) throw new ArgumentException("An entry with the same name already exists.", nameof(entry));
            _entries.Add(entry);
        }

        public bool Remove(string name) => _entries.Remove(this[name]);
    }

    public class RasPhoneBook : IDisposable
    {
        /// <summary>
        /// Entries live only in this process, keyed by path; unlike DotRas, no phone book file is
        /// read or written.
        /// </summary>
        internal static readonly Dictionary<string, List<RasEntry>> Books = new Dictionary<string, List<RasEntry>>();

        public string Path { get; private set; }
        public RasEntryCollection Entries { get; private set; }

        public static string GetPhoneBookPath(RasPhoneBookType phoneBookType)
            => System.IO.Path.Combine(Environment.GetFolderPath(phoneBookType == RasPhoneBookType.User ? Environment.SpecialFolder.ApplicationData : Environment.SpecialFolder.CommonApplicationData), "Microsoft", "Network", "Connections", "Pbk", "rasphone.pbk");

        public void Open(string phoneBookPath)
        {
            lock (Books)
            {
                if (!Books.TryGetValue(phoneBookPath, out List<RasEntry> entries)) Books[phoneBookPath] = entries = new List<RasEntry>();
                Path = phoneBookPath;
                Entries = new RasEntryCollection(entries);
            }
        }

        public void Dispose() { }
    }

    public class RasHandle { }

    public class RasConnection
    {
        internal static readonly List<RasConnection> Active = new List<RasConnection>();

        public RasHandle Handle { get; internal set; }

        public static ReadOnlyCollection<RasConnection> GetActiveConnections()
        {
            lock (Active) return Active.ToList().AsReadOnly();
        }

        public void HangUp()
        {
            // Only drops the connection from this process's list, whereas DotRas ends the actual
            // RAS connection.
            lock (Active) Active.Remove(this);
        }
    }

    public class RasDialer : IDisposable
    {
        // Win32 RAS error codes.
        private const int ERROR_CANNOT_FIND_PHONEBOOK_ENTRY = 623;
        private const int ERROR_AUTHENTICATION_FAILURE = 691;
        private const int ERROR_SERVER_NAME_NOT_RESOLVED = 868;

        public string EntryName { get; set; }
        public string PhoneBookPath { get; set; }
        public NetworkCredential Credentials { get; set; }

        /// <summary>
        /// No RAS call is made: the resolved address is discarded, and success only adds a
        /// connection to the in-process list.
        /// </summary>
        public RasHandle Dial()
        {
            RasEntry entry;
            lock (RasPhoneBook.Books)
            {
                entry = RasPhoneBook.Books.TryGetValue(PhoneBookPath ?? string.Empty, out List<RasEntry> entries) ? entries.FirstOrDefault(e => e.Name == EntryName) : null;
            }

            if (entry == null) throw new RasDialException(ERROR_CANNOT_FIND_PHONEBOOK_ENTRY, "The phone book entry could not be found.");

            try
            {
                if (!IPAddress.TryParse(entry.PhoneNumber, out _)) Dns.GetHostAddresses(entry.PhoneNumber).First();
            }
            catch (Exception)
            {
                throw new RasDialException(ERROR_SERVER_NAME_NOT_RESOLVED, "The name of the remote access server did not resolve.");
            }

            string dataPath = Environment.GetEnvironmentVariable("VPNAPI_DATA") ?? Path.Combine(AppContext.BaseDirectory, "data.json");
            if (!JObject.Parse(File.ReadAllText(dataPath))["users"].Any(u => (string)u["vpnUsername"] == Credentials?.UserName && (string)u["vpnPassword"] == Credentials?.Password
                && DateTime.Parse((string)u["subscriptionExpires"], CultureInfo.InvariantCulture) >= DateTime.UtcNow.Date))
                throw new RasDialException(ERROR_AUTHENTICATION_FAILURE, "The remote access server refused the user name or password.");

            var connection = new RasConnection { Handle = new RasHandle() };
            lock (RasConnection.Active) RasConnection.Active.Add(connection);
            return connection.Handle;
        }

        public void Dispose() { }
    }

    public class RasDialException : Exception
    {
        public RasDialException(int errorCode, string message) : base(message) => ErrorCode = errorCode;

        public int ErrorCode { get; private set; }
    }
}
