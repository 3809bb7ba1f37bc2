/*
 * Builds the point upgrades menu and handles its buy buttons. OnConstructPointUpgradesMenu shows
 * the active colony's points, then one row per upgrade that applies to that colony. Each row has a
 * name, current and next results, a cost, and a buy button carrying the colony id and upgrade key.
 * Pressing the button checks the button id and colony ownership, asks UpgradesManager to unlock
 * the next level, and reports a refusal in chat. Either way it rebuilds the menu through the same
 * construct callback and resends it, so the row reflects the new level and points.
 */
using System.Collections.Generic;
using Chatting;
using ModLoaderInterfaces;
using NetworkUI;
using NetworkUI.Items;
using Newtonsoft.Json.Linq;

namespace Assets.ColonyPointUpgrades
{
	[ModLoader.ModManager]
	public class PointUpgradesMenu : IOnConstructPointUpgradesMenu, IModCallbackConsumer, IOnPlayerPushedNetworkUIButton
	{
		const string BUY = "pointupgrades.buy";

		public void OnConstructPointUpgradesMenu(Players.Player player, NetworkMenu menu)
		{
			ColonyGroup group = player.ActiveColonyGroup;
			if (group == null)
			{
				return;
			}
			string locale = player.LastKnownLocale;
			menu.Items.Add(new Label(new LabelData(string.Format(Localization.GetSentence(locale, "pointupgrades.points"), group.ColonyPoints), ELabelAlignment.Default, 16, LabelData.ELocalizationType.None)));
			UpgradesManager manager = ServerManager.UpgradeManager;
			for (int i = 0; i < manager.Upgrades.Count; i++)
			{
				IUpgradeAutoLoad upgrade = manager.Upgrades[i];
				if (!upgrade.AppliesToColony(group))
				{
					continue;
				}
				int unlocked = manager.GetUnlockedLevels(group, upgrade);
				upgrade.GetLocalizedValues(player, group, unlocked, out string upgradeName, out string currentResults, out string nextResults);
				// At the top level, e.g. 3 of 3 unlocked, the cost text is empty and canUnlock is
				// false; canUnlock is also passed as the button's last argument.
				bool canUnlock = unlocked < upgrade.LevelCount;
				string cost = canUnlock ? string.Format(Localization.GetSentence(locale, "pointupgrades.cost"), upgrade.GetUpgradeCost(unlocked)) : "";
				menu.Items.Add(new HorizontalRow(new List<(IItem item, int width)>
				{
					(new Label(new LabelData(upgradeName, ELabelAlignment.Default, 16, LabelData.ELocalizationType.None)), 200),
					(new Label(new LabelData(currentResults, ELabelAlignment.Default, 16, LabelData.ELocalizationType.None)), 150),
					(new Label(new LabelData(nextResults, ELabelAlignment.Default, 16, LabelData.ELocalizationType.None)), 150),
					(new Label(new LabelData(cost, ELabelAlignment.Default, 16, LabelData.ELocalizationType.None)), 120),
					(new ButtonCallback(BUY, new LabelData(BUY), -1, 30, ButtonCallback.EOnClickActions.None, new JObject { { "colonyGroupID", group.ColonyGroupID.Value }, { "upgrade", upgrade.UniqueKey } }, 0f, 0f, canUnlock), 100)
				}));
			}
		}

		public void OnPlayerPushedNetworkUIButton(ButtonPressCallbackData data)
		{
			if (data.ButtonIdentifier != BUY)
			{
				return;
			}
			// Ownership is checked against the colony id in the button payload; a press for a
			// colony the player doesn't own does nothing.
			if (!data.Player.OwnsColony(new ColonyGroupID(data.ButtonPayload.Value<int>("colonyGroupID")), out ColonyGroup group))
			{
				return;
			}
			if (!ServerManager.UpgradeManager.TryUnlockNextLevel(group, data.ButtonPayload.Value<string>("upgrade")))
			{
				Chat.Send(data.Player, Localization.GetSentence(data.Player.LastKnownLocale, "pointupgrades.refused"));
			}
			NetworkMenu menu = new NetworkMenu();
			menu.Identifier = NetworkMenuManager.POINT_UPGRADES;
			ModLoader.Callbacks.OnConstructPointUpgradesMenu.Invoke(data.Player, menu);
			NetworkMenuManager.SendServerPopup(data.Player, menu);
		}
	}
}
