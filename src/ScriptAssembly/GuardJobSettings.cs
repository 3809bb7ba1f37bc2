/*
 * Guard block job settings, read from a JSON node, together with the logic for each visit to the
 * post. The constructor registers the block type, plus its four rotated variants when the block
 * can rotate, and then reads range, damage, cooldown, optional damage over time, ammo items,
 * monster filter and shift. GuardJobInstance uses IsOnShift to choose between the job goal and the
 * bed goal. OnNPCAtJob finds a target, takes ammo from the colony stockpile, applies the hit and
 * any tick damage, and sets the next wait.
 */
using System.Collections.Generic;
using Jobs;
using Monsters;
using Newtonsoft.Json.Linq;
using Shared;
using Welremex;

namespace ScriptAssembly
{
	public class GuardJobSettings : BlockJobSettingsSpawnableDefault<GuardJobInstance>
	{
		public string NPCTypeKey;

		public float Damage;

		public float CooldownShot;

		/// <summary>
		/// When set, the target takes ticks extra hits of damage each after the main shot,
		/// scheduled by the loop in OnNPCAtJob.
		/// </summary>
		public (int ticks, float damage)? DamageTicks;

		public List<InventoryItem> ShootItem;

		public int Range;

		public MonsterTracker.EMonsterFilter Filter;

		public bool IsNightShift;

		public GuardJobSettings(ItemTypes.ItemType blockType, JObject node)
		{
			// A rotatable block registers itself and its X+, X-, Z+ and Z- rotated types, so the
			// job matches the block in any facing.
			BlockTypes = !blockType.IsRotatable ? new ItemTypes.ItemType[] { blockType } : new ItemTypes.ItemType[] {
				blockType,
				ItemTypes.GetType(blockType.RotatedXPlus),
				ItemTypes.GetType(blockType.RotatedXMinus),
				ItemTypes.GetType(blockType.RotatedZPlus),
				ItemTypes.GetType(blockType.RotatedZMinus)
			};
			NPCTypeKey = node.Value<string>("npcType");
			NPCType = NPC.NPCType.GetByKeyNameOrDefault(NPCTypeKey);
			// Missing keys fall back to a range of 20, damage of 0 and a shot cooldown of 1.
			Range = node.GetAsOrDefault("range", 20);
			Damage = node.GetAsOrDefault("damage", 0f);
			CooldownShot = node.GetAsOrDefault("cooldownShot", 1f);
			if (node.TryGetValue<JObject>("damageTicks", out JObject ticks))
			{
				DamageTicks = (ticks.Value<int>("ticks"), ticks.Value<float>("damage"));
			}
			ShootItem = new List<InventoryItem>();
			if (node.TryGetValue<JArray>("shootItem", out JArray items))
			{
				foreach (JToken item in items)
				{
					// Entries that fail to parse are skipped without notice, so ShootItem can end
					// up with fewer items than the JSON lists.
					if (InventoryItem.TryParseWithNames(item, out InventoryItem parsed))
					{
						ShootItem.Add(parsed);
					}
				}
			}
			Filter = node.TryGetValue("filter", out JToken filter) ? filter.ValueEnum<MonsterTracker.EMonsterFilter>() : MonsterTracker.EMonsterFilter.Any;
			// Any shift value other than "night", including a missing key, selects the day shift.
			IsNightShift = node.GetAsOrDefault("shift", "day") == "night";
		}

		public bool IsOnShift
		{
			get
			{
				float start = IsNightShift ? TimeCycle.Settings.GuardShiftNightStart : TimeCycle.Settings.GuardShiftDayStart;
				float end = IsNightShift ? TimeCycle.Settings.GuardShiftNightEnd : TimeCycle.Settings.GuardShiftDayEnd;
				float hour = TimeCycle.TimeOfDayHours;
				// If start < end, the shift lies within one day; otherwise it wraps past midnight.
				// Example: start 20 and end 6 put hours 23 (23 >= 20) and 3 (3 < 6) on shift, but
				// not hour 12.
				return start < end ? hour >= start && hour < end : hour >= start || hour < end;
			}
		}

		public override void OnNPCAtJob(BlockJobInstance instance, ref NPC.NPCBase.NPCState state)
		{
			// The guard never reports its job as done here, so the NPC stays at its post.
			state.JobIsDone = false;
			// The search starts one block above the NPC's position.
			IMonster target = MonsterTracker.FindGuardTarget(instance.NPC.Position.Add(0, 1, 0), Range, Damage, Filter);
			if (target == null)
			{
				// With no target in range, sets a short cooldown bounded by 0.3 and 0.5 before the
				// next search.
				state.SetCooldown(0.3, 0.5);
				return;
			}
			instance.NPC.LookAt(target.PositionToAimFor);
			// Ammo is taken before any damage, so no shot happens without it; if removal fails, a
			// missing-item indicator shows for 8 to 12 seconds and that time is recorded as idle.
			if (!instance.Owner.ColonyGroup.Stockpile.TryRemove(ShootItem))
			{
				float idle = Welremex.Random.NextFloat(8f, 12f);
				state.SetIndicator(IndicatorState.NewMissingItemIndicator(idle, ShootItem[0].Type), true);
				instance.Owner.Statistics.RecordNPCIdleTime(NPCType, idle);
				return;
			}
			instance.Owner.Statistics.RecordConsumed(ShootItem.ToArray());
			target.OnHit(Damage, instance, ModLoader.OnHitData.EHitSourceType.NPC);
			if (DamageTicks != null)
			{
				(int count, float tickDamage) = DamageTicks.Value;
				// Marks the target as affected for count seconds, matching the number of tick
				// hits.
				ServerManager.Effects.SetEffected(target.ID, ServerTimeSpan.FromSeconds(count));
				for (int i = 1; i <= count; i++)
				{
					// Tick i is scheduled at a delay of i divided by the goal sim speed; at speed
					// 2, ticks 1 to 3 get delays of 0.5, 1 and 1.5.
					ThreadManager.InvokeOnMainThread(() => target.OnHit(tickDamage, instance, ModLoader.OnHitData.EHitSourceType.DamageTick), i / ServerTime.GoalSimSpeed);
				}
			}
			// With ammo configured, the wait is expressed as an item indicator lasting
			// CooldownShot; with no ammo, a plain cooldown of the same length is used.
			if (ShootItem.Count > 0)
			{
				state.SetIndicator(IndicatorState.NewItemIndicator(CooldownShot, ShootItem[0].Type), true);
			}
			else
			{
				state.SetCooldown(CooldownShot, CooldownShot);
			}
		}
	}
}
