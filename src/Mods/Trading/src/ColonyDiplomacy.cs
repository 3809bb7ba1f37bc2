/*
 * Builds the colony diplomacy menu and handles its buttons. Construct lists the group's trading
 * rules and adds input fields for a new or edited trade rule. It also adds one row per other
 * colony group, with buttons to propose a trade rule or a science agreement. OnButton accepts only
 * the listed button IDs and checks that the player owns the payload's colony. It then applies the
 * action, rebuilds the menu through the same construct callback and sends it again. TryReadRule
 * turns the text fields into rule values.
 */
using System.Collections.Generic;
using static ModLoader;
using NetworkUI;
using NetworkUI.Items;
using Newtonsoft.Json.Linq;

[ModLoader.ModManager]
public class ColonyDiplomacy {
	const string PROPOSE_RULE = "colonymanagement.diplomacy.proposerule";
	const string PROPOSE_SCIENCE = "colonymanagement.diplomacy.proposescience";
	const string SAVE_RULE = "colonymanagement.diplomacy.rulesave";
	/// <summary>
	/// These keys serve as menu storage keys, input identifiers and label suffixes.
	/// </summary>
	static readonly string[] Fields = { "itemtype", "thisthreshold", "goalthreshold", "maxtraded" };

	[ModCallback(EModCallbackType.OnConstructDiplomacyUI, "welremex.diplomacy.construct")]
	static void Construct(Players.Player player, NetworkMenu menu, Colony colony) {
		ColonyGroup group = colony.ColonyGroup;
		Table table = new Table(600, 300);
		table.Rows = new List<IItem>();
		for (int i = 0; i < group.Trading.Rules.Count; i++) {
			group.Trading.Rules[i].SpawnNetworkMenu(group, player, table);
		}
		menu.Items.Add(table);
		// Empty storage means a fresh menu, so defaults are filled in; a menu reopened through
		// rule edit arrives with the rule's values instead.
		if (menu.LocalStorage.Count == 0) {
			menu.LocalStorage["itemtype"] = "";
			menu.LocalStorage["thisthreshold"] = "0";
			menu.LocalStorage["goalthreshold"] = "1000";
			menu.LocalStorage["maxtraded"] = "1000000000";
		}
		for (int i = 0; i < Fields.Length; i++) {
			menu.Items.Add(new HorizontalRow(new List<(IItem, int)> {
				(new Label("colonymanagement.diplomacy." + Fields[i]), 200),
				(new InputField { UniqueIdentifier = Fields[i] }, 200)
			}));
		}
		// ruleID is in storage only when the menu was opened through rule edit, so only that menu
		// shows the save button.
		if (menu.LocalStorage.TryGetValue("ruleID", out JToken ruleID)) {
			menu.Items.Add(new ButtonCallback(SAVE_RULE, new LabelData(SAVE_RULE), -1, 30, ButtonCallback.EOnClickActions.None, new JObject { { "colonyID", group.MainColonyID.Value }, { "ruleID", ruleID } }));
		}
		Welremex.Collections.Hashmap<ColonyGroupID, ColonyGroup>.ValueEnumerator groups = ServerManager.ColonyTracker.ColonyGroupsByID.GetValueEnumerator();
		while (groups.MoveNext()) {
			ColonyGroup other = groups.Current;
			if (other == group) continue;
			// Both propose buttons carry the same payload: this group's main colony ID and the
			// target group's ID.
			JObject payload = new JObject { { "colonyID", group.MainColonyID.Value }, { "goalID", other.ColonyGroupID.Value } };
			menu.Items.Add(new HorizontalRow(new List<(IItem, int)> {
				(new Label(new LabelData(other.Name, ELabelAlignment.Default, 16, LabelData.ELocalizationType.None)), 200),
				(new ButtonCallback(PROPOSE_RULE, new LabelData(PROPOSE_RULE), -1, 30, ButtonCallback.EOnClickActions.None, payload), 150),
				(new ButtonCallback(PROPOSE_SCIENCE, new LabelData(PROPOSE_SCIENCE), -1, 30, ButtonCallback.EOnClickActions.None, payload), 150)
			}));
		}
	}

	[ModCallback(EModCallbackType.OnPlayerPushedNetworkUIButton, "welremex.diplomacy.button")]
	static void OnButton(ButtonPressCallbackData data) {
		// Unrelated button presses return here, before any payload is read.
		switch (data.ButtonIdentifier) {
			case PROPOSE_RULE:
			case PROPOSE_SCIENCE:
			case SAVE_RULE:
			case "colonymanagement.science.acceptpending":
			case "colonymanagement.acceptpendingrule":
			case "colonymanagement.science.cancel":
			case "colonymanagement.removerule":
			case "colonymanagement.diplomacy.ruleedit":
				break;
			default:
				return;
		}
		Colony colony = ServerManager.ColonyTracker.Get(new ColonyID(data.ButtonPayload.Value<int>("colonyID")));
		// Stops on an unknown colony or one the pressing player does not own.
		if (colony == null || !data.Player.OwnsColony(colony)) return;
		ColonyTrading trading = colony.ColonyGroup.Trading;
		// Buttons without a ruleID use 0.
		ColonyTrading.RuleID ruleID = new ColonyTrading.RuleID(data.ButtonPayload.Value<uint?>("ruleID") ?? 0);
		ColonyTrading.IRule rule = trading.GetRule(ruleID);
		JObject storage = null;
		switch (data.ButtonIdentifier) {
			case PROPOSE_RULE:
			case PROPOSE_SCIENCE:
				ColonyGroup goal = ServerManager.ColonyTracker.Get(new ColonyGroupID(data.ButtonPayload.Value<int>("goalID")));
				if (goal == null) return;
				// A science agreement needs no field input; a trade rule is added only if all four
				// fields parse.
				if (data.ButtonIdentifier == PROPOSE_SCIENCE) {
					trading.AddOutgoingRuleTwoWay(ColonyTrading.ScienceAgreement.CreateNew(colony.ColonyGroup, goal));
				} else if (TryReadRule(data.Storage, out ushort itemType, out int thisThreshold, out int goalThreshold, out int maxTraded)) {
					trading.AddOutgoingRuleTwoWay(ColonyTrading.Rule.CreateNew(colony.ColonyGroup, goal.ColonyGroupID, itemType, thisThreshold, goalThreshold, maxTraded));
				}
				break;
			case SAVE_RULE:
				// If any field fails to parse, the edited rule stays unchanged.
				if (rule is ColonyTrading.Rule edited && TryReadRule(data.Storage, out ushort editedType, out int editedThis, out int editedGoal, out int editedMax)) {
					edited.ItemType = editedType;
					edited.ThisThreshold = editedThis;
					edited.GoalThreshold = editedGoal;
					edited.TradedAmountLeft = editedMax;
					edited.ResetAcceptOnEdit();
				}
				break;
			case "colonymanagement.science.acceptpending":
			case "colonymanagement.acceptpendingrule":
				// Only the receiving side may accept, so rules this colony group proposed are
				// skipped.
				if (rule != null && rule.ThisColony != colony.ColonyGroup) {
					trading.AcceptRule(ruleID);
				}
				break;
			case "colonymanagement.science.cancel":
			case "colonymanagement.removerule":
				trading.RemoveRuleTwoWay(ruleID);
				break;
			case "colonymanagement.diplomacy.ruleedit":
				if (rule is ColonyTrading.Rule tradeRule) {
					// Copies the rule into the storage keys Construct reads and adds ruleID, so
					// the rebuilt menu offers saving.
					storage = new JObject {
						{ "itemtype", ItemTypes.GetType(tradeRule.ItemType).Name },
						{ "thisthreshold", tradeRule.ThisThreshold.ToString() },
						{ "goalthreshold", tradeRule.GoalThreshold.ToString() },
						{ "maxtraded", tradeRule.TradedAmountLeft.ToString() },
						{ "ruleID", ruleID.Value }
					};
				}
				break;
		}
		// Every handled button reopens the menu; only rule edit prefills it.
		NetworkMenu menu = storage == null ? new NetworkMenu() : new NetworkMenu(storage);
		menu.Identifier = NetworkMenuManager.COLONY_DIPLOMACY;
		ModLoader.Callbacks.OnConstructDiplomacyUI.Invoke(data.Player, menu, colony);
		NetworkMenuManager.SendServerPopup(data.Player, menu);
	}

	static bool TryReadRule(JObject storage, out ushort itemType, out int thisThreshold, out int goalThreshold, out int maxTraded) {
		itemType = 0;
		thisThreshold = goalThreshold = maxTraded = 0;
		// Fails on missing storage, an unknown item name, or item index 0.
		if (storage == null || !ItemTypes.TryGetType(storage.Value<string>("itemtype") ?? "", out ItemTypes.ItemType type) || type.ItemIndex == 0) return false;
		itemType = type.ItemIndex;
		// All three numbers must parse. E.g. a maxtraded of "1e9" fails int.TryParse, while the
		// default "1000000000" fits in an int.
		return int.TryParse(storage.Value<string>("thisthreshold"), out thisThreshold)
			&& int.TryParse(storage.Value<string>("goalthreshold"), out goalThreshold)
			&& int.TryParse(storage.Value<string>("maxtraded"), out maxTraded);
	}
}
