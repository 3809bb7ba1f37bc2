/*
 * Groups one or more colonies under shared owners, with a common stockpile, colony and sanctified
 * points, science, recipes and difficulty, and pushes their state to owning clients. The point
 * caps are cached and rebuilt through mod callbacks on a shared scratch object, and the setters
 * clamp the points against those caps. Update drives each colony and sends a points packet on a
 * recurring schedule. The GroupData packets use subtype 1 for full data, 2 for points and 3 for
 * caps. The nested CheatCallbacks spread, save and load the achievements-disabled flag between
 * groups and players.
 */
using System;
using Newtonsoft.Json.Linq;
using Shared;
using Shared.Networking;
using Shared.Stats;

public class ColonyGroup
{
	/// <summary>
	/// A stored value of zero or less counts as unset, so the server's minimum safe radius is
	/// returned until a positive radius is assigned.
	/// </summary>
	public int BannerSafeRadius {
		get {
			if(this._BannerSafeRadius <= 0)
				return ServerManager.ServerSettings.Banner.SafeRadiusMinimum;
			return this._BannerSafeRadius;
		}
		set{
			this._BannerSafeRadius = value;
		}
	}
	/// <summary>
	/// Searches for the colony whose ID matches MainColonyID. If none matches, it falls back to the
	/// first colony, and it gives null for an empty group.
	/// </summary>
	public Colony MainColony
	{
		get
        {
			for (int i = 0; i < this.Colonies.Count; i++)
            {
				if (this.Colonies.GetAt(i).ColonyID == this.MainColonyID)
					return this.Colonies.GetAt(i);
			}
			if (this.Colonies.Count > 0)
				return this.Colonies.GetAt(0);
			return null;
		}
	}
	/// <summary>
	/// Needs at least one colony, because MainColony is null for an empty group.
	/// </summary>
	public string Name
	{
		get
		{
			return this.MainColony.Name;
		}
	}
	/// <summary>
	/// A negative cache value marks the cap as stale, so the first read after creation or
	/// invalidation runs the mod-driven recalculation.
	/// </summary>
	public long ColonyPointsCap
	{
		get
        {
			if (this.cachedColonyPointsCapacity < 0L) {
				this.RecalculateColonyPointsCapacity ();
			}
			return this.cachedColonyPointsCapacity;
		}
	}
	/// <summary>
	/// Uses the same negative-sentinel lazy cache as ColonyPointsCap.
	/// </summary>
	public int SanctifiedPointsCap
    {
		get
        {
			if (this.cachedSanctifiedPointsCapacity < 0) {
				this.RecalculateSanctifiedPointsCapacity ();
			}
			return this.cachedSanctifiedPointsCapacity;
		}
	}
	public int FollowerCountSum
    {
		get
        {
			int followerCount = 0;
			for (int i = 0; i < this.Colonies.Count; i++)
			{
				followerCount += this.Colonies.GetAt(i).FollowerCount;
			}
			return followerCount;
		}
	}
	/// <summary>
	/// The given colony becomes both the main colony and the first member.
	/// </summary>
	public static ColonyGroup New(ColonyGroupID groupID, Colony main)
    {
		ColonyGroup colonyGroup = New (groupID);
		colonyGroup.MainColonyID = main.ColonyID;
		colonyGroup.Colonies.Add (main);
		return colonyGroup;
	}
	public static ColonyGroup New(ColonyGroupID groupID)
    {
		// The colony and owner lists are created with room for two entries.
		ColonyGroup colonyGroup = new ColonyGroup
		{
			Statistics = global::Statistics.ColonyGroupStats.New(),
			ColonyGroupID = groupID,
			Colonies = new Welremex.Collections.StructList<Colony>(2),
			Owners = new Welremex.Collections.StructList<Players.Player>(2)
		};
		// The parts built here receive the group itself, so the group's fields must be set before
		// them.
		colonyGroup.Stockpile = new Stockpile(colonyGroup);
		colonyGroup.CreationDate = TimeCycle.TotalTime;
		colonyGroup.UpgradeState = default(Assets.ColonyPointUpgrades.ColonyUpgradeState);
		colonyGroup.NotificationManager = new Notifications.ColonyNotificationManager(colonyGroup);
		colonyGroup.Trading = new ColonyTrading(colonyGroup);
		colonyGroup.ScienceData = new Science.ColonyScienceState(colonyGroup, -1);
		colonyGroup.RecipeData = new Recipes.RecipeColony(colonyGroup);
		ServerManager.ServerSettingsData.ColonySettings colonySettings = ServerManager.ServerSettings.Colony;
		// Both caches start at -1, so the first cap read runs the mod recalculation.
		colonyGroup.cachedColonyPointsCapacity = -1L;
		colonyGroup.cachedSanctifiedPointsCapacity = -1;
		// The colonist cap, dig and build limits and health values are copied from the server's
		// colony start settings.
		colonyGroup.ColonistCap = colonySettings.ColonistCapStart;
		colonyGroup.BuilderSizeLimit = colonySettings.BuilderLimitStart;
		colonyGroup.DiggerSizeLimit = colonySettings.DiggerLimitStart;
		colonyGroup.HealthMax = colonySettings.HealthMaxStart;
		colonyGroup.HealthRegenMax = colonySettings.HealthRegenMaxStart;
		colonyGroup.HealthRegenSpeed = colonySettings.HealthRegenSpeedStart;
		colonyGroup.DifficultySetting = new Difficulty.ColonyGroupDifficulty (ServerManager.WorldSettings);
		return colonyGroup;
	}
	/// <summary>
	/// Updates every colony first. It then sends a points update whenever the scheduled time has
	/// passed, and finally feeds the statistics.
	/// </summary>
	public void Update()
	{
		for (int i = 0; i < this.Colonies.Count; i++)
		{
			this.Colonies.GetAt(i).Update();
		}
		if (this.pointsUpdateNext.IsPassed)
		{
			this.SendPointsUpdate();
			// A timestamp with zero milliseconds is treated as never scheduled, so the schedule
			// starts from now. Otherwise it advances from the previous due time, which keeps a
			// fixed cadence. For example, a due time of 100000 plus a delay of 35000 gives 135000,
			// even if this Update ran late.
			if (this.pointsUpdateNext.Milliseconds > 0L)
			{
				this.pointsUpdateNext = this.pointsUpdateNext.Add(this.pointsUpdateDelay);
			}
			else
			{
				this.pointsUpdateNext = ServerTimeStamp.Now.Add(this.pointsUpdateDelay);
			}
		}
		this.Statistics.OnUpdate(this);
	}
	/// <summary>
	/// This is a one-way switch. Owners are told only on the first call, and later calls do
	/// nothing.
	/// </summary>
	public void SetAchievementsDisabled()
	{
		if (!this.AreAchievementsDisabled)
		{
			this.AreAchievementsDisabled = true;
			for (int i = 0; i < this.Owners.Count; i++)
			{
				this.Owners[i].SetAchievementsDisabled();
			}
		}
	}
	public float GetTotalMonsterThreat()
	{
		float totalThreat = 0f;
		for (int i = 0; i < this.Colonies.Count; i++)
		{
			totalThreat += this.Colonies.GetAt(i).ColonyThreat.GetThreatLevel(this);
		}
		return totalThreat;
	}
	public void ResetThreatLevelCaches()
	{
		for (int i = 0; i < this.Colonies.Count; i++)
		{
			this.Colonies.GetAt(i).ColonyThreat.ResetThreatLevelCache();
		}
	}
	/// <summary>
	/// Works in three passes. It resets and prepares every colony's threat, then lets mod handlers
	/// contribute, and then keeps the summed threat while redistributing it by weight.
	/// </summary>
	public void RecalculateThreat()
	{
		for (int i = 0; i < this.Colonies.Count; i++)
		{
			// Taken by ref, so the calls act on the colony's stored field itself.
			ref Difficulty.ColonyThreatLevel colonyThreat = ref Colonies.GetAt(i).ColonyThreat;
			colonyThreat.ResetThreatLevelCache();
			colonyThreat.PrepareRecalculate();
		}
		ModLoader.Callbacks.OnRecalculateThreatLevel.Invoke(this);
		//then tally the results
		float TotalBefore = 0f;
		float TotalWeight = 0f;
		for (int i = 0; i < this.Colonies.Count; i++)
		{
			ref Difficulty.ColonyThreatLevel colonyThreat = ref Colonies.GetAt(i).ColonyThreat;
			TotalBefore += colonyThreat.InternalGetThreatLevel();
			TotalWeight += colonyThreat.InternalGetThreatWeight();
		}
		//now scale them all onto the range
		for (int i = 0; i < this.Colonies.Count; i++)
		{
			ref Difficulty.ColonyThreatLevel colonyThreat = ref Colonies.GetAt(i).ColonyThreat;
			float TLBefore = colonyThreat.InternalGetThreatLevel();
			float TLWeight = colonyThreat.InternalGetThreatWeight();
			float TLAfter;
			if(TotalWeight == 0)
			{
				TLAfter = TLBefore;
			}else
			{
				TLAfter = TotalBefore * TLWeight / TotalWeight;
			}
			colonyThreat.FinishRecalculate(TLAfter);			
		}
	}
	/// <summary>
	/// The packet holds the colony count, then each colony ID followed by its threat level. It is
	/// built only when the owner check finds a recipient.
	/// </summary>
	public void SendThreatLevelsToActiveOwners()
	{
		if (Players.ShouldSendAny(this.Owners, this))
		{
			using (Welremex.ByteBuilder byteBuilder = Welremex.ByteBuilder.Get())
			{
				byteBuilder.Write(ClientMessageType.ColonyThreatLevels);
				byteBuilder.WriteVariable(this.Colonies.Count);
				for (int i = 0; i < this.Colonies.Count; i++)
				{
					Colony colony = this.Colonies.GetAt(i);
					byteBuilder.WriteVariable(colony.ColonyID.Value);
					byteBuilder.Write(colony.ColonyThreat.GetThreatLevel(this));
				}
				Players.SendToActive(this.Owners, this, byteBuilder);
			}
		}
	}
	/// <summary>
	/// GroupData subtype 1, followed by the layout written by GetFullData.
	/// </summary>
	public void SendFullData(Players.Player player)
	{
		using (Welremex.ByteBuilder byteBuilder = Welremex.ByteBuilder.Get())
		{
			byteBuilder.Write(ClientMessageType.GroupData);
			byteBuilder.WriteVariable(1);
			this.GetFullData(byteBuilder, player);
			NetworkWrapper.Send(byteBuilder, player);
		}
	}
	/// <summary>
	/// Asks each owner to resend its colony list.
	/// </summary>
	public void ResendFullDataToOwners()
	{
		for (int i = 0; i < this.Owners.Count; i++)
		{
			this.Owners.GetAt(i).SendColonies();
		}
	}
	/// <summary>
	/// The next ColonyPointsCap read rebuilds the cap.
	/// </summary>
	public void InvalidatePointsCapacityCache()
	{
		this.cachedColonyPointsCapacity = -1L;
	}
	public void InvalidateSanctifiedPointsCapacityCache()
	{
		this.cachedSanctifiedPointsCapacity = -1;
	}
	/// <summary>
	/// Starts from the configured start cap and lets OnRecalculatePointCapacity handlers adjust it.
	/// Stored points above the new cap are then cut down to it, which also sends a points update.
	/// </summary>
	public void RecalculateColonyPointsCapacity()
    {
        capacityObj.Capacity = ServerManager.ServerSettings.Colony.ColonyPointsCapStart;
		// The same static object serves every group, and Group refers to this group only while the
		// callback runs.
		capacityObj.Group = this;
		ModLoader.Callbacks.OnRecalculatePointCapacity.Invoke(capacityObj);
		capacityObj.Group = null;
		this.cachedColonyPointsCapacity = capacityObj.Capacity;
		if (this.ColonyPoints > this.cachedColonyPointsCapacity)
		{
			this.SetColonyPoints(this.cachedColonyPointsCapacity);
		}
	}
	/// <summary>
	/// Sanctified capacity starts at 0, so without handlers no sanctified points can be held.
	/// Clamping here goes through SetSanctifiedPoints, which sends no packet.
	/// </summary>
	public void RecalculateSanctifiedPointsCapacity()
	{
        sanctifiedCapacityObj.Capacity = 0;
		sanctifiedCapacityObj.Group = this;
		ModLoader.Callbacks.OnRecalculateSanctifiedPointCapacity.Invoke(sanctifiedCapacityObj);
		sanctifiedCapacityObj.Group = null;
		this.cachedSanctifiedPointsCapacity = sanctifiedCapacityObj.Capacity;
		if (this.SanctifiedPoints > this.cachedSanctifiedPointsCapacity)
		{
			this.SetSanctifiedPoints(this.cachedSanctifiedPointsCapacity);
		}
	}
	/// <summary>
	/// The field order here makes up the wire layout for full group data. Reading the caps can
	/// trigger a recalculation, which may clamp the points just before they are written.
	/// </summary>
	public void GetFullData(Welremex.ByteBuilder b, Players.Player player)
	{
		b.WriteVariable(this.ColonyGroupID.Value);
		b.WriteVariable(this.MainColonyID.Value);
		b.WriteVariable(this.Colonies.Count);
		for (int i = 0; i < this.Colonies.Count; i++)
		{
			b.WriteVariable(this.Colonies.GetAt(i).ColonyID.Value);
		}
		this.Stockpile.GetBytes(b);
		b.Write(this.CreationDate.Value.Ticks);
		b.WriteVariable(this.ColonyPoints);
		b.WriteVariable(this.SanctifiedPoints);
		b.WriteVariable(this.ColonyPointsCap);
		b.WriteVariable(this.SanctifiedPointsCap);
		b.WriteVariable(this.ColonistCap);
		b.WriteVariable(this.BuilderSizeLimit);
		b.WriteVariable(this.DiggerSizeLimit);
		b.WriteVariable(this.BannerSafeRadius);
		// Tells the recipient whether it is the first owner, the slot SetLeader fills. This needs
		// at least one owner.
		b.Write(this.Owners[0] == player);
		
		var scienceCompleted = ScienceData.CompletedScience;
		// Writes the completed science count followed by each index, then the science mask's bit
		// length followed by its bits.
		b.WriteVariable((uint)scienceCompleted.Count);
		for (int i = 0; i < scienceCompleted.Count; i++)
		{
			b.WriteVariable(scienceCompleted[i].Index);
		}
		{
			Welremex.Collections.BitArray scienceMask = this.ScienceData.ScienceMask.Bits;
			b.WriteVariable((uint)scienceMask.Length);
			scienceMask.WriteToBytes(b);
		}
	}
	/// <summary>
	/// All or nothing: if points are short, nothing is deducted and no packet is sent.
	/// </summary>
	public bool TryTakePoints(long pointCost)
	{
		if (this.ColonyPoints < pointCost)
		{
			return false;
		}
		this.ColonyPoints -= pointCost;
		this.SendPointsUpdate();
		return true;
	}
	/// <summary>
	/// Merges the spawn entries of every colony whose wave has not expired into one list. An empty
	/// group gets an empty list and a default expiration.
	/// </summary>
	public Monsters.ColonyMonsterData GetCombinedMonsterWave()
    {
		Monsters.ColonyMonsterData result = default(Monsters.ColonyMonsterData);
		result.Spawns = new Welremex.Collections.StructList<Monsters.ColonyMonsterData.SpawnEntry>(10);
		if(this.Colonies.Count == 0)
        {
			return result;
        }
		// The expiration date comes from the first colony even if that colony's own wave is
		// expired.
		result.ExpirationDate = this.Colonies[0].MonsterSpawnData.ExpirationDate;		

		TimeCycle.GameTimeSpan totalTime = TimeCycle.TotalTime;
		for (int i = 0; i < this.Colonies.Count; i++)
		{
			ref Monsters.ColonyMonsterData monsterSpawnData = ref this.Colonies.GetAt(i).MonsterSpawnData;
			if (!monsterSpawnData.CheckIsExpired(totalTime))
			{
				for (int j = 0; j < monsterSpawnData.Spawns.Count; j++)
				{
					result.AddWave(monsterSpawnData.Spawns[j]);
				}
			}
		}
		return result;
	}
	/// <summary>
	/// Clamps to the cap and always sends a points update, even when the value is unchanged.
	/// </summary>
	public void SetColonyPoints(long points)
	{
		this.ColonyPoints = Welremex.Math.Min(points, this.ColonyPointsCap);
		this.SendPointsUpdate();
	}
	/// <summary>
	/// Clamps to the cap but sends no packet.
	/// </summary>
	public void SetSanctifiedPoints(int points)
	{
		this.SanctifiedPoints = Welremex.Math.Min(points, this.SanctifiedPointsCap);
	}
	/// <summary>
	/// Example: 40 held plus 30 added with a cap of 50 stores 50.
	/// </summary>
	public void AddSanctifiedPoints(int points)
	{
		this.SanctifiedPoints = Welremex.Math.Min(points + this.SanctifiedPoints, this.SanctifiedPointsCap);
	}
	/// <summary>
	/// Skips the cap check, so the stored points can exceed ColonyPointsCap.
	/// </summary>
	public void SetColonyPointsBypassCheck(long points)
	{
		this.ColonyPoints = points;
		this.SendPointsUpdate();
	}
	/// <summary>
	/// A negative amount subtracts, and no lower bound is applied here. A packet is sent only when
	/// the value changes. At 90 points with a cap of 100, adding 20 stores 100. At 120 points, set
	/// through the bypass, adding 5 drops the value to 100.
	/// </summary>
	public void AddColonyPoints(long points)
	{
		long newPoints = Welremex.Math.Min(this.ColonyPoints + points, this.ColonyPointsCap);
		if (this.ColonyPoints != newPoints)
		{
			this.ColonyPoints = newPoints;
			this.SendPointsUpdate();
		}
	}
	/// <summary>
	/// Counts only connected owners whose active colony group is this one.
	/// </summary>
	public bool HasOnlineOwnerWithThisActive()
    {
		for(int i = 0; i < this.Owners.Count; i++)
        {
			ref Players.Player owner = ref this.Owners.GetAt(i);
			if(owner.ConnectionState == Players.EConnectionState.Connected && owner.ActiveColonyGroup == this)
            {
				return true;
            }
        }
		return false;
    }
	public bool HasOnlineOwners()
	{
		for (int i = 0; i < this.Owners.Count; i++)
		{
			ref Players.Player owner = ref this.Owners.GetAt(i);
			if (owner.ConnectionState == Players.EConnectionState.Connected)
			{
				return true;
			}
		}
		return false;
	}
	public void SendToOnlineOwnersWithThisActive(Welremex.ByteBuilder b)
	{
		for (int i = 0; i < this.Owners.Count; i++)
		{
			ref Players.Player owner = ref this.Owners.GetAt(i);
			if (owner.ConnectionState == Players.EConnectionState.Connected && owner.ActiveColonyGroup == this)
			{
				NetworkWrapper.Send(b, owner);
			}
		}
	}
	/// <summary>
	/// GroupData subtype 2 carries the group ID, colony points and sanctified points. It goes only
	/// to connected owners viewing this group.
	/// </summary>
	public void SendPointsUpdate()
	{
		if(HasOnlineOwnerWithThisActive())
		{
			using (Welremex.ByteBuilder byteBuilder = Welremex.ByteBuilder.Get())
			{
				byteBuilder.Write(ClientMessageType.GroupData);
				byteBuilder.WriteVariable(2);
				byteBuilder.WriteVariable(this.ColonyGroupID.Value);
				byteBuilder.WriteVariable(this.ColonyPoints);
				byteBuilder.WriteVariable(this.SanctifiedPoints);
				SendToOnlineOwnersWithThisActive(byteBuilder);
			}
		}
	}
	/// <summary>
	/// GroupData subtype 3 carries the group ID followed by every cap and limit, in the order
	/// shown.
	/// </summary>
	public void SendCapsUpdate()
	{
		if(HasOnlineOwnerWithThisActive())
		{
			using (Welremex.ByteBuilder byteBuilder = Welremex.ByteBuilder.Get())
			{
				byteBuilder.Write(ClientMessageType.GroupData);
				byteBuilder.WriteVariable(3);
				byteBuilder.WriteVariable(this.ColonyGroupID.Value);
				byteBuilder.WriteVariable(this.ColonyPointsCap);
				byteBuilder.WriteVariable(this.SanctifiedPointsCap);
				byteBuilder.WriteVariable(this.ColonistCap);
				byteBuilder.WriteVariable(this.BuilderSizeLimit);
				byteBuilder.WriteVariable(this.DiggerSizeLimit);
				byteBuilder.WriteVariable(this.BannerSafeRadius);
				SendToOnlineOwnersWithThisActive(byteBuilder);
			}
		}
	}
	/// <summary>
	/// If the outpost is found and other colonies remain, it is taken out of the list and the
	/// method returns. If the list is emptied, or the outpost is not found, the group is torn down
	/// instead: owners are removed and the shared state is cleared.
	/// </summary>
	public void ClearAfterRemoval(Colony outpost)
	{
		for (int i = 0; i < this.Colonies.Count; i++)
		{
			if (this.Colonies.GetAt (i) == outpost) {
				this.Colonies.RemoveAt (i);
				if (this.Colonies.Count == 0) {
					break;
				}
				if(MainColonyID == outpost.ColonyID)
                {
					// A removed main colony is replaced by the one now at the same index, or by
					// the last one when the index runs past the end. With three colonies, removing
					// index 2 leaves a count of 2, so Min(2,1)=1.
					this.MainColonyID = this.Colonies[Welremex.Math.Min(i, this.Colonies.Count - 1)].ColonyID;
                }
				return;
			}
		}
		// Takes the last owner each time until the list is empty.
		while (this.Owners.Count > 0) {
			this.RemoveOwner (this.Owners [this.Owners.Count - 1]);
		}
		this.Stockpile.Clear ();
		this.Trading.Clear ();
		this.ScienceData.Clear ();
		this.UpgradeState = default(Assets.ColonyPointUpgrades.ColonyUpgradeState);
	}
	public void SendHealthPacket()
	{
		for (int i = 0; i < this.Owners.Count; i++)
		{
			this.Owners [i].SendHealthPacket ();
		}
	}
	public bool HasOwner(Players.Player player)
	{
		return this.Owners.ContainsByReference (player);
	}
	/// <summary>
	/// Null players are logged and refused, and a player who is already an owner is ignored. The
	/// player-side link is made before SendColonies and RecalculateActiveColony, and the mod
	/// callback fires last.
	/// </summary>
	public void AddOwner(Players.Player player)
	{
		if (player == null) {
			Welremex.Log.WriteError ("Tried adding null owner to colony " + this.Name);
			return;
		}
		if (this.Owners.ContainsByReference(player)) {
			return;
		}
		// Gives the list storage if it has none yet before adding.
		if (!this.Owners.IsAllocated) {
			this.Owners = new Welremex.Collections.StructList<Players.Player>(1);
		}
		this.Owners.Add(player);
		player.InternalAddColony(this);
		player.SendColonies();
		player.RecalculateActiveColony();
		player.SendHealthPacket();
		ModLoader.Callbacks.OnPlayerAddedToColony.Invoke(player, this);
	}

	/// <summary>
	/// Requests naming another group ID are ignored.
	/// </summary>
	public void ProcessRequestToolMinimums(Players.Player sender, Welremex.ByteReader data)
	{
		int group = data.ReadVariableInt();
		if (group != this.ColonyGroupID.Value)
		{
			return;
		}
		this.SendToolMinimums(sender);
	}

	/// <summary>
	/// The packet holds the group ID and subtype 3, then each tool minimum as a type and spare
	/// count, then a deduplicated list of relevant tool types.
	/// </summary>
	public void SendToolMinimums(Players.Player sender)
	{
		using (Welremex.ByteBuilder b = Welremex.ByteBuilder.Get())
		{
			b.Write(ClientMessageType.ColonyToolGroup);
			b.WriteVariable(this.ColonyGroupID.Value);
			b.WriteVariable(3);
			var minimums = this.Stockpile.ToolMinimums;
			b.WriteVariable(minimums.Count);
			for(int j = 0; j < minimums.Count; j++)
			{
				ref Stockpile.ToolMinimum element = ref minimums.GetAt(j);
				b.WriteVariable(element.Type);
				b.WriteVariable(element.MinimumSpares);
			}

			System.Collections.Generic.List<ushort> Tools = new System.Collections.Generic.List<ushort>();
			// Linear duplicate check, so the first source to report a tool sets its position.
			void AddIfNew(ushort type)
			{
				for (int i = 0; i < Tools.Count; i++)
				{
					if (Tools[i] == type)
					{
						return;
					}
				}
				Tools.Add(type);
			}

			//borrow some tools from colony statistics and the stats themselves
			
			for (int i = 0; i < this.Colonies.Count; i++)
			{
				// Only the most recent time period, the last entry, is scanned for tools the
				// colony produced.
				var ColonyStats = this.Colonies.GetAt(i).Statistics;
				var stats = ColonyStats.TimePeriods.GetAt(ColonyStats.TimePeriods.Count - 1).Produced;
				if(stats != null)
                {
					for (int j = 0; j < stats.Count; j++)
					{
						ushort item = stats.GetKeyAtIndex(j);
						if (ItemTypesServer.IsTool(item))
						{	
							AddIfNew(item);
						}
					}
				}
			}
			{
				// Also adds the tools in the group's latest statistics graph items.
				var stats = this.Statistics.statistics.TimePeriods.GetAt(this.Statistics.statistics.TimePeriods.Count - 1).GraphItems;
				if(stats != null)
				{
					for (int i = 0; i < stats.Count; i++)
					{
						ushort item = stats.GetKeyAtIndex(i);
						if (ItemTypesServer.IsTool(item))
						{			
							AddIfNew(item);
						}
					}
				}
			}
			
			// Adds any tool whose unlock-hint science this group has completed.
			foreach(var pair in ItemTypesServer.ItemToolConfigs)
			{
				Science.ScienceKey unlockHintKey;
				if(pair.Value.TryGetUnlockHintScienceKey(out unlockHintKey) && unlockHintKey.IsCompleted(ScienceData)) {
					AddIfNew(pair.Key);
				}
			}

			b.WriteVariable(Tools.Count);
			for(int i = 0; i < Tools.Count; i++) {
				b.WriteVariable(Tools[i]);
			}

			NetworkWrapper.Send (b, sender);
		}
	}
	public void ProcessPointRecipe(Players.Player sender, Welremex.ByteReader data)
	{
		// Reads the recipe key and then the repeat count from the client message.
		Recipes.RecipeKey recipeKey = new Recipes.RecipeKey(data.ReadVariableUInt());
		int count = data.ReadVariableInt();
		this.ProcessPointRecipe(recipeKey, count);
	}
	/// <summary>
	/// Runs the recipe up to count times and stops at the first failure, returning how many
	/// succeeded. For example, with count 5 and a failure on the third run, it returns 2. For count
	/// 0 or less the loop never runs and count itself is returned.
	/// </summary>
	public int ProcessPointRecipe(Recipes.RecipeKey recipeKey, int count)
	{
		Recipes.Recipe recipe = ServerManager.RecipeStorage.Recipes[recipeKey];
		for (int i = 0; i < count; i++)
		{
			if (!this.ProcessPointRecipe(recipe))
			{
				return i;
			}
		}
		return count;
	}
	/// <summary>
	/// Every requirement is checked before anything is taken, so a failed check consumes nothing.
	/// Items of type "points" stand for colony points rather than stockpile items.
	/// </summary>
	public bool ProcessPointRecipe(Recipes.Recipe recipe)
	{
		// The unlock check applies only to recipes that require research.
		if (recipe.RequiredResearchCount > 0 && !this.RecipeData.HasUnlocked(recipe.Key))
		{
			return false;
		}
		ushort pointsType = ItemTypes.GetType("points").ItemIndex;
		for (int j = 0; j < recipe.Requirements.Count; j++)
		{
			InventoryItem inventoryItem = recipe.Requirements[j];
			if (inventoryItem.Type == pointsType)
			{
				if (this.ColonyPoints < inventoryItem.Amount)
				{
					return false;
				}
			}
			else if (this.Stockpile.AmountContained(inventoryItem.Type) < inventoryItem.Amount)
			{
				return false;
			}
		}
		// Refuses when any result grants points while the group is already at or above its cap.
		for (int k = 0; k < recipe.Results.Count; k++)
		{
			if (recipe.Results[k].Type == pointsType && this.ColonyPoints >= this.ColonyPointsCap)
			{
				return false;
			}
		}
		for (int l = 0; l < recipe.Requirements.Count; l++)
		{
			InventoryItem inventoryItem = recipe.Requirements[l];
			if (inventoryItem.Type == pointsType)
			{
				// Points are deducted through AddColonyPoints, so each deduction sends a points
				// update.
				this.AddColonyPoints(-inventoryItem.Amount);
			}
			else
			{
				this.Stockpile.TryRemove(inventoryItem);
			}
		}
		for (int m = 0; m < recipe.Results.Count; m++)
		{
			Recipes.RecipeResult recipeResult = recipe.Results[m];
			// A chance of 1 or more skips the random roll. Otherwise, with a chance of 0.25, a
			// roll of 0.1 grants the result and a roll of 0.3 does not.
			if (recipeResult.Chance >= 1f || Welremex.Random.NextDouble() < recipeResult.Chance)
			{
				if (recipeResult.Type == pointsType)
				{
					// Points rewards are clamped to the cap by AddColonyPoints.
					this.AddColonyPoints(recipeResult.Amount);
				}
				else
				{
					this.Stockpile.Add(recipeResult.AsItem);
				}
			}
		}
		return true;
	}
	/// <summary>
	/// The player-side unlink, resends and callback run only when the player was actually in the
	/// owner list.
	/// </summary>
	public void RemoveOwner(Players.Player player)
	{
		if (this.Owners.TryRemoveSwapBackByReference (player))
		{
			player.ColonyGroups.TryRemoveSwapBackByReference<ColonyGroup>(this);
			player.SendColonies();
			player.RecalculateActiveColony();
			player.SendHealthPacket();
			ModLoader.Callbacks.OnPlayerRemovedFromColony.Invoke(player, this);
		}
	}
	/// <summary>
	/// Moves the player to index 0, the slot GetFullData reports as the leader. Non-owners are
	/// ignored, and a player already at index 0 is left as is.
	/// </summary>
	public void SetLeader(Players.Player player)
    {
		int index;
		if(this.Owners.ContainsByReference(player, out index))
        {
			if(index > 0)
            {
				var owners = this.Owners;
				Welremex.Helpers.Helper.Swap<Players.Player>(ref owners.GetAt(0), ref owners.GetAt(index));
			}
        }
    }
	public void RecordOutboundTrade(InventoryItem item)
	{
		this.Statistics.RecordOutboundTrade(item);
	}
	public void RecordInboundTrade(InventoryItem item)
	{
		this.Statistics.RecordInboundTrade(item);
	}

	/// <summary>
	/// MainColony falls back to the first colony if this ID matches no member.
	/// </summary>
	public ColonyID MainColonyID;
	public ColonyGroupID ColonyGroupID;
	public Welremex.Collections.StructList<Colony> Colonies;
	public Welremex.Collections.StructList<Players.Player> Owners;
	public Stockpile Stockpile;
	public Statistics.ColonyGroupStats Statistics;
	public TimeCycle.GameTimeSpan CreationDate;
	public Assets.ColonyPointUpgrades.ColonyUpgradeState UpgradeState;
	public Notifications.ColonyNotificationManager NotificationManager;
	public ColonyTrading Trading;
	public Science.ColonyScienceState ScienceData;
	public Recipes.RecipeColony RecipeData;
	public Difficulty.ColonyGroupDifficulty DifficultySetting;
	public long ColonyPoints;
	public int SanctifiedPoints;
	public int ColonistCap;
	public int BuilderSizeLimit;
	public int DiggerSizeLimit;
	/// <summary>
	/// Starts at 100, unlike HealthMax, which comes from the server settings.
	/// </summary>
	public float NPCHealthMax = 100f;
	public float HealthRegenMax;
	public float HealthRegenSpeed;
	public float HealthMax;
	public bool AreAchievementsDisabled;
	/// <summary>
	/// Shared by every group, so handlers must use the Group field to tell which group the call
	/// concerns.
	/// </summary>
	private static readonly ColonyGroup.PointCapacityData capacityObj = new ColonyGroup.PointCapacityData ();
	private static readonly ColonyGroup.SanctifiedPointCapacityData sanctifiedCapacityObj = new ColonyGroup.SanctifiedPointCapacityData ();
	private int cachedSanctifiedPointsCapacity;
	private long cachedColonyPointsCapacity;
	private int _BannerSafeRadius;
	/// <summary>
	/// A zero timestamp makes Update schedule the next send from the current time.
	/// </summary>
	private ServerTimeStamp pointsUpdateNext;
	/// <summary>
	/// Each instance draws its own delay between the two bounds once, at construction.
	/// </summary>
	private ServerTimeSpan pointsUpdateDelay = ServerTimeSpan.FromRandom(32000, 40000);

	/// <summary>
	/// Passed to capacity handlers, which read Group and change Capacity.
	/// </summary>
	public class PointCapacityData
	{
		public ColonyGroup Group;
		public long Capacity;
	}

	public class SanctifiedPointCapacityData
	{
		public ColonyGroup Group;
		public int Capacity;
	}

	/// <summary>
	/// Keeps the achievements-disabled flag consistent across groups and their owners, and persists
	/// it under the "ch" key.
	/// </summary>
	public class CheatCallbacks : ModLoaderInterfaces.IOnLoadingColonyGroup, ModLoaderInterfaces.IModCallbackConsumer, ModLoaderInterfaces.IOnSavingColonyGroup, ModLoaderInterfaces.IOnCreatedColonyGroup, ModLoaderInterfaces.IOnPlayerAddedToColony
	{
		/// <summary>
		/// A new group is marked disabled if any owner has cheats enabled.
		/// </summary>
		[ModLoader.ModCallback ("spread_cheatstate")]
		public void OnCreatedColonyGroup(ColonyGroup colony)
        {
			for(int i = 0; i < colony.Owners.Count; i++)
            {
				if(colony.Owners[i].HasEnabledCheats)
                {
					colony.SetAchievementsDisabled();
					return;
                }
            }
        }
		/// <summary>
		/// A missing "ch" key reads as false, so a group saved with achievements disabled loads as
		/// disabled.
		/// </summary>
		[ModLoader.ModCallback ("load_cheatstate")]
		public void OnLoadingColonyGroup (ColonyGroup colony, JObject json)
		{
			colony.AreAchievementsDisabled = !json.Value<bool> ("ch");
		}
		/// <summary>
		/// Spreads the flag both ways. A disabled player disables the group, and through it every
		/// owner. Otherwise a disabled group disables the joining player.
		/// </summary>
		[ModLoader.ModCallback ("spread_cheatstate")]
		public void OnPlayerAddedToColony(Players.Player player, ColonyGroup colony)
        {
			if(player.AreAchievementsDisabled)
            {
				colony.SetAchievementsDisabled();
				return;
			}
			if(colony.AreAchievementsDisabled)
            {
				player.SetAchievementsDisabled();
			}
        }
		/// <summary>
		/// "ch" is written only while achievements are enabled, so its absence records the disabled
		/// state.
		/// </summary>
		[ModLoader.ModCallback ("save_cheatstate")]
		public void OnSavingColonyGroup (ColonyGroup colony, JObject json)
		{
			if (!colony.AreAchievementsDisabled) {
				json["ch"] = true;
			}
		}
	}
}
