using UnityEngine;

namespace Transport.Elevator
{
	public struct GatewayConfig
	{
		public GatewayFilterID GatewayFilter;
		public ShaftFilterID ShaftFilter;
		public ColliderDirectionTrigger[] Triggers;
		public Quaternion MeshRotation;
		public string VehicleSettingsID;
	}
}
