/*
 * Adds recruit and auto-recruit buttons to the colony jobs menu and handles presses on them. Both
 * buttons carry the colony id in their payload. On a press, the handler looks up the colony and
 * ignores it unless the pressing player owns it. It then either adds one laborer at the player's
 * position or flips auto-recruit, updates the job finder, and resends the jobs menu so the toggle
 * label shows the new state.
 */
using System.Collections.Generic;
using ModLoaderInterfaces;
using Newtonsoft.Json.Linq;
using NetworkUI;
using NetworkUI.Items;

namespace Assets.UIGeneration
{
	[ModLoader.ModManager]
	public class ColonyRecruiting : IOnConstructColonyManageJobsUI, IModCallbackConsumer, IOnPlayerPushedNetworkUIButton
	{
		const string RECRUIT = "managejobs.recruit";
		const string AUTO_RECRUIT = "managejobs.autorecruit";

		public void OnConstructColonyManageJobsUI(Players.Player player, NetworkMenu menu, Colony colony)
		{
			var colonyObject = new JObject {{"colonyID", colony.ColonyID.Value}};
			string autoRecruit = colony.JobFinder.AutoRecruit ? "colonymanagement.managejobs.autorecruit_on" : "colonymanagement.managejobs.autorecruit_off";
			menu.Items.Add(new HorizontalRow(new List<(IItem item, int width)>
			{
				(new ButtonCallback(RECRUIT, new LabelData("colonymanagement.managejobs.recruit", ELabelAlignment.Default, 16, LabelData.ELocalizationType.Sentence), -1, 30, ButtonCallback.EOnClickActions.None, colonyObject), 200),
				(new ButtonCallback(AUTO_RECRUIT, new LabelData(autoRecruit, ELabelAlignment.Default, 16, LabelData.ELocalizationType.Sentence), -1, 30, ButtonCallback.EOnClickActions.None, colonyObject), 200)
			}, -1, 185f, 0f, 10f));
		}

		public void OnPlayerPushedNetworkUIButton(ButtonPressCallbackData data)
		{
			// Presses from other menus reach this handler as well, so unrelated button identifiers
			// are filtered out first.
			if (data.ButtonIdentifier != RECRUIT && data.ButtonIdentifier != AUTO_RECRUIT)
			{
				return;
			}
			Colony colony = ServerManager.ColonyTracker.Get(new ColonyID(data.ButtonPayload.Value<int>("colonyID")));
			// A payload colony id that no longer resolves, or that belongs to another player, is
			// dropped here.
			if (colony == null || !data.Player.OwnsColony(colony))
			{
				return;
			}
			if (data.ButtonIdentifier == RECRUIT)
			{
				colony.TryAddLaborer(data.Player.VoxelPosition, 1, data.Player);
			}
			else
			{
				colony.JobFinder.AutoRecruit = !colony.JobFinder.AutoRecruit;
			}
			colony.JobFinder.Update();
			NetworkMenuManager.SendColonyManageJobsUI(data.Player, colony);
		}
	}
}
