using VpnSDK.Public.Interfaces;
using VpnSDK.Public.Enums;

namespace App.Networking
{
	class RasConnectionConfiguration : IRasConnectionConfiguration
	{
		private VpnSDK.Public.Enums.NetworkConnectionType connectionType;
		public VpnSDK.Public.Enums.NetworkConnectionType ConnectionType          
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
