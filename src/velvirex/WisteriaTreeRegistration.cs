/*
 * Runs after item types are defined and collects every item type with a "wisteriatree" behaviour.
 * Each one's settings (harvest time range, replacement type and drop) are parsed into a
 * TreeSetting keyed by that type. It then registers a landmark type whose settings bind to exactly
 * the parsed types. The callback attributes order it after the server trackers are created and
 * before job registration. A type whose config throws while parsing is logged and left out of the
 * dictionary, so the landmark does not bind to it either.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AI;
using BlockEntities;
using ModLoaderInterfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NPC;
using Welremex;
using Recipes;

namespace BlockEntities.Implementations
{
  public class WisteriaTreeRegistration : IAfterItemTypesDefined, IModCallbackConsumer
  {
    public Dictionary<ItemTypes.ItemType, WisteriaTreeRegistration.TreeSetting> TreeSettings;
    public LandmarkType TreeLandmarkType;

    [ModLoader.ModCallback("wisteriatree_register")]
    [ModLoader.ModCallbackProvidesFor("welremex.blocknpcs.registerjobs")]
    [ModLoader.ModCallbackDependsOn("create_servermanager_trackers")]
    public void AfterItemTypesDefined()
    {
      this.TreeSettings = new Dictionary<ItemTypes.ItemType, WisteriaTreeRegistration.TreeSetting>();
      // The filter is materialised with ToList before the loop starts.
      foreach (ItemTypes.ItemType key in Enumerable.Where<ItemTypes.ItemType>(ItemTypes._TypeByUShort.Values, type => type.HasBehaviour("wisteriatree")).ToList<ItemTypes.ItemType>())
      {
        JObject settings;
        // This second lookup fetches the behaviour's JSON settings object for the type that passed
        // the filter.
        if (key.HasBehaviour("wisteriatree", out settings))
        {
          try
          {
            WisteriaTreeRegistration.TreeSetting treeSetting = new WisteriaTreeRegistration.TreeSetting();
            treeSetting.HarvestTimeMax = settings.Value<float>("harvestTimeMax");
            treeSetting.HarvestTimeMin = settings.Value<float>("harvestTimeMin");
            treeSetting.ReplacementType = ItemTypes.GetType(settings.Value<string>("replacementType"));
            JObject dropTypeObj = settings["dropType"] as JObject;
            // The values 1 and 1f are passed as fallbacks for "amount" and "chance". The drop item
            // comes from the nested object's "type" string.
            treeSetting.DropType = new ItemTypes.ItemTypeDrops(ItemTypes.GetType(dropTypeObj.Value<string>("type")).ItemIndex, Welremex.Extensions.GetAsOrDefault<int>(dropTypeObj, "amount", 1), Welremex.Extensions.GetAsOrDefault<float>(dropTypeObj, "chance", 1f));
            this.TreeSettings[key] = treeSetting;
          }
          catch (Exception ex)
          {
            Log.WriteException("Error parsing wisteriatree config for type " + key.Name, ex);
          }
        }
      }
      // The landmark is registered only after TreeSettings is filled, because GetItemTypesToBindTo
      // reads its keys.
      this.TreeLandmarkType = ServerManager.PathingManager.LandmarkManager.RegisterLandmark(new WisteriaTreeRegistration.WisteriaTreeLandmarkSettings()
      {
        Registration = this,
        Name = "wisteriatree"
      });
    }

    public struct TreeSetting
    {
      public float HarvestTimeMin;
      public float HarvestTimeMax;
      public ItemTypes.ItemTypeDrops DropType;
      public ItemTypes.ItemType ReplacementType;
    }

    public class WisteriaTreeLandmarkSettings : ILandmarkSettings
    {
      public WisteriaTreeRegistration Registration;

      public string Name { get; set; }

      /// <summary>
      /// Workers reach a tree from the side or from a lower neighbour, but not from the tree's own
      /// cell or from the top.
      /// </summary>
      public bool AllowSelfAccess => false;

      public bool AllowNeighbourAccess => true;

      public bool AllowLowNeighbourAccess => true;

      public bool AllowTopAccess => false;

      public IEnumerable<ItemTypes.ItemType> GetItemTypesToBindTo() => this.Registration.TreeSettings.Keys;
    }
  }
}
