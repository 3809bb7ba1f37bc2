/*
 * Generates extra item types from "generateBlocks" JSON files during AddItemTypes. Each file
 * becomes a queued patch holding a JSON array; AddLitTypes consumes the queue once, dispatches
 * each entry by its generateType to a builder that writes new ItemTypeRaw entries into a per-patch
 * dictionary, resolves their icon and mesh paths against the file's folder, and merges them into
 * the type table. The builders make variants facing x+, x-, z+ and z- by rotating colliders,
 * attachment boxes and mesh transforms, and produce lit variants, trap state sets, saplings and
 * job outline blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;
using Welremex;
using UnityEngine;

public static partial class ItemTypesServer
{
  [ModLoader.ModManager]
  public static class BlockRotator
  {
    /// <summary>
    /// Queue of generateBlocks files; it is set to null once consumed, so files must be queued
    /// before AddLitTypes runs.
    /// </summary>
    public static ModLoader.AsyncPatchLoader<ItemTypesServer.BlockRotator.BlockGeneratePatch> Patches = new ModLoader.AsyncPatchLoader<ItemTypesServer.BlockRotator.BlockGeneratePatch>();

    [ModLoader.ModCallback(ModLoader.EModCallbackType.OnAssemblyLoaded, "blockgenerator.registerjsonfilehandlers")]
    public static void RegisterJSONFileHandlers(string assemblyPath)
    {
      // A file that is not a JSON array gives a patch with null Data, which AddLitTypes skips.
      ModLoader.RegisterJSONFileHandler("generateBlocks", (path, index, node) => ItemTypesServer.BlockRotator.Patches.AddPatchAsync(() => new ItemTypesServer.BlockRotator.BlockGeneratePatch(path, index, JSONHelper.DeserializeToToken(path) as JArray)));
    }

    /// <summary>
    /// The item type patch callback depends on this one, so generated types exist before overrides
    /// are applied to them.
    /// </summary>
    [ModLoader.ModCallback(ModLoader.EModCallbackType.AddItemTypes, "blockgenerator.generateblocks")]
    [ModLoader.ModDocumentation("Processes the generateBlocks patches; furnaces, guard outline blocks etc")]
    public static void AddLitTypes(Dictionary<string, ItemTypesServer.ItemTypeRaw> items)
    {
      ItemTypesServer.BlockRotator.Patches.Consume(patch =>
      {
        if (patch.Data == null)
          return;
        // New types are collected per patch so their relative paths can be resolved against this
        // patch's file before they join items.
        Dictionary<string, ItemTypesServer.ItemTypeRaw> newItems = new Dictionary<string, ItemTypesServer.ItemTypeRaw>();
        foreach (JToken child in (IEnumerable<JToken>) patch.Data.Children())
        {
          if (child is JObject generateEntry)
          {
            try
            {
              // Unknown or missing generateType values are ignored; an exception in one entry is
              // logged and the remaining entries still run.
              switch (generateEntry.Value<string>("generateType"))
              {
                case "jobOutline":
                  ItemTypesServer.BlockRotator.CreateAndRegisterJobOutlineType(newItems, generateEntry.Value<string>("typeName"), generateEntry.Value<string>("outlineColor"));
                  continue;
                case "rotateBlock":
                  // For rotateBlock the "baseType" object is used as the description without a
                  // copy, so the edits CreateAndRegisterRotatedBlocks makes land on that node.
                  ItemTypesServer.BlockRotator.CreateAndRegisterRotatedBlocks(newItems, new ItemTypesServer.ItemTypeRaw(generateEntry.Value<string>("typeName"), child["baseType"] as JObject), generateEntry.GetAsOrDefault<string>("sideTopLit", null), generateEntry.GetAsOrDefault<string>("sideTopUnLit", null), generateEntry.GetAsOrDefault<string>("sideFrontLit", null), generateEntry.GetAsOrDefault<string>("sideFrontUnlit", null), generateEntry.GetAsOrDefault<string>("sideAllLit", null), child["litTypeCustomData"] as JObject, child["rotatedTypeJSON"] as JArray);
                  continue;
                case "trap":
                  ItemTypesServer.BlockRotator.CreateAndRegisterTrapType(newItems, generateEntry, false);
                  continue;
                case "trapSideways":
                  ItemTypesServer.BlockRotator.CreateAndRegisterTrapType(newItems, generateEntry, true);
                  continue;
                case "sapling":
                  ItemTypesServer.BlockRotator.CreateAndRegisterSaplingType(newItems, generateEntry);
                  continue;
                case "playersapling":
                  ItemTypesServer.BlockRotator.CreateAndRegisterPlayerSaplingType(newItems, generateEntry);
                  continue;
                default:
                  continue;
              }
            }
            catch (Exception ex)
            {
              Log.WriteException("Exception parsing a generateType patch!", ex);
            }
          }
        }
        // Relative icon and mesh paths in generated types are resolved against the folder of the
        // generateBlocks file.
        string directoryName = Path.GetDirectoryName(patch.FilePath);
        foreach (KeyValuePair<string, ItemTypesServer.ItemTypeRaw> newItem in newItems)
        {
          ItemTypesServer.ResolveRelativePathsOnTypesJSONOneType(directoryName, newItem.Value.description);
          // A generated type replaces any existing type of the same name.
          items[newItem.Key] = newItem.Value;
        }
      });
      ItemTypesServer.BlockRotator.Patches = null;
    }

    /// <summary>
    /// Builds a "trap" behaviour node for one state of a named trap.
    /// </summary>
    internal static JObject CreateTrapBehaviour(
      string trapName,
      string trapPart,
      JObject trapConfig = null)
    {
      JObject behaviour = new JObject()
      {
        {
          "id",
          "trap"
        },
        {
          "trapName",
          trapName
        },
        {
          "trapPart",
          trapPart
        }
      };
      // Callers pass trapConfig only for the empty state.
      if (trapConfig != null)
        behaviour["trapConfig"] = trapConfig;
      return behaviour;
    }

    /// <summary>
    /// Registers the sapling item and queues its growth definition under the entry's index, with
    /// leaves and log types named by the entry.
    /// </summary>
    public static void CreateAndRegisterSaplingType(
      Dictionary<string, ItemTypesServer.ItemTypeRaw> newItems,
      JObject dataObj)
    {
      string typeName = dataObj.Value<string>("typeName");
      string leavesType = dataObj.Value<string>("leavesType");
      string logType = dataObj.Value<string>("logType");
      string color = dataObj.Value<string>("color");
      int index = dataObj.Value<int>("index");
      newItems[typeName] = new ItemTypesServer.ItemTypeRaw(typeName, ItemTypesServer.BlockRotator.NewSaplingType(color));
      GrowableBlocks.GrowablePatchHandler.QueuePatch(new GrowableBlocks.GrowablePatchHandler.SaplingPatch(index, ItemTypesServer.BlockRotator.NewSaplingGrowable(typeName, leavesType, logType)));
    }

    /// <summary>
    /// Growth time and height ranges fall back to 18–23 and 3.5–8 when the entry omits them, and go
    /// into a "playersapling" behaviour.
    /// </summary>
    public static void CreateAndRegisterPlayerSaplingType(
      Dictionary<string, ItemTypesServer.ItemTypeRaw> newItems,
      JObject dataObj)
    {
      string typeName = dataObj.Value<string>("typeName");
      string color = dataObj.Value<string>("color");
      float heightMin = dataObj.GetAsOrDefault<float>("heightMin", 3.5f);
      float heightMax = dataObj.GetAsOrDefault<float>("heightMax", 8f);
      float growthMin = dataObj.GetAsOrDefault<float>("growthMin", 18f);
      float growthMax = dataObj.GetAsOrDefault<float>("growthMax", 23f);
      newItems[typeName] = new ItemTypesServer.ItemTypeRaw(typeName, ItemTypesServer.BlockRotator.NewPlayerSaplingType(color, growthMin, growthMax, heightMin, heightMax));
    }

    /// <summary>
    /// Growth layout relative to the sapling: log blocks at y 0 to 3 straight up, leaf blocks in
    /// the eight positions around the trunk at y 3 and one more on top at y 4.
    /// </summary>
    public static JObject NewSaplingGrowable(
      string typeName,
      string leavesName,
      string logName)
    {
      return new JObject()
      {
        {
          "blocks",
          new JArray()
          {
            new JObject()
            {
              {
                "blocks",
                new JArray()
                {
                  new JObject()
                  {
                    {
                      "x",
                      0
                    },
                    {
                      "y",
                      0
                    },
                    {
                      "z",
                      0
                    }
                  },
                  new JObject()
                  {
                    {
                      "x",
                      0
                    },
                    {
                      "y",
                      1
                    },
                    {
                      "z",
                      0
                    }
                  },
                  new JObject()
                  {
                    {
                      "x",
                      0
                    },
                    {
                      "y",
                      2
                    },
                    {
                      "z",
                      0
                    }
                  },
                  new JObject()
                  {
                    {
                      "x",
                      0
                    },
                    {
                      "y",
                      3
                    },
                    {
                      "z",
                      0
                    }
                  }
                }
              },
              {
                "type",
                logName
              }
            },
            new JObject()
            {
              {
                "blocks",
                new JArray()
                {
                  new JObject()
                  {
                    {
                      "x",
                      1
                    },
                    {
                      "y",
                      3
                    },
                    {
                      "z",
                      1
                    }
                  },
                  new JObject()
                  {
                    {
                      "x",
                      1
                    },
                    {
                      "y",
                      3
                    },
                    {
                      "z",
                      0
                    }
                  },
                  new JObject()
                  {
                    {
                      "x",
                      1
                    },
                    {
                      "y",
                      3
                    },
                    {
                      "z",
                      -1
                    }
                  },
                  new JObject()
                  {
                    {
                      "x",
                      0
                    },
                    {
                      "y",
                      3
                    },
                    {
                      "z",
                      -1
                    }
                  },
                  new JObject()
                  {
                    {
                      "x",
                      -1
                    },
                    {
                      "y",
                      3
                    },
                    {
                      "z",
                      -1
                    }
                  },
                  new JObject()
                  {
                    {
                      "x",
                      -1
                    },
                    {
                      "y",
                      3
                    },
                    {
                      "z",
                      0
                    }
                  },
                  new JObject()
                  {
                    {
                      "x",
                      -1
                    },
                    {
                      "y",
                      3
                    },
                    {
                      "z",
                      1
                    }
                  },
                  new JObject()
                  {
                    {
                      "x",
                      0
                    },
                    {
                      "y",
                      3
                    },
                    {
                      "z",
                      1
                    }
                  },
                  new JObject()
                  {
                    {
                      "x",
                      0
                    },
                    {
                      "y",
                      4
                    },
                    {
                      "z",
                      0
                    }
                  }
                }
              },
              {
                "type",
                leavesName
              }
            }
          }
        },
        {
          "growthType",
          "Always"
        },
        {
          "identifier",
          typeName
        },
        {
          "patchType",
          "saplingType"
        },
        {
          "randomGrowthStartMax",
          0.42857d
        },
        {
          "saplingStage",
          new JObject()
          {
            {
              "growthTime",
              21
            },
            {
              "type",
              typeName
            }
          }
        }
      };
    }

    /// <summary>
    /// Same block description as NewSaplingType without categories, plus a "playersapling"
    /// behaviour carrying the growth and height ranges.
    /// </summary>
    public static JObject NewPlayerSaplingType(
      string color,
      float minGrowthHours,
      float maxGrowthHours,
      float heightMin,
      float heightMax)
    {
      return new JObject()
      {
        {
          "attachBehaviour",
          new JArray()
          {
            new JObject()
            {
              {
                "id",
                "playersapling"
              },
              {
                "growthTimeMin",
                minGrowthHours
              },
              {
                "growthTimeMax",
                maxGrowthHours
              },
              {
                "heightMin",
                heightMin
              },
              {
                "heightMax",
                heightMax
              }
            }
          }
        },
        {
          "colliders",
          new JArray()
          {
            new JObject()
            {
              {
                "impactsPhysics",
                false
              },
              {
                "max",
                new JArray()
                {
                  0.25,
                  0.0,
                  0.25
                }
              },
              {
                "min",
                new JArray()
                {
                  -0.25,
                  -0.5,
                  -0.25
                }
              }
            }
          }
        },
        {
          "customData",
          new JObject()
          {
            {
              "colors",
              new JArray()
              {
                "#ff0000->#542909",
                "#00ff00->#" + color
              }
            }
          }
        },
        {
          "icon",
          "gamedata/textures/icons/sapling.png"
        },
        {
          "isSolid",
          false
        },
        {
          "mesh",
          "gamedata/meshes/sapling.ply"
        },
        {
          "needsBase",
          true
        },
        {
          "onPlaceAudio",
          "woodPlace"
        },
        {
          "onRemoveAudio",
          "grassDelete"
        },
        {
          "onRemoveType",
          "sapling"
        },
        {
          "requiredFertilityBelow",
          1
        },
        {
          "sideall",
          "neutral"
        }
      };
    }

    /// <summary>
    /// color is appended after "#", so it is passed without its own "#": "3a7d22" gives
    /// "#00ff00-&gt;#3a7d22".
    /// </summary>
    public static JObject NewSaplingType(string color)
    {
      return new JObject()
      {
        {
          "categories",
          new JArray()
          {
            "decorative",
            "sapling"
          }
        },
        {
          "colliders",
          new JArray()
          {
            new JObject()
            {
              {
                "impactsPhysics",
                false
              },
              {
                "max",
                new JArray()
                {
                  0.25,
                  0.0,
                  0.25
                }
              },
              {
                "min",
                new JArray()
                {
                  -0.25,
                  -0.5,
                  -0.25
                }
              }
            }
          }
        },
        {
          "customData",
          new JObject()
          {
            {
              "colors",
              new JArray()
              {
                "#ff0000->#542909",
                "#00ff00->#" + color
              }
            }
          }
        },
        {
          "icon",
          "gamedata/textures/icons/sapling.png"
        },
        {
          "isSolid",
          false
        },
        {
          "mesh",
          "gamedata/meshes/sapling.ply"
        },
        {
          "needsBase",
          true
        },
        {
          "onPlaceAudio",
          "woodPlace"
        },
        {
          "onRemoveAudio",
          "grassDelete"
        },
        {
          "onRemoveType",
          "sapling"
        },
        {
          "requiredFertilityBelow",
          1
        },
        {
          "sideall",
          "neutral"
        }
      };
    }

    public static void CreateAndRegisterTrapType(
      Dictionary<string, ItemTypesServer.ItemTypeRaw> newItems,
      JObject dataObj,
      bool isSideways)
    {
      // Appends to the existing attachBehaviour array or creates one.
      void AddTrapBehaviour(JObject type, JObject behaviourType)
      {
        JArray behaviours;
        if (!type.TryGetValue<JArray>("attachBehaviour", out behaviours))
        {
          behaviours = new JArray();
          type["attachBehaviour"] = behaviours;
        }
        behaviours.Add(behaviourType);
      }
      // Sets a drop type only when the description defines none of onRemove, onRemoveType or
      // onRemoveAmount, so explicit drops in the base or an override win.
      void AddDropType(JObject type, string dropType)
      {
        JToken existing;
        if (type.TryGetValue("onRemove", out existing) || type.TryGetValue("onRemoveType", out existing) || type.TryGetValue("onRemoveAmount", out existing))
          return;
        type["onRemoveType"] = dropType;
      }
      string trapName = dataObj.Value<string>("trapName");
      JObject baseType = (JObject) dataObj["baseType"];
      JObject trapConfig = (JObject) dataObj["trapConfig"];
      // Three independent deep copies of the base, one per state, so editing one state changes
      // neither the others nor the source JSON.
      JObject typeLoaded = (JObject) baseType.DeepClone();
      JObject typePartial = (JObject) baseType.DeepClone();
      JObject typeEmpty = (JObject) baseType.DeepClone();
      void RegisterType(string name, ItemTypesServer.ItemTypeRaw type)
      {
        newItems[name] = type;
      }
      JToken typeOverride;
      // Per-state overrides merge into their copy with case-sensitive property names.
      if (dataObj.TryGetValue("typeLoaded", out typeOverride))
        typeLoaded.Merge(typeOverride, new JsonMergeSettings()
        {
          PropertyNameComparison = StringComparison.Ordinal
        });
      if (dataObj.TryGetValue("typePartial", out typeOverride))
        typePartial.Merge(typeOverride, new JsonMergeSettings()
        {
          PropertyNameComparison = StringComparison.Ordinal
        });
      if (dataObj.TryGetValue("typeEmpty", out typeOverride))
        typeEmpty.Merge(typeOverride, new JsonMergeSettings()
        {
          PropertyNameComparison = StringComparison.Ordinal
        });
      // Sideways traps: the loaded and partial base types become children of the empty type named
      // trapName, and each direction gets its own three-state set. Example: trapName "t" gives
      // "tx+", "tx+_loaded" and "tx+_partial" and the same for x-, z+, z-, plus "t", "t_loaded"
      // and "t_partial".
      if (isSideways)
      {
        typeLoaded["parentType"] = trapName;
        typePartial["parentType"] = trapName;
        string loadedName = trapName + "_loaded";
        string partialName = trapName + "_partial";
        string emptyName = trapName;
        void MakeRotatedTrap(string suffix, Quaternion rot)
        {
          string rotatedName = trapName + suffix;
          // Rotated descriptions hold only rotated geometry; each inherits everything else from
          // the matching unrotated state through parentType.
          JObject rotatedLoaded = ItemTypesServer.BlockRotator.CreateRotatedTypeJObject(typeLoaded, rot);
          JObject rotatedPartial = ItemTypesServer.BlockRotator.CreateRotatedTypeJObject(typePartial, rot);
          JObject rotatedEmpty = ItemTypesServer.BlockRotator.CreateRotatedTypeJObject(typeEmpty, rot);
          rotatedLoaded["parentType"] = loadedName;
          rotatedPartial["parentType"] = partialName;
          rotatedEmpty["parentType"] = emptyName;
          // Each direction gets its own copy of trapConfig carrying that direction's style; a
          // sideways entry needs trapConfig, since it is deep-cloned here.
          JObject rotatedConfig = (JObject) trapConfig.DeepClone();
          string style;
          switch (suffix)
          {
            case "x+":
              style = "SidewaysXP";
              break;
            case "x-":
              style = "SidewaysXN";
              break;
            case "z+":
              style = "SidewaysZP";
              break;
            case "z-":
              style = "SidewaysZN";
              break;
            default:
              throw new ArgumentException(suffix);
          }
          rotatedConfig["style"] = style;
          AddTrapBehaviour(rotatedLoaded, ItemTypesServer.BlockRotator.CreateTrapBehaviour(rotatedName, "loaded"));
          AddTrapBehaviour(rotatedPartial, ItemTypesServer.BlockRotator.CreateTrapBehaviour(rotatedName, "partial"));
          AddTrapBehaviour(rotatedEmpty, ItemTypesServer.BlockRotator.CreateTrapBehaviour(rotatedName, "empty", rotatedConfig));
          string rotatedLoadedName = rotatedName + "_loaded";
          string rotatedPartialName = rotatedName + "_partial";
          string rotatedEmptyName = rotatedName;
          // The rotated JObjects carry no drop keys, so all three always drop the unrotated
          // trapName.
          AddDropType(rotatedLoaded, trapName);
          AddDropType(rotatedPartial, trapName);
          AddDropType(rotatedEmpty, trapName);
          RegisterType(rotatedLoadedName, new ItemTypesServer.ItemTypeRaw(rotatedLoadedName, rotatedLoaded));
          RegisterType(rotatedPartialName, new ItemTypesServer.ItemTypeRaw(rotatedPartialName, rotatedPartial));
          RegisterType(rotatedEmptyName, new ItemTypesServer.ItemTypeRaw(rotatedEmptyName, rotatedEmpty));
        }
        // Turns about Y: identity faces x+, 180° x-, 270° z+, 90° z-; Euler(0, 90, 0) turns (1, 0,
        // 0) into (0, 0, -1).
        MakeRotatedTrap("x+", Quaternion.identity);
        MakeRotatedTrap("x-", Quaternion.Euler(0.0f, 180f, 0.0f));
        MakeRotatedTrap("z+", Quaternion.Euler(0.0f, 270f, 0.0f));
        MakeRotatedTrap("z-", Quaternion.Euler(0.0f, 90f, 0.0f));
        // Only the unrotated empty type is rotatable, pointing to the four rotated empty types;
        // the unrotated sideways types get no trap behaviour in this branch.
        typeEmpty["isRotatable"] = true;
        typeEmpty["rotatablex+"] = trapName + "x+";
        typeEmpty["rotatablex-"] = trapName + "x-";
        typeEmpty["rotatablez+"] = trapName + "z+";
        typeEmpty["rotatablez-"] = trapName + "z-";
        RegisterType(emptyName, new ItemTypesServer.ItemTypeRaw(emptyName, typeEmpty));
        RegisterType(loadedName, new ItemTypesServer.ItemTypeRaw(loadedName, typeLoaded));
        RegisterType(partialName, new ItemTypesServer.ItemTypeRaw(partialName, typePartial));
      }
      else
      {
        // Upright traps: each state gets a trap behaviour, only the empty one with trapConfig, and
        // loaded and partial drop the empty trap unless they define drops of their own.
        AddTrapBehaviour(typeLoaded, ItemTypesServer.BlockRotator.CreateTrapBehaviour(trapName, "loaded"));
        AddTrapBehaviour(typePartial, ItemTypesServer.BlockRotator.CreateTrapBehaviour(trapName, "partial"));
        AddTrapBehaviour(typeEmpty, ItemTypesServer.BlockRotator.CreateTrapBehaviour(trapName, "empty", trapConfig));
        string loadedName = trapName + "_loaded";
        string partialName = trapName + "_partial";
        string emptyName = trapName;
        AddDropType(typeLoaded, emptyName);
        AddDropType(typePartial, emptyName);
        newItems[loadedName] = new ItemTypesServer.ItemTypeRaw(loadedName, typeLoaded);
        newItems[partialName] = new ItemTypesServer.ItemTypeRaw(partialName, typePartial);
        newItems[emptyName] = new ItemTypesServer.ItemTypeRaw(emptyName, typeEmpty);
      }
    }

    /// <summary>
    /// Returns a new description holding only rotated geometry: colliders, attachment providers and
    /// requirements, and mesh transform keys. Arrays are deep-cloned before rotation, so parentType
    /// itself is not changed.
    /// </summary>
    public static JObject CreateRotatedTypeJObject(
      JObject parentType,
      Quaternion typeRotation)
    {
      // Rotating both corners can swap their order per axis, so the new box takes component-wise
      // min and max. Example: min (-0.5, -0.5, -0.25) and max (0.5, 0.5, 0.25) turned 90° about Y
      // become (-0.25, -0.5, 0.5) and (0.25, 0.5, -0.5), stored as min (-0.25, -0.5, -0.5) and max
      // (0.25, 0.5, 0.5).
      void RotateBox(JObject boxNode)
      {
        JArray minArray = boxNode["min"] as JArray;
        JArray maxArray = boxNode["max"] as JArray;
        Vector3 min = new Vector3(minArray[0].Value<float>(), minArray[1].Value<float>(), minArray[2].Value<float>());
        Vector3 max = new Vector3(maxArray[0].Value<float>(), maxArray[1].Value<float>(), maxArray[2].Value<float>());
        Vector3 rotatedMin = typeRotation * min;
        Vector3 rotatedMax = typeRotation * max;
        Vector3 newMin = Vector3.Min(rotatedMin, rotatedMax);
        Vector3 newMax = Vector3.Max(rotatedMin, rotatedMax);
        minArray[0] = newMin.x;
        minArray[1] = newMin.y;
        minArray[2] = newMin.z;
        maxArray[0] = newMax.x;
        maxArray[1] = newMax.y;
        maxArray[2] = newMax.z;
      }
      JObject result = new JObject();
      JArray colliders;
      if (parentType.TryGetValue<JArray>("colliders", out colliders))
      {
        JArray clone = colliders.DeepClone() as JArray;
        result["colliders"] = clone;
        foreach (JToken child in (IEnumerable<JToken>) clone.Children())
          RotateBox((JObject) child);
      }
      JArray providers;
      if (parentType.TryGetValue<JArray>("attachmentProviders", out providers))
      {
        JArray clone = providers.DeepClone() as JArray;
        result["attachmentProviders"] = clone;
        foreach (JToken child in (IEnumerable<JToken>) clone.Children())
          RotateBox((JObject) child);
      }
      JArray requirements;
      if (parentType.TryGetValue<JArray>("attachmentRequirements", out requirements))
      {
        JArray clone = requirements.DeepClone() as JArray;
        result["attachmentRequirements"] = clone;
        foreach (JObject child in (IEnumerable<JToken>) clone.Children())
        {
          RotateBox(child);
          JArray offsetArray = child["offset"] as JArray;
          // Requirement offsets are whole-block steps: read as ints, rotated and rounded, which
          // removes the small float error a 90° turn leaves behind.
          Vector3 offset = new Vector3((float) offsetArray[0].Value<int>(), (float) offsetArray[1].Value<int>(), (float) offsetArray[2].Value<int>());
          Vector3 rotatedOffset = typeRotation * offset;
          offsetArray[0] = Welremex.Math.RoundToInt(rotatedOffset.x);
          offsetArray[1] = Welremex.Math.RoundToInt(rotatedOffset.y);
          offsetArray[2] = Welremex.Math.RoundToInt(rotatedOffset.z);
        }
      }
      // Mesh transform keys are written only when the source has a mesh.
      if (parentType.ContainsKey("mesh"))
      {
        JObject meshRotationEuler;
        Quaternion meshRotation = parentType.TryGetValue<JObject>("meshRotationEuler", out meshRotationEuler) ? Quaternion.Euler(new Vector3()
        {
          x = meshRotationEuler.GetAsOrDefault<float>("x", 0.0f),
          y = meshRotationEuler.GetAsOrDefault<float>("y", 0.0f),
          z = meshRotationEuler.GetAsOrDefault<float>("z", 0.0f)
        }) : Quaternion.identity;
        // The type rotation is applied after the mesh's own rotation, and the product is stored
        // back as Euler angles.
        Vector3 eulerAngles = (typeRotation * meshRotation).eulerAngles;
        result["meshRotationEuler"] = new JObject()
        {
          {
            "x",
            eulerAngles.x
          },
          {
            "y",
            eulerAngles.y
          },
          {
            "z",
            eulerAngles.z
          }
        };
        JObject meshOffset;
        if (parentType.TryGetValue<JObject>("meshOffset", out meshOffset))
        {
          Vector3 offset = new Vector3(meshOffset.GetAsOrDefault<float>("x", 0.0f), meshOffset.GetAsOrDefault<float>("y", 0.0f), meshOffset.GetAsOrDefault<float>("z", 0.0f));
          // The offset turns with the type; scale is copied unchanged.
          Vector3 rotatedOffset = typeRotation * offset;
          result["meshOffset"] = new JObject()
          {
            {
              "x",
              rotatedOffset.x
            },
            {
              "y",
              rotatedOffset.y
            },
            {
              "z",
              rotatedOffset.z
            }
          };
        }
        JObject meshScale;
        if (parentType.TryGetValue<JObject>("meshScale", out meshScale))
        {
          Vector3 scale = new Vector3(meshScale.GetAsOrDefault<float>("x", 1f), meshScale.GetAsOrDefault<float>("y", 1f), meshScale.GetAsOrDefault<float>("z", 1f));
          result["meshScale"] = new JObject()
          {
            {
              "x",
              scale.x
            },
            {
              "y",
              scale.y
            },
            {
              "z",
              scale.z
            }
          };
        }
      }
      return result;
    }

    /// <summary>
    /// Makes a child named parentName + suffix holding the rotated geometry of parentDescription. A
    /// given front texture is set on the side the suffix faces, such as "sidex+" for suffix "x+".
    /// </summary>
    public static ItemTypesServer.ItemTypeRaw CreateRotatedChildType(
      string suffix,
      Quaternion suffixRot,
      string parentName,
      JObject parentDescription,
      string solidTextureFrontSideName = null)
    {
      JObject rotatedDescription = ItemTypesServer.BlockRotator.CreateRotatedTypeJObject(parentDescription, suffixRot);
      rotatedDescription["parentType"] = parentName;
      if (solidTextureFrontSideName != null)
        rotatedDescription["side" + suffix] = solidTextureFrontSideName;
      return new ItemTypesServer.ItemTypeRaw(parentName + suffix, rotatedDescription);
    }

    public static void CreateAndRegisterRotatedBlocks(
      Dictionary<string, ItemTypesServer.ItemTypeRaw> items,
      ItemTypesServer.ItemTypeRaw BaseType,
      string sideTopLit,
      string sideTopUnlit,
      string rotatedSideLit,
      string rotatedSideUnlit,
      string sideAllLit,
      JObject customDataLitOnly,
      JArray rotatedJSON)
    {
      // The four unlit children are built from the base description before it is edited below, and
      // use the unlit front texture.
      ItemTypesServer.ItemTypeRaw xPlus = ItemTypesServer.BlockRotator.CreateRotatedChildType("x+", Quaternion.identity, BaseType.name, BaseType.description, rotatedSideUnlit);
      ItemTypesServer.ItemTypeRaw xMinus = ItemTypesServer.BlockRotator.CreateRotatedChildType("x-", Quaternion.Euler(0.0f, 180f, 0.0f), BaseType.name, BaseType.description, rotatedSideUnlit);
      ItemTypesServer.ItemTypeRaw zPlus = ItemTypesServer.BlockRotator.CreateRotatedChildType("z+", Quaternion.Euler(0.0f, 270f, 0.0f), BaseType.name, BaseType.description, rotatedSideUnlit);
      ItemTypesServer.ItemTypeRaw zMinus = ItemTypesServer.BlockRotator.CreateRotatedChildType("z-", Quaternion.Euler(0.0f, 90f, 0.0f), BaseType.name, BaseType.description, rotatedSideUnlit);
      // Optional per-direction JSON is merged in the fixed order x+, x-, z+, z-, so rotatedJSON
      // needs at least four entries.
      if (rotatedJSON != null)
      {
        JsonMergeSettings mergeSettings = new JsonMergeSettings()
        {
          PropertyNameComparison = StringComparison.Ordinal
        };
        xPlus.description.Merge(rotatedJSON[0], mergeSettings);
        xMinus.description.Merge(rotatedJSON[1], mergeSettings);
        zPlus.description.Merge(rotatedJSON[2], mergeSettings);
        zMinus.description.Merge(rotatedJSON[3], mergeSettings);
      }
      JObject description = BaseType.description;
      // The base becomes the rotatable type pointing to its four rotated children.
      description["isRotatable"] = true;
      description["rotatablex+"] = xPlus.name;
      description["rotatablex-"] = xMinus.name;
      description["rotatablez+"] = zPlus.name;
      description["rotatablez-"] = zMinus.name;
      if (sideTopUnlit != null)
        description["sidey+"] = sideTopUnlit;
      items[xPlus.name] = xPlus;
      items[xMinus.name] = xMinus;
      items[zPlus.name] = zPlus;
      items[zMinus.name] = zMinus;
      items[BaseType.name] = BaseType;
      // Without lit custom data no lit set is made.
      if (customDataLitOnly == null)
        return;
      string litBaseName = BaseType.name + "lit";
      // The lit base starts as a deep copy of the already edited base description and is then made
      // its child.
      JObject litItemDescription = description.DeepClone() as JObject;
      ItemTypesServer.ItemTypeRaw RotatedTypeLit(string suffix, Quaternion rot)
      {
        // Applies the same Y-axis turns as the quaternions to the float custom-data offsets: x-
        // negates x and z, z+ maps (x, y, z) to (-z, y, x), z- to (z, y, -x). Example: offset (1,
        // 0, 0) for z- becomes (0, 0, -1), matching Euler(0, 90, 0).
        void RotateLegacyOffset(JObject node)
        {
          Vector3 offset = new Vector3(node.GetAsOrDefault<float>("offsetx", 0.0f), node.GetAsOrDefault<float>("offsety", 0.0f), node.GetAsOrDefault<float>("offsetz", 0.0f));
          switch (suffix)
          {
            case "x+":
              offset = new Vector3(offset.x, offset.y, offset.z);
              break;
            case "x-":
              offset = new Vector3(-offset.x, offset.y, -offset.z);
              break;
            case "z+":
              offset = new Vector3(-offset.z, offset.y, offset.x);
              break;
            case "z-":
              offset = new Vector3(offset.z, offset.y, -offset.x);
              break;
            default:
              throw new ArgumentException();
          }
          node["offsetx"] = offset.x;
          node["offsety"] = offset.y;
          node["offsetz"] = offset.z;
        }

        // Same mapping for integer injection point offsets, which use the capitalised keys
        // offsetX, offsetY and offsetZ.
        void RotateInjectionPoint(JObject point)
        {
          Welremex.Vector3Int offset = new Welremex.Vector3Int(point.GetAsOrDefault<int>("offsetX", 0), point.GetAsOrDefault<int>("offsetY", 0), point.GetAsOrDefault<int>("offsetZ", 0));
          switch (suffix)
          {
            case "x+":
              offset = new Welremex.Vector3Int(offset.x, offset.y, offset.z);
              break;
            case "x-":
              offset = new Welremex.Vector3Int(-offset.x, offset.y, -offset.z);
              break;
            case "z+":
              offset = new Welremex.Vector3Int(-offset.z, offset.y, offset.x);
              break;
            case "z-":
              offset = new Welremex.Vector3Int(offset.z, offset.y, -offset.x);
              break;
            default:
              throw new ArgumentException();
          }
          point["offsetX"] = offset.x;
          point["offsetY"] = offset.y;
          point["offsetZ"] = offset.z;
        }
        ItemTypesServer.ItemTypeRaw rotatedChild = ItemTypesServer.BlockRotator.CreateRotatedChildType(suffix, rot, litBaseName, litItemDescription, rotatedSideLit);
        // Each lit child gets its own deep copy of the lit custom data; only the torches.merged
        // offset and its injection points are rotated.
        JObject customData = customDataLitOnly.DeepClone() as JObject;
        JObject torches;
        JObject merged;
        if (customData.TryGetValue<JObject>("torches", out torches) && torches.TryGetValue<JObject>("merged", out merged))
        {
          RotateLegacyOffset(merged);
          JArray injectionPoints;
          if (merged.TryGetValue<JArray>("injectionPoints", out injectionPoints))
          {
            foreach (JToken injectionPoint in (IEnumerable<JToken>) injectionPoints.Children())
              RotateInjectionPoint(injectionPoint as JObject);
          }
        }
        rotatedChild.description["customData"] = customData;
        return rotatedChild;
      }
      // The lit base points to its own lit rotated children, not the unlit ones copied from the
      // base.
      litItemDescription["parentType"] = BaseType.name;
      litItemDescription["rotatablex+"] = litBaseName + "x+";
      litItemDescription["rotatablex-"] = litBaseName + "x-";
      litItemDescription["rotatablez+"] = litBaseName + "z+";
      litItemDescription["rotatablez-"] = litBaseName + "z-";
      // With no lit top texture, the copied unlit sidey+ is removed from the lit base.
      if (sideTopLit != null)
        litItemDescription["sidey+"] = sideTopLit;
      else
        litItemDescription.Remove("sidey+");
      if (sideAllLit != null)
        litItemDescription["sideall"] = sideAllLit;
      ItemTypesServer.ItemTypeRaw litBase = new ItemTypesServer.ItemTypeRaw(litBaseName, litItemDescription);
      ItemTypesServer.ItemTypeRaw litXPlus = RotatedTypeLit("x+", Quaternion.identity);
      ItemTypesServer.ItemTypeRaw litXMinus = RotatedTypeLit("x-", Quaternion.Euler(0.0f, 180f, 0.0f));
      ItemTypesServer.ItemTypeRaw litZPlus = RotatedTypeLit("z+", Quaternion.Euler(0.0f, 270f, 0.0f));
      ItemTypesServer.ItemTypeRaw litZMinus = RotatedTypeLit("z-", Quaternion.Euler(0.0f, 90f, 0.0f));
      items[litXPlus.name] = litXPlus;
      items[litXMinus.name] = litXMinus;
      items[litZPlus.name] = litZPlus;
      items[litZMinus.name] = litZMinus;
      items[litBase.name] = litBase;
    }

    /// <summary>
    /// Builds a non-physical slab at the bottom of the block (y from -0.5 to -0.35) with no drops
    /// and an outline mesh, and registers it with rotations and no lit variant; colorGoal is put
    /// after "#ff0000-&gt;" in its colors entry.
    /// </summary>
    public static void CreateAndRegisterJobOutlineType(
      Dictionary<string, ItemTypesServer.ItemTypeRaw> items,
      string name,
      string colorGoal)
    {
      ItemTypesServer.BlockRotator.CreateAndRegisterRotatedBlocks(items, new ItemTypesServer.ItemTypeRaw(name, new JObject()
      {
        {
          "colliders",
          new JArray()
          {
            new JObject()
            {
              {
                "min",
                new JArray()
                {
                  -0.5f,
                  -0.5f,
                  -0.5f
                }
              },
              {
                "max",
                new JArray()
                {
                  0.5f,
                  -0.35f,
                  0.5f
                }
              },
              {
                "impactsPhysics",
                false
              }
            }
          }
        },
        {
          "onRemoveAudio",
          "woodDeleteLight"
        },
        {
          "needsBase",
          true
        },
        {
          "isSolid",
          false
        },
        {
          "onRemove",
          new JArray()
        },
        {
          "mesh",
          "gamedata/meshes/outlinedblock.ply"
        },
        {
          "sideall",
          "outlinedblock"
        },
        {
          "customData",
          new JObject()
          {
            {
              "renderOnlyIfSelected",
              "commandtool"
            },
            {
              "warnRemoval",
              true
            },
            {
              "colors",
              new JArray()
              {
                new JValue(string.Format("#ff0000->{0}", colorGoal))
              }
            }
          }
        }
      }), null, null, null, null, null, null, null);
    }

    /// <summary>
    /// One generateBlocks file: its path for resolving relative paths, its index, and the parsed
    /// array, which is null for a non-array file.
    /// </summary>
    public struct BlockGeneratePatch : ModLoader.IPatch
    {
      private readonly int _ind;
      public JArray Data;
      public string FilePath;

      public readonly int Index => this._ind;

      public BlockGeneratePatch(string filePath, int index, JArray data)
      {
        this.FilePath = filePath;
        this._ind = index;
        this.Data = data;
      }
    }
  }
}
