using System.Collections.Generic;

namespace ScriptAssembly
{
	public class GuardJobSettings
	{
		public string NPCTypeKey;

		public float Damage;

		public float CooldownShot;

		public (int ticks, float damage)? DamageTicks;

		public List<InventoryItem> ShootItem;
	}
}
