/*
 * Models one colony inside a ColonyGroup: its followers (NPCs), banners, beds, job finder and
 * statistics, while the owners, stockpile and threat bookkeeping are reached through the group.
 * The factories NewMain and Load build instances, and Update is the per-tick driver that toggles
 * siege mode, burns siege meals from the shared stockpile and runs the job finder. Adding or
 * removing followers triggers chunk loading around banners, threat recalculation, owner score
 * updates and network pushes. The Send methods write ColonyData messages only to connected owners
 * whose active colony is this one. Load leaves ColonyGroup and Banners unset, so the group must be
 * assigned before any member that dereferences it is called.
 */
using BlockEntities.Implementations;
using Chatting;
using NPC;
using Welremex;
using Welremex.Collections;
using Shared.Networking;
using Shared.Notifications;
using System;
using System.Collections.Generic;
using static Players;

/// <summary>
/// Equality, hashing and ordering all use ColonyID.Value alone, so two instances with the same ID
/// are interchangeable as keys.
/// </summary>
public class Colony : IEquatable<Colony>, IComparable<Colony>
{
  public ColonyGroup ColonyGroup;
  public StructList<BannerTracker.Banner> Banners;
  public Difficulty.ColonyThreatLevel ColonyThreat;
  public TimeCycle.GameTimeSpan CreationDate;
  public List<NPCBase> Followers;
  public ColonyID ColonyID;
  public Jobs.JobFinder JobFinder;
  public global::Statistics.ColonyStatsTracker Statistics;
  public ColonyBeds BedTracker;
  public Monsters.ColonyMonsterData MonsterSpawnData;
  public bool InSiegeMode;
  public string Name;
  /// <summary>
  /// Timestamps of recent monster hits, created lazily by TakeMonsterHit and trimmed there to a
  /// sliding time window.
  /// </summary>
  private Queue<ServerTimeStamp> bannerPunches;
  /// <summary>
  /// Fraction of a meal owed during siege mode; whole meals are taken from the stockpile once it
  /// passes 1, and it is zeroed when leaving siege or when the stockpile runs out.
  /// </summary>
  private float siegeModeFoodBuffer;
  /// <summary>
  /// Pushed forward by SetSiegeMode on every call, even when the mode does not change.
  /// </summary>
  public ServerTimeStamp NextSiegeModeCheck;

  /// <summary>
  /// A subdivision of a ColonyGroup with its own stats, and one common stockpile with the other colonies.
  /// </summary>
  public Colony()
  {
  }

  /// <summary>
  /// Drawn once when the instance is constructed, so each colony keeps its own fixed delay between
  /// 16000 and 24000.
  /// </summary>
  public ServerTimeSpan NextSiegeModeCheckDelay = ServerTimeSpan.FromRandom(16000, 24000);

  /// <summary>
  /// Dereferences ColonyGroup, so it cannot be used on a stub or a freshly loaded colony before its
  /// group is set.
  /// </summary>
  public bool IsMainColony => this.ColonyGroup.MainColonyID == this.ColonyID;

  public int FollowerCount => this.Followers.Count;

  /// <summary>
  /// Shared by all colonies: one entry per player who recently got the siege audio, pruned lazily
  /// inside SendSiegeModeAudio.
  /// </summary>
  public static StructList<(Player, ServerTimeStamp)> LastSends = new StructList<(Player, ServerTimeStamp)>(10);
  /// <summary>
  /// Compared against ServerTimeStamp.TimeSinceThis, so it is in the same units as that property.
  /// </summary>
  public static long SiegeModeAudioCooldown = 10000L;
  public static string SiegeModeAudioClipName = "siegeModeActive";

  /// <summary>
  /// Creates a brand-new group with this colony in it, gives it its first owner and deposits the
  /// starter pack items when the pack has any.
  /// </summary>
  public static Colony NewMain(
    ColonyGroupID groupID,
    ColonyID ID,
    string colonyName,
    StarterPacks.StarterPack pack,
    Player firstOwner)
  {
    Colony colony = new Colony();
    colony.ColonyID = ID;
    colony.Name = Colony.ClampName(colonyName);
    colony.ColonyGroup = ColonyGroup.New(groupID, colony);
    colony.ColonyGroup.Owners.Add(firstOwner);
    if (pack.Items != null)
      colony.ColonyGroup.Stockpile.Add(pack.Items);
    colony.Followers = new List<NPCBase>();
    colony.JobFinder = new Jobs.JobFinder(colony);
    colony.BedTracker = new ColonyBeds(colony);
    colony.Statistics = global::Statistics.ColonyStatsTracker.New();
    return colony;
  }

  /// <summary>
  /// Truncates to the first 512 characters, so a 600-character name keeps 512; shorter names pass
  /// through unchanged.
  /// </summary>
  private static string ClampName(string name)
  {
    return name.Length > 512 ? name.Substring(0, 512) : name;
  }

  /// <summary>
  /// Attaches a new colony to an existing group and registers it in group.Colonies itself; owners
  /// and stockpile are left untouched.
  /// </summary>
  public static Colony NewMain(ColonyGroup group, ColonyID ID, string colonyName)
  {
    Colony colony = new Colony();
    colony.ColonyID = ID;
    colony.Name = Colony.ClampName(colonyName);
    colony.ColonyGroup = group;
    group.Colonies.Add(colony);
    colony.Followers = new List<NPCBase>();
    colony.JobFinder = new Jobs.JobFinder(colony);
    colony.BedTracker = new ColonyBeds(colony);
    colony.Statistics = global::Statistics.ColonyStatsTracker.New();
    return colony;
  }

  /// <summary>
  /// Unlike NewMain the name is not clamped, and ColonyGroup and Banners are left for the caller to
  /// fill in.
  /// </summary>
  public static Colony Load(ColonyID ID, string colonyName)
  {
    Colony colony = new Colony()
    {
      ColonyID = ID,
      Name = colonyName,
      Followers = new List<NPCBase>()
    };
    colony.JobFinder = new Jobs.JobFinder(colony);
    colony.BedTracker = new ColonyBeds(colony);
    colony.Statistics = global::Statistics.ColonyStatsTracker.New();
    return colony;
  }

  /// <summary>
  /// Linear scan over Followers on every read.
  /// </summary>
  public int LaborerCount
  {
    get
    {
      int laborerCount = 0;
      for (int index = 0; index < this.Followers.Count; ++index)
      {
        if (this.Followers[index].NPCType.IsLaborer)
          ++laborerCount;
      }
      return laborerCount;
    }
  }

  /// <summary>
  /// Picks the stockpile item with the highest nonzero ColonyPointsMeal, breaking ties by the
  /// larger stored amount and keeping the earlier item on equal amounts. For example, with A
  /// (points 2, amount 5), B (points 2, amount 9) and C (points 3, amount 1), C is chosen; without
  /// C, B wins. One unit is consumed and the item index is returned, or null when no meal exists.
  /// </summary>
  public ushort? OnNPCShopVisit(NPCBase npc)
  {
    Stockpile stockpile = this.ColonyGroup.Stockpile;
    int bestIndex = -1;
    ItemTypes.ItemType bestMeal = null;
    int bestAmount = -1;
    for (int i = 0; i < stockpile.Items.Count; ++i)
    {
      ushort itemKeyIndex = stockpile.Items.GetKeyAtIndex(i);
      ItemTypes.ItemType mealType = ItemTypes.GetType(itemKeyIndex);
      if (mealType.ColonyPointsMeal != 0)
      {
        if (bestMeal == null || mealType.ColonyPointsMeal > bestMeal.ColonyPointsMeal)
        {
          bestMeal = mealType;
          bestIndex = i;
          bestAmount = stockpile.Items.GetValueAtIndex(i);
        }
        else if (mealType.ColonyPointsMeal == bestMeal.ColonyPointsMeal)
        {
          int amount = stockpile.Items.GetValueAtIndex(i);
          if (amount > bestAmount)
          {
            bestMeal = mealType;
            bestIndex = i;
            bestAmount = amount;
          }
        }
      }
    }
    // With no meal nothing is recorded and the NPC's visit time is left as it was.
    if (bestMeal == null)
      return new ushort?();
    this.Statistics.RecordConsumed(new InventoryItem(bestMeal.ItemIndex, 1));
    stockpile.MarkDirty();
    // The entry is removed at its last unit rather than kept at zero; otherwise its count drops by
    // one.
    if (bestAmount == 1)
      stockpile.Items.RemoveAt(bestIndex, 1);
    else
      stockpile.Items.SetValueAtIndex(bestIndex, (ushort) (bestAmount - 1));
    TimeCycle.GameTimeSpan totalTime = TimeCycle.TotalTime;
    // The visit time is stamped only when a meal was actually eaten.
    npc.LastNPCShopVisitSuccessTimeGameTicks = totalTime.Value.Ticks;
    if (bestMeal.SanctifiedPointsMeal > 0)
      this.ColonyGroup.AddSanctifiedPoints(bestMeal.SanctifiedPointsMeal);
    return new ushort?(bestMeal.ItemIndex);
  }

  public string DebugName => string.Format("{0} ({1})", this.Name, this.ColonyID);

  /// <summary>
  /// Detaches from the group first, then pops followers from the end so each OnColonyClear runs
  /// before its removal and no list shifting happens, then clears stats, area jobs and the name and
  /// refreshes owner scores.
  /// </summary>
  public void ClearAfterRemoval()
  {
    this.ColonyGroup.ClearAfterRemoval(this);
    while (this.Followers.Count > 0)
    {
      this.Followers[this.Followers.Count - 1].OnColonyClear();
      this.Followers.RemoveAt(this.Followers.Count - 1);
    }
    this.Statistics.Clear();
    Jobs.AreaJobTracker.ClearAreas(this);
    this.Name = "";
    this.UpdateScore();
  }

  /// <summary>
  /// An owner qualifies only when connected and with this exact colony active; the loop stops at
  /// the first match.
  /// </summary>
  public bool HasOnlineOwnerWithThisActive()
  {
    ref StructList<Player> owners = ref this.ColonyGroup.Owners;
    for (int index = 0; index < owners.Count; ++index)
    {
      ref Player owner = ref owners.GetAt(index);
      if ((owner.ConnectionState == EConnectionState.Connected) && (owner.ActiveColony == this))
        return true;
    }
    return false;
  }

  /// <summary>
  /// Uses the same filter as HasOnlineOwnerWithThisActive and sends the same buffer once to each
  /// matching owner.
  /// </summary>
  public void SendToOnlineOwnersWithThisActive(ByteBuilder b)
  {
    ref StructList<Player> owners = ref this.ColonyGroup.Owners;
    for (int index = 0; index < owners.Count; ++index)
    {
      ref Player owner = ref owners.GetAt(index);
      if ((owner.ConnectionState == EConnectionState.Connected) && (owner.ActiveColony == this))
        NetworkWrapper.Send(b, owner);
    }
  }

  /// <summary>
  /// The early return skips building a message when no owner would receive it; the same pattern is
  /// used by SendSiegeModeData and SendNPCData.
  /// </summary>
  public void SendBedData()
  {
    if (!this.HasOnlineOwnerWithThisActive())
      return;
    using (ByteBuilder builder = ByteBuilder.Get())
    {
      builder.Write(ClientMessageType.ColonyData);
      builder.WriteVariable(4);
      builder.WriteVariable(this.ColonyID.Value);
      builder.WriteVariable(this.GetBedCount());
      this.SendToOnlineOwnersWithThisActive(builder);
    }
  }

  public void SendSiegeModeData()
  {
    if (!this.HasOnlineOwnerWithThisActive())
      return;
    using (ByteBuilder builder = ByteBuilder.Get())
    {
      builder.Write(ClientMessageType.ColonyData);
      builder.WriteVariable(5);
      builder.WriteVariable(this.ColonyID.Value);
      builder.Write(this.InSiegeMode);
      this.SendToOnlineOwnersWithThisActive(builder);
    }
  }

  public void SendNPCData()
  {
    if (!this.HasOnlineOwnerWithThisActive())
      return;
    using (ByteBuilder builder = ByteBuilder.Get())
    {
      builder.Write(ClientMessageType.ColonyData);
      builder.WriteVariable(6);
      builder.WriteVariable(this.ColonyID.Value);
      builder.WriteVariable(this.FollowerCount);
      // The shortage count is written negated, so a shortage of 3 goes out as -3; GetFullBytes
      // does the same.
      builder.WriteVariable(-this.JobFinder.LaborerShortageCount);
      this.SendToOnlineOwnersWithThisActive(builder);
    }
  }

  /// <summary>
  /// Sends the group's full data before this colony's, and goes straight to the given owner without
  /// checking connection state or active colony.
  /// </summary>
  public void SendFullOnBecomingActive(Player owner)
  {
    ColonyGroup colonyGroup = this.ColonyGroup;
    colonyGroup.SendFullData(owner);
    using (ByteBuilder builder = ByteBuilder.Get())
    {
      builder.Write(ClientMessageType.ColonyData);
      builder.WriteVariable(7);
      this.GetFullBytes(builder);
      NetworkWrapper.Send(builder, owner);
    }
  }

  /// <summary>
  /// Field order here is the wire format the receiver reads, so adding or reordering fields changes
  /// it; banners are written as a count followed by each position.
  /// </summary>
  public void GetFullBytes(ByteBuilder b)
  {
    b.WriteVariable(this.ColonyID.Value);
    b.WriteVariable(this.ColonyGroup.ColonyGroupID.Value);
    b.Write(this.CreationDate.Value.Ticks);
    b.Write(this.Name);
    b.WriteVariable(this.GetBedCount());
    b.WriteVariable(this.FollowerCount);
    b.WriteVariable(-this.JobFinder.LaborerShortageCount);
    b.Write(this.InSiegeMode);
    b.Write(this.ColonyThreat.GetThreatLevel(this.ColonyGroup));
    b.WriteVariable(this.Banners.Count);
    for (int index = 0; index < this.Banners.Count; ++index)
      b.WriteVariable(this.Banners.GetAt(index).Position);
  }

  /// <summary>
  /// Returns null with no banners and the single banner without drawing a random number; otherwise
  /// a random index among the banners is used.
  /// </summary>
  public BannerTracker.Banner GetRandomBanner()
  {
    if (this.Banners.Count > 1)
      return this.Banners[global::Welremex.Random.Next(0, this.Banners.Count)];
    return this.Banners.Count == 1 ? this.Banners[0] : null;
  }

  /// <summary>
  /// Banners is allocated lazily with capacity 1 on the first add. Chunks are loaded around the new
  /// banner only when followers exist, because RegisterNPC loads around all banners when the first
  /// follower arrives.
  /// </summary>
  public void AddBanner(BannerTracker.Banner banner)
  {
    if (!this.Banners.IsAllocated)
      this.Banners = new StructList<BannerTracker.Banner>(1);
    this.Banners.Add(banner);
    this.ColonyGroup.ResendFullDataToOwners();
    if (this.FollowerCount <= 0)
      return;
    Colony.LoadAround(banner);
  }

  /// <summary>
  /// Removal is by reference with swap-back, so banner order can change; owners are resent data
  /// only when something was removed.
  /// </summary>
  public void RemoveBanner(BannerTracker.Banner banner)
  {
    if (!this.Banners.TryRemoveSwapBackByReference<BannerTracker.Banner>(banner))
      return;
    this.ColonyGroup.ResendFullDataToOwners();
  }

  /// <summary>
  /// Keeps a sliding window of hit times: entries older than timeHit minus totalRangeAllowed are
  /// dropped. For example, with a range of 5000 and hits every 1000 from 0 to 7000, the hit at 7000
  /// drops those at 0 and 1000, leaving 6. Reaching 8 hits clears the window, kills one random
  /// follower and returns true.
  /// </summary>
  public bool TakeMonsterHit(ServerTimeStamp timeHit, int totalRangeAllowed)
  {
    if (this.bannerPunches == null)
      this.bannerPunches = new Queue<ServerTimeStamp>();
    this.bannerPunches.Enqueue(timeHit);
    while (this.bannerPunches.Peek().Milliseconds < timeHit.Milliseconds - totalRangeAllowed)
      this.bannerPunches.Dequeue();
    if (this.bannerPunches.Count == 0)
    {
      this.bannerPunches = null;
    }
    else if (this.bannerPunches.Count >= 8)
    {
      this.bannerPunches.Clear();
      this.Followers[global::Welremex.Random.Next(0, this.Followers.Count)].OnDeath(new Shared.Notifications.NPCDeath.EReason?(NPCDeath.EReason.ShotInternal));
      return true;
    }
    return false;
  }

  /// <summary>
  /// The distance output is discarded; the banner can be null, which TryAddLaborer checks for.
  /// </summary>
  public BannerTracker.Banner GetClosestBanner(Vector3Int position)
  {
    BannerTracker.Banner bestBanner;
    this.Banners.GetClosestDistance(position, out bestBanner);
    return bestBanner;
  }

  public int GetBedCount() => this.BedTracker.GetBedCount();

  /// <summary>
  /// Does nothing for a colony with neither banners nor followers. Siege ends when the last
  /// follower is gone and starts when followers exist without any banner.
  /// </summary>
  public void Update()
  {
    if (this.Banners.Count == 0 && (this.Followers == null || this.Followers.Count == 0))
      return;
    int count = this.Followers.Count;
    if (this.InSiegeMode)
    {
      if (count == 0)
      {
        this.SetSiegeMode(false);
      }
      else
      {
        // Meal rate per second per threat point. With GameTimeScale 36 this is 0.2*36/3600 =
        // 0.002; at threat 10 and a LastDelta of 500 (scaled by 0.001 to seconds), one update adds
        // 0.01 meals, so roughly every 100 updates a meal is taken.
        float mealsPerSecondPerThreat = 0.2f * TimeCycle.GameTimeScale / 3600f;
        float threatLevel = this.ColonyThreat.GetThreatLevel(this.ColonyGroup);
        float mealsThisUpdate = mealsPerSecondPerThreat * threatLevel * ServerTime.LastDelta * 0.001f;
        this.siegeModeFoodBuffer += mealsThisUpdate;
        // Takes whole meals while more than one is owed; a failed take zeroes the buffer so the
        // debt does not pile up while the stockpile is empty.
        while (this.siegeModeFoodBuffer > 1.0)
        {
          if (this.ColonyGroup.Stockpile.TryTakeMeal(ref this.Statistics))
          {
            --this.siegeModeFoodBuffer;
          }
          else
          {
            this.siegeModeFoodBuffer = 0.0f;
            break;
          }
        }
      }
    }
    else if (count > 0 && this.Banners.Count == 0)
      this.SetSiegeMode(true);
    // The job finder runs on every call that passes the first check, whether or not siege mode
    // changed.
    this.JobFinder.Update();
  }

  /// <summary>
  /// Returns how many laborers come before npc in Followers. It also returns 0 when npc is not a
  /// follower, which cannot be told apart from being the first.
  /// </summary>
  public int GetLaborerIndex(NPCBase npc)
  {
    int laborerIndex = 0;
    for (int index = 0; index < this.Followers.Count; ++index)
    {
      if (this.Followers[index] == npc)
        return laborerIndex;
      if (this.Followers[index].NPCType.IsLaborer)
        ++laborerIndex;
    }
    return 0;
  }

  public void ClearSiegeIfNeeded()
  {
    if (!this.InSiegeMode)
      return;
    this.SetSiegeMode(false);
  }

  /// <summary>
  /// NextSiegeModeCheck is rescheduled before any early return. The call is ignored when the mode
  /// is unchanged, when leaving siege while followers remain with no banner, or when entering
  /// before the chunk queue finishes its initial load. Leaving resets the meal buffer, and only
  /// activation plays audio.
  /// </summary>
  public void SetSiegeMode(bool val)
  {
    this.NextSiegeModeCheck = ServerTimeStamp.Now.Add(this.NextSiegeModeCheckDelay);
    if (this.InSiegeMode == val || !val && this.Followers.Count > 0 && this.Banners.Count == 0 || val && !ServerManager.ChunkQueue.CompletedInitialLoad)
      return;
    if (!val)
      this.siegeModeFoodBuffer = 0.0f;
    this.InSiegeMode = val;
    this.ColonyGroup.NotificationManager.TriggerSiegeModeChange(this.ColonyID, val);
    if (val)
    {
      ref StructList<Player> owners = ref this.ColonyGroup.Owners;
      for (int index = 0; index < owners.Count; ++index)
      {
        if (owners[index].IsConnectionReady)
        {
          Chat.Send(owners[index], "Siege mode activated for " + this.Name, EChatSendOptions.SendInConsole);
          Colony.SendSiegeModeAudio(owners[index]);
        }
      }
    }
    else
    {
      ref StructList<Player> owners = ref this.ColonyGroup.Owners;
      for (int index = 0; index < owners.Count; ++index)
      {
        if (owners[index].IsConnectionReady)
          Chat.Send(owners[index], "Siege mode deactivated for " + this.Name, EChatSendOptions.SendInConsole);
      }
    }
    this.SendSiegeModeData();
  }

  /// <summary>
  /// Walks LastSends, dropping entries older than the cooldown via swap-back and re-checking the
  /// same index, since another entry was swapped into it. A player with a live entry gets no sound;
  /// otherwise the player is recorded and the clip is sent.
  /// </summary>
  public static void SendSiegeModeAudio(Player player)
  {
    for (int index = 0; index < Colony.LastSends.Count; ++index)
    {
      (Player, ServerTimeStamp) lastSend = Colony.LastSends[index];
      if (lastSend.Item2.TimeSinceThis > Colony.SiegeModeAudioCooldown)
      {
        Colony.LastSends.RemoveSwapback(index--);
      }
      else
      {
        if (player == lastSend.Item1)
          return;
      }
    }
    Colony.LastSends.Add((player, ServerTimeStamp.Now));
    AudioManager.SendAudio(player, Colony.SiegeModeAudioClipName);
  }

  /// <summary>
  /// Chunks around every banner are loaded only when the first follower arrives, which is why the
  /// count is checked before the add. Score, threat and threat broadcast follow.
  /// </summary>
  public void RegisterNPC(NPCBase npc)
  {
    if (this.Followers.Count == 0)
    {
      for (int index = 0; index < this.Banners.Count; ++index)
        Colony.LoadAround(this.Banners[index]);
    }
    this.Followers.Add(npc);
    this.UpdateScore();
    this.ColonyGroup.RecalculateThreat();
    this.ColonyGroup.SendThreatLevelsToActiveOwners();
  }

  /// <summary>
  /// Same chunk loading as RegisterNPC but without score, threat or network updates.
  /// </summary>
  public void RegisterNPCOnLoad(NPCBase npc)
  {
    if (this.Followers.Count == 0)
    {
      for (int index = 0; index < this.Banners.Count; ++index)
        Colony.LoadAround(this.Banners.GetAt(index));
    }
    this.Followers.Add(npc);
  }

  /// <summary>
  /// Builds a box around the banner's chunk: min is pulled back by the loaded-chunks radius, and
  /// max is pushed out by radius plus CHUNK_SIZE. With radius 2 and a chunk size of 16, one axis
  /// spans c-2 to c+18. Only min.y is clamped, to 0, and nothing is queued when ChunkQueue is null.
  /// </summary>
  private static void LoadAround(BannerTracker.Banner banner)
  {
    Vector3Int bannerChunk = banner.Position.ToChunk();
    int loadedChunksRadius = ServerManager.ServerSettings.Banner.LoadedChunksRadius;
    Vector3Int min = bannerChunk - loadedChunksRadius;
    Vector3Int maxOrigin = bannerChunk;
    int radius = loadedChunksRadius;
    int chunkSize = TerrainGeneration2.TerrainGenerator2.CHUNK_SIZE;
    Vector3Int max = maxOrigin + (radius + chunkSize);
    min.y = System.Math.Max(0, min.y);
    ServerManager.ChunkQueue?.QueueBannerBox(min, max);
  }

  /// <summary>
  /// Unknown NPCs are ignored; otherwise threat, score and NPC data are refreshed, and the colony
  /// is announced dead if this was the last follower.
  /// </summary>
  public void RemoveNPC(NPCBase npc)
  {
    if (!this.Followers.Remove(npc))
      return;
    this.ColonyGroup.RecalculateThreat();
    this.ColonyGroup.SendThreatLevelsToActiveOwners();
    this.UpdateScore();
    this.SendNPCData();
    this.SendColonyDiedMessageIfEmpty();
  }

  /// <summary>
  /// Each connected player gets the sentence in their own last known locale, formatted with the
  /// colony name; the warning is logged once.
  /// </summary>
  private void SendColonyDiedMessageIfEmpty()
  {
    if (this.FollowerCount != 0)
      return;
    foreach (Player connectedPlayer in Players.ConnectedPlayers)
    {
      string sentence = Localization.GetSentence(connectedPlayer.LastKnownLocale, "chat.colonydied");
      string message = string.Format(sentence, this.Name);
      Chat.Send(connectedPlayer, message, EChatSendOptions.SendToEveryone);
    }
    Log.WriteWarning("Colony " + this.Name + " died");
  }

  /// <summary>
  /// Stops at the first failure and returns how many were added, so asking for 5 with beds free for
  /// 3 returns 3. The feedback player sees only the reason for the failure that stopped the loop.
  /// </summary>
  public int TryAddLaborer(Vector3Int bannerClosestToThis, int amount, Player chatFeedbackPlayer = null)
  {
    for (int index = 0; index < amount; ++index)
    {
      NPCBase madeNPC;
      if (!this.TryAddLaborer(bannerClosestToThis, out madeNPC, chatFeedbackPlayer))
        return index;
    }
    return amount;
  }

  /// <summary>
  /// The checks run in order: colonist cap, free bed, meal cost, closest banner. The meal cost is
  /// taken before the banner lookup, so a missing banner returns false after the meals were already
  /// spent.
  /// </summary>
  public bool TryAddLaborer(
    Vector3Int bannerClosestToThis,
    out NPCBase madeNPC,
    Player chatFeedbackPlayer = null)
  {
    madeNPC = null;
    if (this.Followers.Count >= this.ColonyGroup.ColonistCap)
    {
      if (chatFeedbackPlayer != null)
        Chat.Send(chatFeedbackPlayer, Localization.GetSentence(chatFeedbackPlayer.LastKnownLocale, "colonymanagement.recruitfailedcap"), EChatSendOptions.SendInConsole);
      return false;
    }
    // There must be more beds than followers: 10 beds with 10 followers fails.
    if (this.GetBedCount() <= this.Followers.Count)
    {
      if (chatFeedbackPlayer != null)
        Chat.Send(chatFeedbackPlayer, Localization.GetSentence(chatFeedbackPlayer.LastKnownLocale, "colonymanagement.recruitfailedbeds"), EChatSendOptions.SendInConsole);
      return false;
    }
    int freeNPCs = ServerManager.ServerSettings.NPCs.FreeNPCs;
    // The free allowance is counted across the whole group. With FreeNPCs 5 and a group sum of 5,
    // this recruit pays RecruitmentCost meals.
    if (this.ColonyGroup.FollowerCountSum >= freeNPCs)
    {
      int recruitmentCost = ServerManager.ServerSettings.NPCs.RecruitmentCost;
      if (!this.ColonyGroup.Stockpile.TryTakeMeal(recruitmentCost, ref this.Statistics))
      {
        if (chatFeedbackPlayer != null)
          Chat.Send(chatFeedbackPlayer, Localization.GetSentence(chatFeedbackPlayer.LastKnownLocale, "colonymanagement.recruitfailednomeals"), EChatSendOptions.SendInConsole);
        return false;
      }
    }
    BannerTracker.Banner closestBanner = this.GetClosestBanner(bannerClosestToThis);
    if (closestBanner == null)
      return false;
    madeNPC = this.AddLaborer(closestBanner.Position);
    return true;
  }

  /// <summary>
  /// Does no cap, bed or meal checks itself. It registers with the colony before the global
  /// tracker, so mod callbacks see a fully registered NPC.
  /// </summary>
  public NPCBase AddLaborer(Vector3Int position)
  {
    NPCBase npcBase = new NPCBase(this, position);
    this.RegisterNPC(npcBase);
    NPCTracker.Add(npcBase);
    ModLoader.Callbacks.OnNPCRecruited.Invoke(npcBase);
    this.SendNPCData();
    return npcBase;
  }

  public NPCBase FindLaborer() => this.FindLaborer(0);

  /// <summary>
  /// Zero-based: index 2 returns the third laborer, and null is returned when there are fewer.
  /// </summary>
  public NPCBase FindLaborer(int index)
  {
    for (int i = 0; i < this.Followers.Count; ++i)
    {
      if (this.Followers[i].NPCType.IsLaborer)
      {
        if (index > 0)
          --index;
        else
          return this.Followers[i];
      }
    }
    return null;
  }

  private void UpdateScore()
  {
    ref StructList<Player> owners = ref this.ColonyGroup.Owners;
    for (int index = 0; index < owners.Count; ++index)
      owners[index].UpdateScore();
  }

  /// <summary>
  /// A null argument gives false; otherwise only the ID values are compared.
  /// </summary>
  public bool Equals(Colony other)
  {
    return other is not null && this.ColonyID.Value == other.ColonyID.Value;
  }

  /// <summary>
  /// Orders by ColonyID.Value, consistent with Equals and GetHashCode.
  /// </summary>
  public int CompareTo(Colony other)
  {
    return this.ColonyID.Value.CompareTo(other.ColonyID.Value);
  }

  public override bool Equals(object obj) => this.Equals(obj as Colony);

  public override int GetHashCode() => this.ColonyID.Value.GetHashCode();

  /// <summary>
  /// Only the ID is set, so only the ID-based members (Equals, CompareTo, GetHashCode) work on a
  /// stub.
  /// </summary>
  public static Colony CreateStub(ColonyID ID) => new Colony()
  {
    ColonyID = ID
  };
}
