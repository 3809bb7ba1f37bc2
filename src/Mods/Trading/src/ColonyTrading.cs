/*
 * Runs colony-to-colony trade rules and science agreements on a timer. Each rule object sits in
 * both the sending colony's Rules list and the goal colony's list, and ThisColony marks which side
 * sends. Only the sending colony runs the rule on each tick, and only after the other side has
 * accepted it. On save, each colony writes only the rules it sends. On load, the incoming copies
 * are rebuilt by linking each rule into its goal colony's list once all colonies exist. A tick's
 * trading power is counted in stacks and spent across rules, starting from a random rule.
 */
using System;
using System.Collections.Generic;
using Chatting;
using static ModLoader;
using NetworkUI;
using NetworkUI.Items;
using Newtonsoft.Json.Linq;
using Welremex;
using static Players;
using Science;
using Items = NetworkUI.Items;

[ModLoader.ModManager]
public class ColonyTrading {

	/// <summary>
	/// Value-type wrapper for a rule identifier, compared by its uint Value so rule lookups by ID
	/// work the same in both colonies' lists.
	/// </summary>
	public struct RuleID : IEquatable<RuleID> {

		public uint Value;

		public RuleID(uint value) {
			this.Value = value;
		}

		public override bool Equals(object obj) {
			if (obj is RuleID) {
				RuleID other = (RuleID)obj;
				return this.Equals(other);
			}
			return false;
		}

		public bool Equals(RuleID other) {
			return this.Value == other.Value;
		}

		public override int GetHashCode() {
			return this.Value.GetHashCode();
		}

		public override string ToString() {
			return this.Value.ToString();
		}

		public static bool operator ==(RuleID left, RuleID right) {
			return left.Value == right.Value;
		}

		public static bool operator !=(RuleID left, RuleID right) {
			// Defined as the negation of the Value comparison, so it always agrees with the ==
			// operator.
			return left.Value == right.Value == false;
		}
	}

	/// <summary>
	/// Holds both outgoing rules (ThisColony == Owner) and incoming rules owned by another colony;
	/// the same instance appears in both colonies' lists.
	/// </summary>
	public List<IRule> Rules { get; }

	public ColonyGroup Owner { get; }

	/// <summary>
	/// Extra stacks queued by QueueExtraTradingPower; Update adds them to the base power once, then
	/// resets this to zero.
	/// </summary>
	public float ExtraTradingPower { get; set; }

	/// <summary>
	/// Trades made during the most recent Update tick; cleared at the start of each tick and read
	/// by GetRandomLastOutgoingTradeIndicator.
	/// </summary>
	public List<TradeAction> LastOutgoingTradeResults { get; set; }

	/// <summary>
	/// Hands out IDs from a process-wide counter; loading raises the counter above every loaded ID.
	/// </summary>
	public static RuleID GetUniqueRuleID() {
		return new RuleID(NextUniqueRuleID++);
	}

	public ColonyTrading(ColonyGroup owner) {
		this.Owner = owner;
		this.Rules = new List<IRule>();
		this.LastOutgoingTradeResults = new List<TradeAction>(0);
	}

	/// <summary>
	/// Each pass removes the rule at index 0, because RemoveRuleTwoWay finds the first rule with
	/// that ID. Removing it also takes it out of the partner colony's list. The loop ends when the
	/// list is empty.
	/// </summary>
	public void Clear() {
		while (this.Rules.Count > 0) {
			this.RemoveRuleTwoWay(this.Rules[0].RuleID);
		}
	}

	public IRule GetRule(RuleID ruleID) {
		for (int i = 0; i < this.Rules.Count; i++) {
			if (this.Rules[i].RuleID == ruleID) {
				return this.Rules[i];
			}
		}
		return null;
	}

	/// <summary>
	/// Marks the first rule with this ID as accepted, so Update may run it. An unknown ID is
	/// silently ignored.
	/// </summary>
	public void AcceptRule(RuleID ruleID) {
		for (int i = 0; i < this.Rules.Count; i++) {
			if (this.Rules[i].RuleID == ruleID) {
				this.Rules[i].Accept();
				return;
			}
		}
	}

	/// <summary>
	/// Power accumulates across calls until the next trading tick consumes it, e.g. two calls of
	/// 0.5 give one extra stack for that tick.
	/// </summary>
	public void QueueExtraTradingPower(float stacksToTrade) {
		this.ExtraTradingPower += stacksToTrade;
	}

	/// <summary>
	/// Rejected rules are dropped with no error. Accepted ones go into both lists so each side sees
	/// the rule in its menu.
	/// </summary>
	public void AddOutgoingRuleTwoWay(IRule rule) {
		if (!rule.CanBeAddedTo(this)) return;

		this.Rules.Add(rule);
		ServerManager.ColonyTracker.Get(rule.GoalColonyGroupID).Trading.Rules.Add(rule);
	}

	/// <summary>
	/// If this colony is the receiving side, the rule is removed from the sender's list. If this
	/// colony is the sender, it is removed from the goal colony's list. The goal-equals-owner check
	/// keeps a self-targeted rule from being removed twice from this one list.
	/// </summary>
	public void RemoveRuleTwoWay(RuleID ruleID) {
		for (int i = 0; i < this.Rules.Count; i++) {
			IRule rule = this.Rules[i];
			if (rule.RuleID != ruleID) continue;
			if (rule.ThisColony != this.Owner) {
				rule.ThisColony.Trading.Rules.Remove(rule);
			} else {
				ColonyGroup otherColony = ServerManager.ColonyTracker.Get(rule.GoalColonyGroupID);
				if (otherColony != this.Owner) {
					otherColony.Trading.Rules.Remove(rule);
				}
			}
			this.Rules.RemoveAt(i);
			return;
		}
	}

	/// <summary>
	/// Same as RemoveRuleTwoWay, but uses TryGet for the goal colony, so a goal colony no longer
	/// tracked does not stop the local removal. Update uses this variant.
	/// </summary>
	public void RemoveRuleTwoWayAlreadyLocked(RuleID ruleID) {
		for (int i = 0; i < this.Rules.Count; i++) {
			IRule rule = this.Rules[i];
			if (rule.RuleID != ruleID) continue;
			if (rule.ThisColony != this.Owner) {
				rule.ThisColony.Trading.Rules.Remove(rule);
			} else {
				ColonyGroup otherColony;
				if(ServerManager.ColonyTracker.TryGet(rule.GoalColonyGroupID, out otherColony) && otherColony != this.Owner) {
					otherColony.Trading.Rules.Remove(rule);
				}
			}
			this.Rules.RemoveAt(i);
			return;
		}
	}

	/// <summary>
	/// Reports idle when nothing was traded this tick. Otherwise it picks one random trade from the
	/// last tick and shows that item type.
	/// </summary>
	public Shared.IndicatorState GetRandomLastOutgoingTradeIndicator(float cooldown, out bool isIdle) {
		if (this.LastOutgoingTradeResults.Count == 0) {
			isIdle = true;
			return Shared.IndicatorState.NewIdleIndicator(cooldown);
		} else {
			isIdle = false;
			TradeAction tradeAction = this.LastOutgoingTradeResults[Welremex.Random.Next(0, this.LastOutgoingTradeResults.Count)];
			return Shared.IndicatorState.NewItemIndicator(cooldown, tradeAction.TradedItems.Type);
		}
	}

	/// <summary>
	/// Runs on every server update but only does work once the cooldown timestamp has passed. It
	/// sets the next timestamp before trading.
	/// </summary>
	[ModCallback(EModCallbackType.OnUpdate, "dotrading")]
	static void Update() {
		if (!TradingNextUpdate.IsPassed) return;
		ServerManager.ServerSettingsData.ColonySettings colonySettings = ServerManager.ServerSettings.Colony;
		TradingNextUpdate = ServerTimeStamp.Now.Add(colonySettings.TradingCooldownMS);
		// Power per tick in stacks: stacks per second times cooldown in seconds. For example, 1
		// stack/s with a 2000 ms cooldown gives 2 stacks for each colony.
		float baseTradingPower = colonySettings.TradingBaseStacksPerSecond * colonySettings.TradingCooldownMS * 0.001f; //kind of cheating to not iterate the transform matrix math

		ColonyTracker tracker = ServerManager.ColonyTracker;
		if (tracker == null) {
			return;
		}

		Welremex.Collections.Hashmap<ColonyGroupID, ColonyGroup>.ValueEnumerator colonies = tracker.ColonyGroupsByID.GetValueEnumerator();
		while (colonies.MoveNext()) {
			ColonyGroup colony = colonies.Current;
			try {
				ColonyTrading trading = colony.Trading;
				// Base power is the same for every colony. Queued extra power is consumed here and
				// reset, even if no rule can spend it.
				float tradingPower = baseTradingPower + trading.ExtraTradingPower;
				trading.LastOutgoingTradeResults.Clear();
				trading.ExtraTradingPower = 0.0f;
				List<IRule> tradePrioritizationList = trading.Rules;
				// Created only when a rule asks for removal. Removals are deferred until after the
				// loop, so indices stay valid while iterating.
				List<RuleID> rulesToRemove = null;
				//randomize to fairly spend trading stacks, and run only once to reduce the chance of endless looping
				int randomStartIndex = Welremex.Random.Next(0, tradePrioritizationList.Count);
				for (int i = 0; i < tradePrioritizationList.Count; i++) {
					// The index wraps around. For example, with 4 rules and a start of 2, rules
					// run in the order 2, 3, 0, 1, each at most once per tick.
					IRule currentRule = tradePrioritizationList[(i + randomStartIndex) % tradePrioritizationList.Count];
					// A rule whose ThisColony is another colony is that colony's outgoing rule, so
					// it is run from that colony's own pass instead.
					if (currentRule.ThisColony != colony || currentRule.IsAccepted == false)
						continue; //reverse rules and not accepted rules are ignored

					switch (currentRule.TryExecute(ref tradingPower)) {
						case ERuleReturnValue.RemoveRule:
							(rulesToRemove ?? (rulesToRemove = new List<RuleID>())).Add(currentRule.RuleID);
							break;
						case ERuleReturnValue.Traded:
							break;
					}

					// Stops once the tick's stacks are spent. A science agreement sets power to
					// zero when it trades, which ends this colony's turn.
					if (tradingPower <= 0.0f) break;
				}
				if (rulesToRemove != null) {
					for (int i = 0; i < rulesToRemove.Count; i++) {
						trading.RemoveRuleTwoWayAlreadyLocked(rulesToRemove[i]);
					}
				}
			} catch (Exception exception) {
				Log.WriteException(string.Format("Exception executing trade rules of colonyID {0}:", colony.ColonyGroupID), exception);
			}
		}
	}

	/// <summary>
	/// Runs after colonies load. Saved data holds only outgoing rules, so this adds each one to its
	/// goal colony's list to rebuild the two-way links.
	/// </summary>
	[ModCallback(EModCallbackType.AfterItemTypesDefined, "trading.doublelinkrules"), ModCallbackDependsOn("welremex.server.endloadcolonies")]
	static void LoadColonies() {
		ColonyTracker tracker = ServerManager.ColonyTracker;
		Welremex.Collections.Hashmap<ColonyGroupID, ColonyGroup>.ValueEnumerator colonies = tracker.ColonyGroupsByID.GetValueEnumerator();
		while (colonies.MoveNext()) {
			ColonyGroup colony = colonies.Current;
			try {
				List<IRule> allRules = colony.Trading.Rules;
				// Iterates backwards so RemoveAt does not shift rules that have not been visited
				// yet.
				for (int i = allRules.Count - 1; i >= 0; i--) {
					IRule rule = allRules[i];
					if (rule.ThisColony != colony)
						continue;
					ColonyGroupID otherColonyID = rule.GoalColonyGroupID;
					ColonyGroup otherColony;
					if (tracker.TryGet(otherColonyID, out otherColony)) {
						otherColony.Trading.Rules.Add(rule);
					} else {
						// The goal colony no longer exists, so the outgoing rule is dropped from
						// the sender as well.
						allRules.RemoveAt(i);
					}
				}
			} catch (Exception exception) {
				Log.WriteException(string.Format("Exception spreading trade rules of colonyID {0}:", colony.ColonyGroupID), exception);
			}
		}
	}

	class Callbacks : ModLoaderInterfaces.IOnLoadingColonyGroup, ModLoaderInterfaces.IModCallbackConsumer, ModLoaderInterfaces.IOnSavingColonyGroup {

		[ModLoader.ModCallback("load_trade")]
		public void OnLoadingColonyGroup(ColonyGroup colony, JObject json) {
			JObject tradingRoot;
			if (json.TryGetValue("trading", out tradingRoot)) {
				ColonyTrading trading = colony.Trading;
				// Only format version 0 is read; data with any other version is skipped entirely.
				if (tradingRoot.Value<int>("v") != 0) return;
				JArray ruleRoot;
				if (tradingRoot.TryGetValue("rules", out ruleRoot)) {
					foreach (JObject ruleNode in ruleRoot.Children<JObject>()) {
						Rule newRule;
						// Rules of Modded type, and nodes without a ruleType, are not restored.
						if (Rule.TryCreateNewFromJSON(colony, ruleNode, out newRule)) {
							trading.Rules.Add(newRule);
						}
					}
				}
				JArray agreementsRoot;
				if (tradingRoot.TryGetValue("agreements", out agreementsRoot)) {
					foreach (JObject agreementNode in agreementsRoot.Children<JObject>()) {
						trading.Rules.Add(ScienceAgreement.CreateNewFromJSON(colony, agreementNode));
					}
				}
				// Every loaded rule got a fresh ID from GetUniqueRuleID. This keeps the global
				// counter above the highest ID in this colony and never lowers it.
				uint maxRuleID = 0;
				for (int i = 0; i < trading.Rules.Count; i++) {
					RuleID ruleID = trading.Rules[i].RuleID;
					maxRuleID = ruleID.Value > maxRuleID ? ruleID.Value : maxRuleID;
				}
				ColonyTrading.NextUniqueRuleID = Welremex.Math.Max(maxRuleID + 1, ColonyTrading.NextUniqueRuleID);
			}
		}

		[ModLoader.ModCallback("save_trade")]
		public void OnSavingColonyGroup(ColonyGroup colony, JObject json) {
			List<IRule> allRules = colony.Trading.Rules;
			// Colonies with no rules write nothing, leaving any previous "trading" key untouched.
			if (allRules.Count > 0) {
				bool hasOutgoingRule = false;
				JObject tradingRoot = new JObject() {
					{"v", 0 }
				};
				for (int i = 0; i < allRules.Count; i++) {
					// Only outgoing rules are written; incoming copies are rebuilt by LoadColonies
					// from the sender's save. A rule that throws is logged and left out, while the
					// rest are still saved.
					if (allRules[i].ThisColony == colony) {
						try {
							hasOutgoingRule = true;
							allRules[i].ToJSON(tradingRoot);
						} catch (Exception exception) {
							Log.WriteException(string.Format("Exception saving trade rule for colony {0}, RuleID {1};", colony.Name, allRules[i].RuleID), exception);
						}
					}
				}
				// When every rule is incoming, no trading object is written for this colony.
				if (hasOutgoingRule) {
					json["trading"] = tradingRoot;
				}
			}
		}
	}

	/// <summary>
	/// One completed transfer, recorded for the sending colony's trade indicator.
	/// </summary>
	public struct TradeAction {

		public ColonyGroupID GoalColonyID;
		public InventoryItem TradedItems;

		public TradeAction(ColonyGroupID goalID, InventoryItem traded) {
			this.GoalColonyID = goalID;
			this.TradedItems = traded;
		}
	}

	/// <summary>
	/// Rule that copies completed research from ThisColony to the goal colony, one researchable per
	/// successful run.
	/// </summary>
	public class ScienceAgreement : IRule {

		ColonyGroup thisColony;

		public ColonyGroup ThisColony { get { return this.thisColony; } private set { this.thisColony = value; } }

		ColonyGroupID goalColonyGroupID;

		public ColonyGroupID GoalColonyGroupID { get { return this.goalColonyGroupID; } private set { this.goalColonyGroupID = value; } }

		bool isAccepted;
		public bool IsAccepted { get { return this.isAccepted; } private set { this.isAccepted = value; } }

		RuleID ruleID;

		public RuleID RuleID { get { return this.ruleID; } private set { this.ruleID = value; } }

		public ColonyGroup GoalColonyGroup {
			get {
				return ServerManager.ColonyTracker.Get(this.GoalColonyGroupID);
			}
		}

		/// <summary>
		/// Refuses a second agreement between the same pair in the same direction, in the given
		/// colony's list.
		/// </summary>
		public bool CanBeAddedTo(ColonyTrading trader) {
			for (int i = 0; i < trader.Rules.Count; i++) {
				ScienceAgreement sciRule = trader.Rules[i] as ScienceAgreement;
				if (sciRule != null && sciRule.ThisColony == this.ThisColony && sciRule.GoalColonyGroupID == this.GoalColonyGroupID) {
					return false;
				}
			}
			return true;
		}

		public void Accept() {
			this.IsAccepted = true;
		}

		enum EState : byte {
			Available,
			Unavailable,
			Done
		}

		/// <summary>
		/// Memo of each researchable key's state in the target, shared by all agreements. It is
		/// cleared at the start of every Execute call.
		/// </summary>
		static Dictionary<string, EState> ExecuteState = new Dictionary<string, EState>();

		/// <summary>
		/// When either colony's science data is missing, it returns RemoveRule. On success it
		/// empties the trade power, so the rest of this colony's rules wait until the next tick.
		/// </summary>
		public ERuleReturnValue TryExecute(ref float tradePower) {
			if (!this.IsAccepted) return ERuleReturnValue.DidNothing;
			ColonyScienceState thisState = this.ThisColony?.ScienceData;
			ColonyScienceState targetState = ServerManager.ColonyTracker.Get(this.GoalColonyGroupID)?.ScienceData;
			if (thisState == null || targetState == null) {
				return ERuleReturnValue.RemoveRule;
			}

			if (this.Execute(thisState, targetState)) {
				tradePower = 0;
				return ERuleReturnValue.Traded;
			}
			return ERuleReturnValue.DidNothing;
		}

		/// <summary>
		/// Repeats single transfers until none remain available, completing everything the target
		/// can receive at once.
		/// </summary>
		public void ExecuteMax(ColonyScienceState thisState, ColonyScienceState targetState) {
			while (this.Execute(thisState, targetState)) { }
		}

		/// <summary>
		/// Scans researchables in order and transfers the first one this colony has completed that
		/// the target can take. It returns false when none qualify.
		/// </summary>
		public bool Execute(ColonyScienceState thisState, ColonyScienceState targetState) {
			ExecuteState.Clear();
			foreach (IResearchable toResearch in ServerManager.ScienceManager.Researchables) {
				if (thisState.CompletedScience.Contains(toResearch.AssignedKey) && IsAvailableInTarget(toResearch) == EState.Available) {
					targetState.CompleteReseach(toResearch, EResearchCompletionReason.Trade, true);
					return true;
				}
			}
			// Local recursive check. A researchable is Done if the target has completed it, and
			// Unavailable if the target's mask hides it or any dependency is not Done. Otherwise
			// it is Available. Results are memoized per key for this Execute call.
			EState IsAvailableInTarget(IResearchable res) {
				string key = res.GetKey();
				EState state;
				if (ExecuteState.TryGetValue(key, out state)) {
					return state;
				}
				if (targetState.CompletedScience.Contains(res.AssignedKey)) {
					ExecuteState[key] = state = EState.Done;
					return state;
				}
				if (!targetState.ScienceMask.GetAvailable(res.AssignedKey)) {
					ExecuteState[key] = state = EState.Unavailable;
					return state;
				}
				if (res.TryGetCondition(out ScienceDependenciesCondition dependencyCondition)) {
					for (int i = 0; i < dependencyCondition.Dependencies.Count; i++) {
						string depKey = dependencyCondition.Dependencies[i];
						IResearchable dep = ServerManager.ScienceManager.GetResearch(depKey);
						// A missing dependency makes the researchable Unavailable and logs a
						// warning. This result is not memoized, so the warning can repeat within
						// one call.
						if (dep == null) {
							Log.WriteWarning("Science " + key + " depends on " + depKey + " which can't be found");
							return EState.Unavailable;
						}
						EState depState = IsAvailableInTarget(dep);
						// Dependencies must already be completed in the target, not merely
						// available, so prerequisites transfer on earlier runs first.
						if (depState != EState.Done) {
							ExecuteState[key] = state = EState.Unavailable;
							return state;
						}
					}
				}
				ExecuteState[key] = state = EState.Available;
				return state;
			}
			return false;
		}

		/// <summary>
		/// Appends to an "agreements" array, creating it on the first agreement, so several
		/// agreements share one array.
		/// </summary>
		public void ToJSON(JObject tradingRoot) {
			JObject ruleRoot = new JObject() {
			{ "goalID", this.GoalColonyGroupID.Value},
			{ "isAccepted", this.IsAccepted},
			};
			JArray agreementRoot;
			if (!tradingRoot.TryGetValue("agreements", out agreementRoot)) {
				agreementRoot = new JArray();
				tradingRoot["agreements"] = agreementRoot;
			}
			agreementRoot.Add(ruleRoot);
		}

		/// <summary>
		/// The saved ID is not read; a fresh ID is assigned on every load.
		/// </summary>
		public static ScienceAgreement CreateNewFromJSON(ColonyGroup thisColony, JObject node) {
			return new ScienceAgreement() {
				GoalColonyGroupID = new ColonyGroupID(node.Value<int>("goalID")),
				IsAccepted = node.Value<bool>("isAccepted"),
				RuleID = ColonyTrading.GetUniqueRuleID(),
				ThisColony = thisColony
			};
		}

		/// <summary>
		/// New agreements start unaccepted, so the goal colony must accept before Update runs them.
		/// </summary>
		public static ScienceAgreement CreateNew(ColonyGroup thisColony, ColonyGroup goalColony) {
			return new ScienceAgreement() {
				ThisColony = thisColony,
				GoalColonyGroupID = goalColony.ColonyGroupID,
				RuleID = ColonyTrading.GetUniqueRuleID(),
			};
		}

		/// <summary>
		/// Adds one menu row. Both sides see the description and a remove button. An unaccepted
		/// agreement shows "pending" to the sender and an accept button to the receiver. Button
		/// events carry the rule ID and the viewing colony's main colony ID.
		/// </summary>
		public void SpawnNetworkMenu(ColonyGroup colony, Players.Player requester, Table table) {
			string description;
			if (colony == this.ThisColony) {
				description = Localization.GetSentence(requester.LastKnownLocale, "colonymanagement.science.outgoingdescription2");
			} else {
				description = Localization.GetSentence(requester.LastKnownLocale, "colonymanagement.science.incomingdescription2");
			}
			IItem label = new Items.Label(new LabelData(description, ELabelAlignment.Default, 16, LabelData.ELocalizationType.None), -1, 0f, 0f);

			IItem availableLabel;
			if (this.IsAccepted) {
				availableLabel = new Items.Label(new LabelData("colonymanagement.diplomacy.ruleactive", ELabelAlignment.MiddleCenter, 16, LabelData.ELocalizationType.Sentence), -1, 0f, 9.6f);
			} else if (colony == this.ThisColony) {
				availableLabel = new Items.Label(new LabelData("colonymanagement.diplomacy.rulepending", ELabelAlignment.MiddleCenter, 16, LabelData.ELocalizationType.Sentence), -1, 0f, 9.6f);
			} else {
				availableLabel = new Items.ButtonCallback("colonymanagement.science.acceptpending", new LabelData("colonymanagement.diplomacy.ruleaccept"), -1, 30, Items.ButtonCallback.EOnClickActions.RaiseEvent, new JObject() {
					{ "ruleID", this.RuleID.Value },
					{ "colonyID", colony.MainColonyID.Value}
				}, 0f, 7.5f, true);
			}

			IItem removeButton = new Items.ButtonCallback("colonymanagement.science.cancel", new LabelData("colonymanagement.diplomacy.ruleremove"), -1, 30, Items.ButtonCallback.EOnClickActions.RaiseEvent, new JObject() {
				{ "ruleID", this.RuleID.Value },
				{ "colonyID", colony.MainColonyID.Value}
			}, 0f, 7.5f, true);
			IItem entireRow = new HorizontalRow(new List<(IItem, int)> { (label, 362), (availableLabel, 75), (removeButton, 75) }, -1, 0f, 0f, 4f);
			entireRow = new Items.BackgroundColor(entireRow, -1, 20, 0f, 0f, 4f, 4f, Table.ITEM_BG_COLOR);
			table.Rows.Add(entireRow);
		}
	}

	/// <summary>
	/// Item trade rule that moves stock from ThisColony to the goal colony while the sender holds
	/// more than ThisThreshold and the goal holds less than GoalThreshold.
	/// </summary>
	public class Rule : IRule {
		ColonyGroup thisColony;

		public ColonyGroup ThisColony { get { return this.thisColony; } private set { this.thisColony = value; } }

		ColonyGroupID goalColonyGroupID;

		public ColonyGroupID GoalColonyGroupID { get { return this.goalColonyGroupID; } private set { this.goalColonyGroupID = value; } }

		bool isAccepted;
		public bool IsAccepted { get { return this.isAccepted; } private set { this.isAccepted = value; } }

		ERuleType ruleType;

		public ERuleType RuleType { get { return this.ruleType; } private set { this.ruleType = value; } }

		RuleID ruleID;

		public RuleID RuleID { get { return this.ruleID; } private set { this.ruleID = value; } }

		public ushort ItemType { get; set; }
		public int ThisThreshold { get; set; }
		public int GoalThreshold { get; set; }
		/// <summary>
		/// Amount still allowed to be sent; values of 1,000,000,000 or more are treated as
		/// unlimited and never decremented.
		/// </summary>
		public int TradedAmountLeft { get; set; }

		public ColonyGroup GoalColonyGroup {
			get {
				return ServerManager.ColonyTracker.Get(this.GoalColonyGroupID);
			}
		}

		/// <summary>
		/// Always allowed, so one pair may have several item rules.
		/// </summary>
		public bool CanBeAddedTo(ColonyTrading existingRules) {
			return true;
		}

		public void Accept() {
			this.IsAccepted = true;
		}

		/// <summary>
		/// Clears acceptance so the other side has to accept the edited terms again.
		/// </summary>
		public void ResetAcceptOnEdit() {
			this.IsAccepted = false;
		}

		public string GetItemTypeName(string locale) {
			return Localization.GetType(locale, ItemTypes.GetType(this.ItemType));
		}

		public void ToJSON(JObject tradingRoot) {
			JObject ruleRoot = new JObject() {
				{ "goalID", this.GoalColonyGroupID.Value},
				{ "itemType", this.ItemType},
				{ "thisThreshold", this.ThisThreshold},
				{ "isAccepted", this.IsAccepted},
				{ "ruleType", (int)this.RuleType},
				{ "goalThreshold", this.GoalThreshold},
				{ "tradedLeft", this.TradedAmountLeft}
			};
			JArray ruleArrayRoot;
			if (!tradingRoot.TryGetValue("rules", out ruleArrayRoot)) {
				ruleArrayRoot = new JArray();
				tradingRoot["rules"] = ruleArrayRoot;
			}
			ruleArrayRoot.Add(ruleRoot);
		}

		public ERuleReturnValue TryExecute(ref float tradePower) {
			// Only the threshold rule type trades; other types stay in the list without doing
			// anything.
			if (this.RuleType != ERuleType.TradeIfThisThreshold) return ERuleReturnValue.DidNothing;
			if (this.TradedAmountLeft <= 0) {
				return ERuleReturnValue.RemoveRule;
			}
			Stockpile origin = this.ThisColony.Stockpile;
			int maxExportable = origin.AmountContained(this.ItemType);
			if (maxExportable <= this.ThisThreshold) {
				return ERuleReturnValue.DidNothing;
			}
			ColonyGroup otherColony;
			// A missing goal colony only skips the trade. Its removal is left to the load-time
			// linking and the AlreadyLocked removal path.
			if (!ServerManager.ColonyTracker.TryGet(this.GoalColonyGroupID, out otherColony)) { //colony removed
				return ERuleReturnValue.DidNothing;
			}
			int currentAmountInTarget = otherColony.Stockpile.AmountContained(this.ItemType);
			if (currentAmountInTarget >= this.GoalThreshold) {
				return ERuleReturnValue.DidNothing;
			}

			int stackSize = ItemTypes.GetType(this.ItemType).MaxStackSize;
			// Turns stacks into items, rounding up. For example, 0.5 power with a stack size of
			// 300 gives 150, and 0.001 power gives 1.
			int toSend = (int)(tradePower * stackSize + 0.9999f);
			// Caps the amount by the sender's surplus, the goal's shortfall and the remaining
			// limit. For example, a stock of 500 with a threshold of 200 gives 300, and a goal at
			// 950 of 1000 gives 50. The rule sends 50 items and spends 50/300 of a stack.
			toSend = System.Math.Min(toSend, maxExportable - this.ThisThreshold);
			toSend = System.Math.Min(toSend, this.GoalThreshold - currentAmountInTarget);
			toSend = System.Math.Min(toSend, this.TradedAmountLeft);
			if (toSend == 0) {
				return ERuleReturnValue.DidNothing;
			}
			InventoryItem item = new InventoryItem(this.ItemType, toSend);
			// Only if removal from the sender succeeds is the item added to the goal, so no items
			// are created when the stock cannot cover it.
			if (origin.TryRemove(item)) {
				otherColony.Stockpile.Add(item);
				tradePower -= ((float)toSend / stackSize);
				this.ThisColony.Trading.LastOutgoingTradeResults.Add(new TradeAction(this.GoalColonyGroupID, item));
				this.ThisColony.RecordOutboundTrade(item);
				otherColony.RecordInboundTrade(item);
				if (this.TradedAmountLeft < 1000000000) { //bit of a hack to implement max infinite (or at least ~1,000,000,000 per rule per cooldown), but at saving this is converted back
					this.TradedAmountLeft -= toSend;
					// Once the limit is used up, both colonies' owners get an English message and
					// the rule reports RemoveRule so Update deletes it on both sides.
					if (this.TradedAmountLeft <= 0) {
						Chat.Send(this.ThisColony.Owners, "Trade involving " + this.GetItemTypeName("en-US") + " with " + otherColony.Name + " completed.", EChatSendOptions.ToChatLog | EChatSendOptions.ToLocalPlayerLog);
						Chat.Send(otherColony.Owners, "Trade involving " + this.GetItemTypeName("en-US") + " with " + this.ThisColony.Name + " completed.", EChatSendOptions.ToChatLog | EChatSendOptions.ToLocalPlayerLog);
						return ERuleReturnValue.RemoveRule;
					}
				}
				return ERuleReturnValue.Traded;
			}
			return ERuleReturnValue.DidNothing;
		}

		public void SpawnNetworkMenu(ColonyGroup colony, Players.Player requester, Table table) {
			string description;
			if (colony == this.ThisColony) {
				description = string.Format(Localization.GetSentence(requester.LastKnownLocale, "colonymanagement.trading.ruleoutgoingdescr2"), this.GetItemTypeName(requester.LastKnownLocale), this.ThisThreshold, this.GoalThreshold);
			} else {
				description = string.Format(Localization.GetSentence(requester.LastKnownLocale, "colonymanagement.trading.ruleincomingdescr2"), this.GetItemTypeName(requester.LastKnownLocale), this.ThisThreshold, this.GoalThreshold);
			}
			// The limit is shown only when it is finite.
			if (this.TradedAmountLeft < 1000000000) { //bit of a hack to implement max infinite (or at least ~1,000,000,000 per rule per cooldown), but at saving this is converted back
				description += string.Format(Localization.GetSentence(requester.LastKnownLocale, "colonymanagement.trading.ruledescriptionlimit"), this.TradedAmountLeft);
			}
			IItem itemIcon = new Items.ItemIcon(this.ItemType, 40);
			IItem label = new Items.Label(new LabelData(description, ELabelAlignment.Default, 16, LabelData.ELocalizationType.None), -1, 0f, 0f);

			IItem availableLabel;
			// Accepted rules get an edit button in place of a status label. Unaccepted rules show
			// "pending" to the sender and an accept button to the receiver.
			if (this.IsAccepted) {
				availableLabel = new Items.ButtonCallback("colonymanagement.diplomacy.ruleedit", new LabelData("colonymanagement.diplomacy.ruleedit", ELabelAlignment.Default, 16), -1, 30, Items.ButtonCallback.EOnClickActions.RaiseEvent, new JObject() {
					{ "ruleID", this.RuleID.Value },
					{ "colonyID", colony.MainColonyID.Value}
				}, 0f, 7.5f, true);
			} else if (colony == this.ThisColony) {
				availableLabel = new Items.Label(new LabelData("colonymanagement.diplomacy.rulepending", ELabelAlignment.MiddleCenter, 16, LabelData.ELocalizationType.Sentence), -1, 0f, 9.6f);
			} else {
				availableLabel = new Items.ButtonCallback("colonymanagement.acceptpendingrule", new LabelData("colonymanagement.diplomacy.ruleaccept"), -1, 30, Items.ButtonCallback.EOnClickActions.RaiseEvent, new JObject() {
					{ "ruleID", this.RuleID.Value },
					{ "colonyID", colony.MainColonyID.Value}
				}, 0f, 7.5f, true);
			}

			IItem removeButton = new Items.ButtonCallback("colonymanagement.removerule", new LabelData("colonymanagement.diplomacy.ruleremove"), -1, 30, Items.ButtonCallback.EOnClickActions.RaiseEvent, new JObject() {
				{ "ruleID", this.RuleID.Value },
				{ "colonyID", colony.MainColonyID.Value}
			}, 0f, 7.5f, true);
			IItem entireRow = new HorizontalRow(new List<(IItem, int)> { (itemIcon, 48), (label, 362), (availableLabel, 75), (removeButton, 75) }, -1, 0f, 0f, 4f);
			entireRow = new Items.BackgroundColor(entireRow, -1, 20, 0f, 0f, 4f, 4f, Table.ITEM_BG_COLOR);
			table.Rows.Add(entireRow);
		}

		/// <summary>
		/// Missing goalThreshold defaults to 1000, and a missing tradedLeft defaults to
		/// 1,000,000,000, which counts as unlimited. The rule gets a fresh ID rather than a saved
		/// one.
		/// </summary>
		public static bool TryCreateNewFromJSON(ColonyGroup thisColony, JObject node, out Rule rule) {
			JValue ruleTypeJV;
			if (node.TryGetValue("ruleType", out ruleTypeJV)) {
				ERuleType ruleType = (ERuleType)ruleTypeJV.Value<int>();
				if (ruleType != ERuleType.Modded) {
					rule = new Rule() {
						GoalColonyGroupID = new ColonyGroupID(node.Value<int>("goalID")),
						IsAccepted = node.Value<bool>("isAccepted"),
						ItemType = node.Value<ushort>("itemType"),
						RuleType = ruleType,
						ThisColony = thisColony,
						ThisThreshold = node.Value<int>("thisThreshold"),
						GoalThreshold = node.GetAsOrDefault("goalThreshold", 1000),
						TradedAmountLeft = node.GetAsOrDefault("tradedLeft", (int)1e9),
						RuleID = ColonyTrading.GetUniqueRuleID(),
					};
					return true;
				}
			}
			rule = null;
			return false;
		}

		/// <summary>
		/// New rules start unaccepted, so the goal colony must accept before Update executes them.
		/// </summary>
		public static Rule CreateNew(ColonyGroup thisColony, ColonyGroupID goalColonyID, ushort itemType, int thisThreshold, int goalThreshold, int maxTraded) {
			return new Rule() {
				ThisColony = thisColony,
				GoalColonyGroupID = goalColonyID,
				RuleType = ERuleType.TradeIfThisThreshold,
				RuleID = ColonyTrading.GetUniqueRuleID(),

				ItemType = itemType,
				ThisThreshold = thisThreshold,
				GoalThreshold = goalThreshold,
				TradedAmountLeft = maxTraded,
			};
		}

		public enum ERuleType {
			None,
			TradeIfThisThreshold,
			Modded,
		}
	}

	/// <summary>
	/// Update acts only on RemoveRule; Traded and DidNothing both just move on to the next rule.
	/// </summary>
	public enum ERuleReturnValue {
		RemoveRule,
		Traded,
		DidNothing
	}

	/// <summary>
	/// Contract shared by item rules and science agreements. One instance is held by both colonies,
	/// with ThisColony as the side that runs and saves it.
	/// </summary>
	public interface IRule {

		bool CanBeAddedTo(ColonyTrading trader);

		bool IsAccepted { get; }
		RuleID RuleID { get; }
		ColonyGroup ThisColony { get; }
		ColonyGroupID GoalColonyGroupID { get; }

		void Accept();

		/// <summary>
		/// Implementations read the remaining power in stacks and lower it by what they spend.
		/// Update stops a colony's pass once it reaches zero or below.
		/// </summary>
		ERuleReturnValue TryExecute(ref float tradePower);

		void ToJSON(JObject tradingRoot);

		void SpawnNetworkMenu(ColonyGroup colony, Players.Player requester, Table table);
	}

	/// <summary>
	/// Global rule ID counter, raised on load to stay above loaded IDs.
	/// </summary>
	static uint NextUniqueRuleID;
	/// <summary>
	/// Earliest time the next trading tick may run; Update moves it forward by the configured
	/// cooldown.
	/// </summary>
	static ServerTimeStamp TradingNextUpdate;
}
