/*
 * Implements IRasConnectionConfiguration by keeping one NetworkConnectionType, which the property
 * reads and writes without checks.
 */
using VpnSDK.Public.Interfaces;
using VpnSDK.Public.Enums;

namespace App.Networking
{
	class RasConnectionConfiguration : IRasConnectionConfiguration
	{
		/// <summary>
		/// Holds the enum's default value until ConnectionType is assigned.
		/// </summary>
		private NetworkConnectionType connectionType;
		public NetworkConnectionType ConnectionType          
		{
			get          
			{
				return connectionType;
			}
			set          
			{
				connectionType = value;
			}
		}          
    }
}
