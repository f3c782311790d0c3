/*
 * The contract SDKBuilder.Create returns. State that changes by itself (location lists, position,
 * account) is pushed through observables. Each long operation (login, logout, connect, disconnect,
 * TAP install) returns an observable of its outcome.
 */
using DynamicData;
using System;
using System.Collections.Generic;
using System.Reactive.Subjects;
using VpnSDK.Public.Entities;
using VpnSDK.Public.Enums;
using VpnSDK.Public.Messages;

namespace VpnSDK.Public.Interfaces
{
    /// <summary>
    /// The SDK the application drives: login, the location lists, connection, kill switch and position.
    /// </summary>
    public interface ISDK
    {
        IObservable<RefreshLocationListMessage> WhenLocationListChanged { get; }
        IObservable<PositionInfoEventArgs> WhenUserLocationChanged { get; }
        IObservable<IUser> WhenAccountInfoChanged { get; }
        SourceList<ILocation> GetLocationsList();
        SourceList<ILocation> RegionsList { get; }
        IUser GetUser();
        IConnectableObservable<ConnectionStatus> GetConnectionStatus();
        bool AllowOnlyVPNConnectivity { get; set; }
        bool TapDriverInstalled { get; }
        bool AllowLANTraffic { get; set; }
        IObservable<AuthenticationStatus> Login(string username, string password);
        IObservable<AuthenticationStatus> Logout();
        /// <summary>
        /// ApiManager.GetServer resolves a location only by an Id that the last server-list refresh
        /// produced; for any other it finds no server.
        /// </summary>
        IObservable<ConnectionStatus> Connect(ILocation location, IConnectionConfiguration configuration);
        IObservable<bool> InstallTapDriver();
        void CancelConnectionProcess();
        Dictionary<NetworkConnectionType, bool> GetAvailableVpnTypes();
        IObservable<ConnectionStatus> Disconnect();
    }
}
