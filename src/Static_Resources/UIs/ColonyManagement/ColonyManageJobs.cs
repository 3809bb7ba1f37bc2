/*
 * Builds a colony's job management menu and handles the controls on it. Construction totals every
 * NPC type's job data into a header, adds four buttons that all carry the colony ID, and lists one
 * row per type, sorted by total job count, each with a slider for the activated count. Slider
 * edits and button presses come back through the two callbacks, which look up the colony from the
 * payload, check that the player owns it, and apply the change. The JobsIndices field is shared
 * state, refilled on every construction.
 */
using System.Collections.Generic;
using Jobs;
using ModLoaderInterfaces;
using Newtonsoft.Json.Linq;
using NetworkUI;
using NetworkUI.Items;
using NPC;

namespace Assets.UIGeneration
{
	public class ColonyManageJobs : IOnConstructColonyManageJobsUI, IModCallbackConsumer, IOnPlayerPushedNetworkUIButton, IOnPlayerEditedNetworkSliderInt
	{
		const int ROW_HEIGHT = 25;
		const string DISABLE_ALL = "managejobs.disableall";
		const string ENABLE_ALL = "managejobs.enableall";
		const string ENABLE_AUTO = "managejobs.enableauto";
		const string SLIDER_CONFIG_ID = "managejobs.slider";
		const string REFRESH = "managejobs.refresh";

		public void OnConstructColonyManageJobsUI(Players.Player player, NetworkMenu menu, Colony colony)
		{
			// JobsIndices is an instance field reused on every build, so it must be emptied before
			// it is refilled with this colony's positions.
			JobsIndices.Clear();

			ref JobFinder.JobData jobData = ref colony.JobFinder.JobsData;

			Welremex.Collections.SortedList<NPCType, JobFinder.JobData.NPCTypeJobData> jobs = jobData.PerJobData;
			int laborerCount = jobData.GetLaborerCount(colony);
			int jobCount = 0;
			int enabledJobCount = 0;
			int filledCount = 0;
			// With no job data the header shows zero totals and the table gets no rows.
			if (jobs != null)
			{
				for (int i = 0; i < jobs.Count; i++)
				{
					ref NPCType npc = ref jobs.GetKeyAtIndexRef(i);
					ref JobFinder.JobData.NPCTypeJobData npcData = ref jobs.GetValueAtIndexRef(i);
					jobCount += npcData.JobCount;
					enabledJobCount += npcData.GetActivatedCount();
					filledCount += npcData.GetFilledJobCount();
					JobsIndices.Add(i);
				}
			}
			// The localized sentence receives laborers, enabled jobs, total jobs and filled jobs,
			// in that order.
			var headerText = string.Format(Localization.GetSentence(player.LastKnownLocale, "colonymanagement.managejobs.header_text"), laborerCount, enabledJobCount, jobCount, filledCount);

			menu.Items.Add(new Label(new LabelData(headerText, ELabelAlignment.UpperCenter, 16, LabelData.ELocalizationType.None)) {Width = 10000});
			// One JObject is shared by all four buttons; the button callback reads its "colonyID"
			// key.
			var jobConfigObject = new JObject {{"colonyID", colony.ColonyID.Value}};
			var contentButtonRow = new HorizontalRow(new List<(IItem item, int width)>
			{
				((new ButtonCallback(DISABLE_ALL, new LabelData("colonymanagement.managejobs.disable_all", ELabelAlignment.Default, 16, LabelData.ELocalizationType.Sentence), -1, 30, ButtonCallback.EOnClickActions.None, jobConfigObject)), 100),
				((new ButtonCallback(ENABLE_ALL, new LabelData("colonymanagement.managejobs.enable_all", ELabelAlignment.Default, 16, LabelData.ELocalizationType.Sentence), -1, 30, ButtonCallback.EOnClickActions.None, jobConfigObject)), 100),
				((new ButtonCallback(ENABLE_AUTO, new LabelData("colonymanagement.managejobs.set_balanced", ELabelAlignment.Default, 16, LabelData.ELocalizationType.Sentence), -1, 30, ButtonCallback.EOnClickActions.None, jobConfigObject)), 100),
				((new ButtonCallback(REFRESH, new LabelData("colonymanagement.managejobs.refresh", ELabelAlignment.Default, 16, LabelData.ELocalizationType.Sentence), -1, 30, ButtonCallback.EOnClickActions.None, jobConfigObject)), 100)
			}, -1, 185f, 0f, 10f);

			menu.Items.Add(contentButtonRow);
			var contentTable = new Table(900, 350);
			contentTable.AutoExpandHeight = false;
			menu.Items.Add(contentTable);
			contentTable.ExternalMarginHorizontal = 3;
			var rowHeaders = new HorizontalRow(new List<(IItem item, int width)>
			{
				(new Label("colonymanagement.managejobs.column_jobtype"), 200),
				(new Label("colonymanagement.managejobs.column_total"), 60),
				(new Label("colonymanagement.managejobs.column_enabled"), 390),
				(new Label("colonymanagement.managejobs.column_unfilled"), 60)
			}) {InsetLeft = 10};
			contentTable.Header = new BackgroundColor(rowHeaders, -1, -1, 0f, 0f, 4f, 4f, Table.HEADER_COLOR); //roll your own headers
			contentTable.Rows = new List<IItem>();
			if (jobs != null)
			{
				// Sorts positions rather than the sorted list itself, comparing B against A for
				// descending job count; e.g. counts 3, 7, 5 at positions 0, 1, 2 give the order 1,
				// 2, 0.
				JobsIndices.Sort((idxA, idxB) =>
				{
					int countA = jobs.GetValueAtIndexRef(idxA).JobCount;
					return jobs.GetValueAtIndexRef(idxB).JobCount.CompareTo(countA);
				});
				for(int i=0;i< JobsIndices.Count;i++)
				{
					int val = JobsIndices[i];
					ref NPCType npc = ref jobs.GetKeyAtIndexRef(val);
					ref JobFinder.JobData.NPCTypeJobData npcData = ref jobs.GetValueAtIndexRef(val);

					// Activated minus filled, e.g. 5 activated and 3 filled gives 2, shown in red;
					// zero or less shows "-".
					int unfilled = npcData.GetActivatedCount() - npcData.GetFilledJobCount();

					// The slider spans 0 to the type's total jobs and starts at its activated
					// count.
					SliderInt slider = new SliderInt(SLIDER_CONFIG_ID, npcData.GetActivatedCount(), 0, npcData.JobCount, 380, 30);
					slider.NumberSide = SliderInt.ENumberSide.Right;
					slider.NumberWidth = 60;
					// The payload order (colony ID, then NPC type) is what the slider callback
					// reads back from indexes 0 and 1.
					slider.SliderPayload = new JArray { colony.ColonyID.Value, npc.Type };
					var rowContent = new List<(IItem item, int width)>
					{
						(new Label(new LabelData(npc.GetLocalizedName(player.LastKnownLocale), ELabelAlignment.Default, 16, LabelData.ELocalizationType.None), ROW_HEIGHT), 200),
						(new Label(new LabelData($"{npcData.JobCount}", ELabelAlignment.Default, 16, LabelData.ELocalizationType.None), ROW_HEIGHT), 60),
						(slider, 390),
						(new Label(new LabelData(unfilled > 0 ? $"<color=#ff2323>{unfilled}</color>": "-", ELabelAlignment.Default, 16, LabelData.ELocalizationType.None), ROW_HEIGHT), 60)
					};
					contentTable.Rows.Add(new BackgroundColor(new HorizontalRow(rowContent, ROW_HEIGHT) { InsetLeft = 10 }, -1, 20, 0f, 0f, 4f, 4f, Table.ITEM_BG_COLOR));
				}
			}
		}

		public void OnPlayerEditedNetworkSliderInt(SliderIntEditCallbackData data)
		{
			// Every slider edit arrives here, so only this menu's slider identifier is handled.
			if (!(data.SliderIdentifier == SLIDER_CONFIG_ID)) //ignore these
			{
				return;
			}

			if (!(data.Payload is JArray jarr))
			{
				return; //bad payload, ignoring silently
			}

			ColonyID colonyID = new ColonyID(jarr[0].Value<int>());
			Colony colony = ServerManager.ColonyTracker.Get(colonyID);

			// Unknown colonies and colonies the player does not own leave the configuration
			// unchanged.
			if (colony == null || !data.Player.OwnsColony(colony))
			{
				return; //silent ignore
			}

			NPCType type = new NPCType(jarr[1].Value<ushort>()); //this index is the payload we set in the arguments of the slider
			// The slider value becomes the activated job count for that NPC type.
			colony.JobFinder.SetConfig(type, data.Value);
		}

		public void OnPlayerPushedNetworkUIButton(ButtonPressCallbackData data)
		{
			switch (data.ButtonIdentifier)
			{
				case DISABLE_ALL:
				case ENABLE_ALL:
				case ENABLE_AUTO:
				case REFRESH:
					// All four buttons share the colony lookup from their common payload; other
					// identifiers are ignored.
					ColonyID colonyID = new ColonyID(data.ButtonPayload.Value<int>("colonyID"));
					Colony colony = ServerManager.ColonyTracker.Get(colonyID);
					if(!(colony == null || !data.Player.OwnsColony(colony))){
						switch (data.ButtonIdentifier)
						{
							case DISABLE_ALL:
								colony.JobFinder.SetAllDisabled();
								break;
							case ENABLE_ALL:
								colony.JobFinder.SetAllEnabled();
								break;
							case ENABLE_AUTO:
								colony.JobFinder.ExecuteAutobalance();
								break;
							// Refresh changes nothing but still falls through to the update and
							// resend below.
							case REFRESH:
								break;
						}

						// The job finder is updated after any change, then the menu is sent again
						// so the player sees the new counts.
						colony.JobFinder.Update();

						NetworkMenuManager.SendColonyManageJobsUI(data.Player, colony);
					}
					break;
			}
		}
		List<int> JobsIndices = new List<int>();
	}
}
