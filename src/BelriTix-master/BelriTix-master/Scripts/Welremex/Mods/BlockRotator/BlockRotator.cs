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
    public static ModLoader.AsyncPatchLoader<ItemTypesServer.BlockRotator.BlockGeneratePatch> Patches = new ModLoader.AsyncPatchLoader<ItemTypesServer.BlockRotator.BlockGeneratePatch>();

    [ModLoader.ModCallback(ModLoader.EModCallbackType.OnAssemblyLoaded, "blockgenerator.registerjsonfilehandlers")]
    public static void RegisterJSONFileHandlers(string assemblyPath)
    {
      ModLoader.RegisterJSONFileHandler("generateBlocks", (Action<string, int, JObject>) ((path, index, node) => ItemTypesServer.BlockRotator.Patches.AddPatchAsync((Func<ItemTypesServer.BlockRotator.BlockGeneratePatch>) (() => new ItemTypesServer.BlockRotator.BlockGeneratePatch(path, index, JSONHelper.DeserializeToToken(path) as JArray)))));
    }

    [ModLoader.ModCallback(ModLoader.EModCallbackType.AddItemTypes, "blockgenerator.generateblocks")]
    [ModLoader.ModDocumentation("Processes the generateBlocks patches; furnaces, guard outline blocks etc")]
    public static void AddLitTypes(Dictionary<string, ItemTypesServer.ItemTypeRaw> items)
    {
      ItemTypesServer.BlockRotator.Patches.Consume((Action<ItemTypesServer.BlockRotator.BlockGeneratePatch>) (patch =>
      {
        if (patch.Data == null)
          return;
        Dictionary<string, ItemTypesServer.ItemTypeRaw> newItems = new Dictionary<string, ItemTypesServer.ItemTypeRaw>();
        foreach (JToken child in (IEnumerable<JToken>) patch.Data.Children())
        {
          if (child is JObject jobject)
          {
            try
            {
              switch (jobject.Value<string>((object) "generateType"))
              {
                case "jobOutline":
                  ItemTypesServer.BlockRotator.CreateAndRegisterJobOutlineType(newItems, jobject.Value<string>((object) "typeName"), jobject.Value<string>((object) "outlineColor"));
                  continue;
                case "rotateBlock":
                  ItemTypesServer.BlockRotator.CreateAndRegisterRotatedBlocks(newItems, new ItemTypesServer.ItemTypeRaw(jobject.Value<string>((object) "typeName"), child[(object) "baseType"] as JObject), jobject.GetAsOrDefault<string>("sideTopLit", (string) null), jobject.GetAsOrDefault<string>("sideTopUnLit", (string) null), jobject.GetAsOrDefault<string>("sideFrontLit", (string) null), jobject.GetAsOrDefault<string>("sideFrontUnlit", (string) null), jobject.GetAsOrDefault<string>("sideAllLit", (string) null), child[(object) "litTypeCustomData"] as JObject, child[(object) "rotatedTypeJSON"] as JArray);
                  continue;
                case "trap":
                  ItemTypesServer.BlockRotator.CreateAndRegisterTrapType(newItems, jobject, false);
                  continue;
                case "trapSideways":
                  ItemTypesServer.BlockRotator.CreateAndRegisterTrapType(newItems, jobject, true);
                  continue;
                case "sapling":
                  ItemTypesServer.BlockRotator.CreateAndRegisterSaplingType(newItems, jobject);
                  continue;
                case "playersapling":
                  ItemTypesServer.BlockRotator.CreateAndRegisterPlayerSaplingType(newItems, jobject);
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
        string directoryName = Path.GetDirectoryName(patch.FilePath);
        foreach (KeyValuePair<string, ItemTypesServer.ItemTypeRaw> keyValuePair in newItems)
        {
          ItemTypesServer.ResolveRelativePathsOnTypesJSONOneType(directoryName, keyValuePair.Value.description);
          items[keyValuePair.Key] = keyValuePair.Value;
        }
      }));
      ItemTypesServer.BlockRotator.Patches = (ModLoader.AsyncPatchLoader<ItemTypesServer.BlockRotator.BlockGeneratePatch>) null;
    }

    internal static JObject CreateTrapBehaviour(
      string trapName,
      string trapPart,
      JObject trapConfig = null)
    {
      JObject behaviour = new JObject()
      {
        {
          "id",
          (JToken) "trap"
        },
        {
          "trapName",
          (JToken) trapName
        },
        {
          "trapPart",
          (JToken) trapPart
        }
      };
      if (trapConfig != null)
        behaviour["trapConfig"] = (JToken) trapConfig;
      return behaviour;
    }

    public static void CreateAndRegisterSaplingType(
      Dictionary<string, ItemTypesServer.ItemTypeRaw> newItems,
      JObject dataObj)
    {
      string typeName = dataObj.Value<string>((object) "typeName");
      string leavesType = dataObj.Value<string>((object) "leavesType");
      string logType = dataObj.Value<string>((object) "logType");
      string color = dataObj.Value<string>((object) "color");
      int index = dataObj.Value<int>((object) "index");
      newItems[typeName] = new ItemTypesServer.ItemTypeRaw(typeName, ItemTypesServer.BlockRotator.NewSaplingType(color));
      GrowableBlocks.GrowablePatchHandler.QueuePatch((GrowableBlocks.GrowablePatchHandler.IGrowablePatch) new GrowableBlocks.GrowablePatchHandler.SaplingPatch(index, ItemTypesServer.BlockRotator.NewSaplingGrowable(typeName, leavesType, logType)));
    }

    public static void CreateAndRegisterPlayerSaplingType(
      Dictionary<string, ItemTypesServer.ItemTypeRaw> newItems,
      JObject dataObj)
    {
      string typeName = dataObj.Value<string>((object) "typeName");
      string color = dataObj.Value<string>((object) "color");
      float heightMin = dataObj.GetAsOrDefault<float>("heightMin", 3.5f);
      float heightMax = dataObj.GetAsOrDefault<float>("heightMax", 8f);
      float growthMin = dataObj.GetAsOrDefault<float>("growthMin", 18f);
      float growthMax = dataObj.GetAsOrDefault<float>("growthMax", 23f);
      newItems[typeName] = new ItemTypesServer.ItemTypeRaw(typeName, ItemTypesServer.BlockRotator.NewPlayerSaplingType(color, growthMin, growthMax, heightMin, heightMax));
    }

    public static JObject NewSaplingGrowable(
      string typeName,
      string leavesName,
      string logName)
    {
      return new JObject()
      {
        {
          "blocks",
          (JToken) new JArray()
          {
            (JToken) new JObject()
            {
              {
                "blocks",
                (JToken) new JArray()
                {
                  (JToken) new JObject()
                  {
                    {
                      "x",
                      (JToken) 0
                    },
                    {
                      "y",
                      (JToken) 0
                    },
                    {
                      "z",
                      (JToken) 0
                    }
                  },
                  (JToken) new JObject()
                  {
                    {
                      "x",
                      (JToken) 0
                    },
                    {
                      "y",
                      (JToken) 1
                    },
                    {
                      "z",
                      (JToken) 0
                    }
                  },
                  (JToken) new JObject()
                  {
                    {
                      "x",
                      (JToken) 0
                    },
                    {
                      "y",
                      (JToken) 2
                    },
                    {
                      "z",
                      (JToken) 0
                    }
                  },
                  (JToken) new JObject()
                  {
                    {
                      "x",
                      (JToken) 0
                    },
                    {
                      "y",
                      (JToken) 3
                    },
                    {
                      "z",
                      (JToken) 0
                    }
                  }
                }
              },
              {
                "type",
                (JToken) logName
              }
            },
            (JToken) new JObject()
            {
              {
                "blocks",
                (JToken) new JArray()
                {
                  (JToken) new JObject()
                  {
                    {
                      "x",
                      (JToken) 1
                    },
                    {
                      "y",
                      (JToken) 3
                    },
                    {
                      "z",
                      (JToken) 1
                    }
                  },
                  (JToken) new JObject()
                  {
                    {
                      "x",
                      (JToken) 1
                    },
                    {
                      "y",
                      (JToken) 3
                    },
                    {
                      "z",
                      (JToken) 0
                    }
                  },
                  (JToken) new JObject()
                  {
                    {
                      "x",
                      (JToken) 1
                    },
                    {
                      "y",
                      (JToken) 3
                    },
                    {
                      "z",
                      (JToken) (-1)
                    }
                  },
                  (JToken) new JObject()
                  {
                    {
                      "x",
                      (JToken) 0
                    },
                    {
                      "y",
                      (JToken) 3
                    },
                    {
                      "z",
                      (JToken) (-1)
                    }
                  },
                  (JToken) new JObject()
                  {
                    {
                      "x",
                      (JToken) (-1)
                    },
                    {
                      "y",
                      (JToken) 3
                    },
                    {
                      "z",
                      (JToken) (-1)
                    }
                  },
                  (JToken) new JObject()
                  {
                    {
                      "x",
                      (JToken) (-1)
                    },
                    {
                      "y",
                      (JToken) 3
                    },
                    {
                      "z",
                      (JToken) 0
                    }
                  },
                  (JToken) new JObject()
                  {
                    {
                      "x",
                      (JToken) (-1)
                    },
                    {
                      "y",
                      (JToken) 3
                    },
                    {
                      "z",
                      (JToken) 1
                    }
                  },
                  (JToken) new JObject()
                  {
                    {
                      "x",
                      (JToken) 0
                    },
                    {
                      "y",
                      (JToken) 3
                    },
                    {
                      "z",
                      (JToken) 1
                    }
                  },
                  (JToken) new JObject()
                  {
                    {
                      "x",
                      (JToken) 0
                    },
                    {
                      "y",
                      (JToken) 4
                    },
                    {
                      "z",
                      (JToken) 0
                    }
                  }
                }
              },
              {
                "type",
                (JToken) leavesName
              }
            }
          }
        },
        {
          "growthType",
          (JToken) "Always"
        },
        {
          "identifier",
          (JToken) typeName
        },
        {
          "patchType",
          (JToken) "saplingType"
        },
        {
          "randomGrowthStartMax",
          (JToken) 0.42857d
        },
        {
          "saplingStage",
          (JToken) new JObject()
          {
            {
              "growthTime",
              (JToken) 21
            },
            {
              "type",
              (JToken) typeName
            }
          }
        }
      };
    }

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
          (JToken) new JArray()
          {
            (JToken) new JObject()
            {
              {
                "id",
                (JToken) "playersapling"
              },
              {
                "growthTimeMin",
                (JToken) minGrowthHours
              },
              {
                "growthTimeMax",
                (JToken) maxGrowthHours
              },
              {
                "heightMin",
                (JToken) heightMin
              },
              {
                "heightMax",
                (JToken) heightMax
              }
            }
          }
        },
        {
          "colliders",
          (JToken) new JArray()
          {
            (JToken) new JObject()
            {
              {
                "impactsPhysics",
                (JToken) false
              },
              {
                "max",
                (JToken) new JArray()
                {
                  (JToken) 0.25,
                  (JToken) 0.0,
                  (JToken) 0.25
                }
              },
              {
                "min",
                (JToken) new JArray()
                {
                  (JToken) (-0.25),
                  (JToken) (-0.5),
                  (JToken) (-0.25)
                }
              }
            }
          }
        },
        {
          "customData",
          (JToken) new JObject()
          {
            {
              "colors",
              (JToken) new JArray()
              {
                (JToken) "#ff0000->#542909",
                (JToken) ("#00ff00->#" + color)
              }
            }
          }
        },
        {
          "icon",
          (JToken) "gamedata/textures/icons/sapling.png"
        },
        {
          "isSolid",
          (JToken) false
        },
        {
          "mesh",
          (JToken) "gamedata/meshes/sapling.ply"
        },
        {
          "needsBase",
          (JToken) true
        },
        {
          "onPlaceAudio",
          (JToken) "woodPlace"
        },
        {
          "onRemoveAudio",
          (JToken) "grassDelete"
        },
        {
          "onRemoveType",
          (JToken) "sapling"
        },
        {
          "requiredFertilityBelow",
          (JToken) 1
        },
        {
          "sideall",
          (JToken) "neutral"
        }
      };
    }

    public static JObject NewSaplingType(string color)
    {
      return new JObject()
      {
        {
          "categories",
          (JToken) new JArray()
          {
            (JToken) "decorative",
            (JToken) "sapling"
          }
        },
        {
          "colliders",
          (JToken) new JArray()
          {
            (JToken) new JObject()
            {
              {
                "impactsPhysics",
                (JToken) false
              },
              {
                "max",
                (JToken) new JArray()
                {
                  (JToken) 0.25,
                  (JToken) 0.0,
                  (JToken) 0.25
                }
              },
              {
                "min",
                (JToken) new JArray()
                {
                  (JToken) (-0.25),
                  (JToken) (-0.5),
                  (JToken) (-0.25)
                }
              }
            }
          }
        },
        {
          "customData",
          (JToken) new JObject()
          {
            {
              "colors",
              (JToken) new JArray()
              {
                (JToken) "#ff0000->#542909",
                (JToken) ("#00ff00->#" + color)
              }
            }
          }
        },
        {
          "icon",
          (JToken) "gamedata/textures/icons/sapling.png"
        },
        {
          "isSolid",
          (JToken) false
        },
        {
          "mesh",
          (JToken) "gamedata/meshes/sapling.ply"
        },
        {
          "needsBase",
          (JToken) true
        },
        {
          "onPlaceAudio",
          (JToken) "woodPlace"
        },
        {
          "onRemoveAudio",
          (JToken) "grassDelete"
        },
        {
          "onRemoveType",
          (JToken) "sapling"
        },
        {
          "requiredFertilityBelow",
          (JToken) 1
        },
        {
          "sideall",
          (JToken) "neutral"
        }
      };
    }

    public static void CreateAndRegisterTrapType(
      Dictionary<string, ItemTypesServer.ItemTypeRaw> newItems,
      JObject dataObj,
      bool isSideways)
    {
      void AddTrapBehaviour(JObject type, JObject behaviourType)
      {
        JArray behaviours;
        if (!type.TryGetValue<JArray>("attachBehaviour", out behaviours))
        {
          behaviours = new JArray();
          type["attachBehaviour"] = (JToken) behaviours;
        }
        behaviours.Add((JToken) behaviourType);
      }
      void AddDropType(JObject type, string dropType)
      {
        JToken existing;
        if (type.TryGetValue("onRemove", out existing) || type.TryGetValue("onRemoveType", out existing) || type.TryGetValue("onRemoveAmount", out existing))
          return;
        type["onRemoveType"] = (JToken) dropType;
      }
      string trapName = dataObj.Value<string>((object) "trapName");
      JObject baseType = (JObject) dataObj["baseType"];
      JObject trapConfig = (JObject) dataObj["trapConfig"];
      JObject typeLoaded = (JObject) baseType.DeepClone();
      JObject typePartial = (JObject) baseType.DeepClone();
      JObject typeEmpty = (JObject) baseType.DeepClone();
      void RegisterType(string name, ItemTypesServer.ItemTypeRaw type)
      {
        newItems[name] = type;
      }
      JToken jtoken;
      if (dataObj.TryGetValue("typeLoaded", out jtoken))
        typeLoaded.Merge((object) jtoken, new JsonMergeSettings()
        {
          PropertyNameComparison = StringComparison.Ordinal
        });
      if (dataObj.TryGetValue("typePartial", out jtoken))
        typePartial.Merge((object) jtoken, new JsonMergeSettings()
        {
          PropertyNameComparison = StringComparison.Ordinal
        });
      if (dataObj.TryGetValue("typeEmpty", out jtoken))
        typeEmpty.Merge((object) jtoken, new JsonMergeSettings()
        {
          PropertyNameComparison = StringComparison.Ordinal
        });
      if (isSideways)
      {
        typeLoaded["parentType"] = (JToken) trapName;
        typePartial["parentType"] = (JToken) trapName;
        string loadedName = trapName + "_loaded";
        string partialName = trapName + "_partial";
        string emptyName = trapName;
        void MakeRotatedTrap(string suffix, Quaternion rot)
        {
          string rotatedName = trapName + suffix;
          JObject rotatedLoaded = ItemTypesServer.BlockRotator.CreateRotatedTypeJObject(typeLoaded, rot);
          JObject rotatedPartial = ItemTypesServer.BlockRotator.CreateRotatedTypeJObject(typePartial, rot);
          JObject rotatedEmpty = ItemTypesServer.BlockRotator.CreateRotatedTypeJObject(typeEmpty, rot);
          rotatedLoaded["parentType"] = (JToken) loadedName;
          rotatedPartial["parentType"] = (JToken) partialName;
          rotatedEmpty["parentType"] = (JToken) emptyName;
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
          rotatedConfig["style"] = (JToken) style;
          AddTrapBehaviour(rotatedLoaded, ItemTypesServer.BlockRotator.CreateTrapBehaviour(rotatedName, "loaded"));
          AddTrapBehaviour(rotatedPartial, ItemTypesServer.BlockRotator.CreateTrapBehaviour(rotatedName, "partial"));
          AddTrapBehaviour(rotatedEmpty, ItemTypesServer.BlockRotator.CreateTrapBehaviour(rotatedName, "empty", rotatedConfig));
          string name1 = rotatedName + "_loaded";
          string name2 = rotatedName + "_partial";
          string str1 = rotatedName;
          AddDropType(rotatedLoaded, trapName);
          AddDropType(rotatedPartial, trapName);
          AddDropType(rotatedEmpty, trapName);
          RegisterType(name1, new ItemTypesServer.ItemTypeRaw(name1, rotatedLoaded));
          RegisterType(name2, new ItemTypesServer.ItemTypeRaw(name2, rotatedPartial));
          RegisterType(str1, new ItemTypesServer.ItemTypeRaw(str1, rotatedEmpty));
        }
        MakeRotatedTrap("x+", Quaternion.identity);
        MakeRotatedTrap("x-", Quaternion.Euler(0.0f, 180f, 0.0f));
        MakeRotatedTrap("z+", Quaternion.Euler(0.0f, 270f, 0.0f));
        MakeRotatedTrap("z-", Quaternion.Euler(0.0f, 90f, 0.0f));
        typeEmpty["isRotatable"] = (JToken) true;
        typeEmpty["rotatablex+"] = (JToken) (trapName + "x+");
        typeEmpty["rotatablex-"] = (JToken) (trapName + "x-");
        typeEmpty["rotatablez+"] = (JToken) (trapName + "z+");
        typeEmpty["rotatablez-"] = (JToken) (trapName + "z-");
        RegisterType(emptyName, new ItemTypesServer.ItemTypeRaw(emptyName, typeEmpty));
        RegisterType(loadedName, new ItemTypesServer.ItemTypeRaw(loadedName, typeLoaded));
        RegisterType(partialName, new ItemTypesServer.ItemTypeRaw(partialName, typePartial));
      }
      else
      {
        AddTrapBehaviour(typeLoaded, ItemTypesServer.BlockRotator.CreateTrapBehaviour(trapName, "loaded"));
        AddTrapBehaviour(typePartial, ItemTypesServer.BlockRotator.CreateTrapBehaviour(trapName, "partial"));
        AddTrapBehaviour(typeEmpty, ItemTypesServer.BlockRotator.CreateTrapBehaviour(trapName, "empty", trapConfig));
        string str1 = trapName + "_loaded";
        string str2 = trapName + "_partial";
        string str3 = trapName;
        AddDropType(typeLoaded, str3);
        AddDropType(typePartial, str3);
        newItems[str1] = new ItemTypesServer.ItemTypeRaw(str1, typeLoaded);
        newItems[str2] = new ItemTypesServer.ItemTypeRaw(str2, typePartial);
        newItems[str3] = new ItemTypesServer.ItemTypeRaw(str3, typeEmpty);
      }
    }

    public static JObject CreateRotatedTypeJObject(
      JObject parentType,
      Quaternion typeRotation)
    {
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
        minArray[0] = (JToken) newMin.x;
        minArray[1] = (JToken) newMin.y;
        minArray[2] = (JToken) newMin.z;
        maxArray[0] = (JToken) newMax.x;
        maxArray[1] = (JToken) newMax.y;
        maxArray[2] = (JToken) newMax.z;
      }
      JObject result = new JObject();
      JArray colliders;
      if (parentType.TryGetValue<JArray>("colliders", out colliders))
      {
        JArray clone = colliders.DeepClone() as JArray;
        result["colliders"] = (JToken) clone;
        foreach (JToken child in (IEnumerable<JToken>) clone.Children())
          RotateBox((JObject) child);
      }
      JArray providers;
      if (parentType.TryGetValue<JArray>("attachmentProviders", out providers))
      {
        JArray clone = providers.DeepClone() as JArray;
        result["attachmentProviders"] = (JToken) clone;
        foreach (JToken child in (IEnumerable<JToken>) clone.Children())
          RotateBox((JObject) child);
      }
      JArray requirements;
      if (parentType.TryGetValue<JArray>("attachmentRequirements", out requirements))
      {
        JArray clone = requirements.DeepClone() as JArray;
        result["attachmentRequirements"] = (JToken) clone;
        foreach (JObject child in (IEnumerable<JToken>) clone.Children())
        {
          RotateBox(child);
          JArray offsetArray = child["offset"] as JArray;
          Vector3 offset = new Vector3((float) offsetArray[0].Value<int>(), (float) offsetArray[1].Value<int>(), (float) offsetArray[2].Value<int>());
          Vector3 v = typeRotation * offset;
          offsetArray[0] = (JToken) Welremex.Math.RoundToInt(v.x);
          offsetArray[1] = (JToken) Welremex.Math.RoundToInt(v.y);
          offsetArray[2] = (JToken) Welremex.Math.RoundToInt(v.z);
        }
      }
      if (parentType.ContainsKey("mesh"))
      {
        JObject property1;
        Quaternion rhs = parentType.TryGetValue<JObject>("meshRotationEuler", out property1) ? Quaternion.Euler(new Vector3()
        {
          x = property1.GetAsOrDefault<float>("x", 0.0f),
          y = property1.GetAsOrDefault<float>("y", 0.0f),
          z = property1.GetAsOrDefault<float>("z", 0.0f)
        }) : Quaternion.identity;
        Vector3 eulerAngles = (typeRotation * rhs).eulerAngles;
        result["meshRotationEuler"] = (JToken) new JObject()
        {
          {
            "x",
            (JToken) eulerAngles.x
          },
          {
            "y",
            (JToken) eulerAngles.y
          },
          {
            "z",
            (JToken) eulerAngles.z
          }
        };
        JObject meshOffset;
        if (parentType.TryGetValue<JObject>("meshOffset", out meshOffset))
        {
          Vector3 v = new Vector3(meshOffset.GetAsOrDefault<float>("x", 0.0f), meshOffset.GetAsOrDefault<float>("y", 0.0f), meshOffset.GetAsOrDefault<float>("z", 0.0f));
          Vector3 vector3 = typeRotation * v;
          result["meshOffset"] = (JToken) new JObject()
          {
            {
              "x",
              (JToken) vector3.x
            },
            {
              "y",
              (JToken) vector3.y
            },
            {
              "z",
              (JToken) vector3.z
            }
          };
        }
        JObject meshScale;
        if (parentType.TryGetValue<JObject>("meshScale", out meshScale))
        {
          Vector3 v = new Vector3(meshScale.GetAsOrDefault<float>("x", 1f), meshScale.GetAsOrDefault<float>("y", 1f), meshScale.GetAsOrDefault<float>("z", 1f));
          Vector3 vector3 = v;
          result["meshScale"] = (JToken) new JObject()
          {
            {
              "x",
              (JToken) vector3.x
            },
            {
              "y",
              (JToken) vector3.y
            },
            {
              "z",
              (JToken) vector3.z
            }
          };
        }
      }
      return result;
    }

    public static ItemTypesServer.ItemTypeRaw CreateRotatedChildType(
      string suffix,
      Quaternion suffixRot,
      string parentName,
      JObject parentDescription,
      string solidTextureFrontSideName = null)
    {
      JObject rotatedDescription = ItemTypesServer.BlockRotator.CreateRotatedTypeJObject(parentDescription, suffixRot);
      rotatedDescription["parentType"] = (JToken) parentName;
      if (solidTextureFrontSideName != null)
        rotatedDescription["side" + suffix] = (JToken) solidTextureFrontSideName;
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
      ItemTypesServer.ItemTypeRaw xPlus = ItemTypesServer.BlockRotator.CreateRotatedChildType("x+", Quaternion.identity, BaseType.name, BaseType.description, rotatedSideUnlit);
      ItemTypesServer.ItemTypeRaw xMinus = ItemTypesServer.BlockRotator.CreateRotatedChildType("x-", Quaternion.Euler(0.0f, 180f, 0.0f), BaseType.name, BaseType.description, rotatedSideUnlit);
      ItemTypesServer.ItemTypeRaw zPlus = ItemTypesServer.BlockRotator.CreateRotatedChildType("z+", Quaternion.Euler(0.0f, 270f, 0.0f), BaseType.name, BaseType.description, rotatedSideUnlit);
      ItemTypesServer.ItemTypeRaw zMinus = ItemTypesServer.BlockRotator.CreateRotatedChildType("z-", Quaternion.Euler(0.0f, 90f, 0.0f), BaseType.name, BaseType.description, rotatedSideUnlit);
      if (rotatedJSON != null)
      {
        JsonMergeSettings mergeSettings = new JsonMergeSettings()
        {
          PropertyNameComparison = StringComparison.Ordinal
        };
        xPlus.description.Merge((object) rotatedJSON[0], mergeSettings);
        xMinus.description.Merge((object) rotatedJSON[1], mergeSettings);
        zPlus.description.Merge((object) rotatedJSON[2], mergeSettings);
        zMinus.description.Merge((object) rotatedJSON[3], mergeSettings);
      }
      JObject description = BaseType.description;
      description["isRotatable"] = (JToken) true;
      description["rotatablex+"] = (JToken) xPlus.name;
      description["rotatablex-"] = (JToken) xMinus.name;
      description["rotatablez+"] = (JToken) zPlus.name;
      description["rotatablez-"] = (JToken) zMinus.name;
      if (sideTopUnlit != null)
        description["sidey+"] = (JToken) sideTopUnlit;
      items[xPlus.name] = xPlus;
      items[xMinus.name] = xMinus;
      items[zPlus.name] = zPlus;
      items[zMinus.name] = zMinus;
      items[BaseType.name] = BaseType;
      if (customDataLitOnly == null)
        return;
      string litBaseName = BaseType.name + "lit";
      JObject litItemDescription = description.DeepClone() as JObject;
      ItemTypesServer.ItemTypeRaw RotatedTypeLit(string suffix, Quaternion rot)
      {
        void RotateLegacyOffset(JObject node)
        {
          Vector3 v = new Vector3(node.GetAsOrDefault<float>("offsetx", 0.0f), node.GetAsOrDefault<float>("offsety", 0.0f), node.GetAsOrDefault<float>("offsetz", 0.0f));
          switch (suffix)
          {
            case "x+":
              v = new Vector3(v.x, v.y, v.z);
              break;
            case "x-":
              v = new Vector3(-v.x, v.y, -v.z);
              break;
            case "z+":
              v = new Vector3(-v.z, v.y, v.x);
              break;
            case "z-":
              v = new Vector3(v.z, v.y, -v.x);
              break;
            default:
              throw new ArgumentException();
          }
          node["offsetx"] = (JToken) v.x;
          node["offsety"] = (JToken) v.y;
          node["offsetz"] = (JToken) v.z;
        }

        void RotateInjectionPoint(JObject point)
        {
          Welremex.Vector3Int v = new Welremex.Vector3Int(point.GetAsOrDefault<int>("offsetX", 0), point.GetAsOrDefault<int>("offsetY", 0), point.GetAsOrDefault<int>("offsetZ", 0));
          switch (suffix)
          {
            case "x+":
              v = new Welremex.Vector3Int(v.x, v.y, v.z);
              break;
            case "x-":
              v = new Welremex.Vector3Int(-v.x, v.y, -v.z);
              break;
            case "z+":
              v = new Welremex.Vector3Int(-v.z, v.y, v.x);
              break;
            case "z-":
              v = new Welremex.Vector3Int(v.z, v.y, -v.x);
              break;
            default:
              throw new ArgumentException();
          }
          point["offsetX"] = (JToken) v.x;
          point["offsetY"] = (JToken) v.y;
          point["offsetZ"] = (JToken) v.z;
        }
        ItemTypesServer.ItemTypeRaw rotatedChild = ItemTypesServer.BlockRotator.CreateRotatedChildType(suffix, rot, litBaseName, litItemDescription, rotatedSideLit);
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
        rotatedChild.description["customData"] = (JToken) customData;
        return rotatedChild;
      }
      litItemDescription["parentType"] = (JToken) BaseType.name;
      litItemDescription["rotatablex+"] = (JToken) (litBaseName + "x+");
      litItemDescription["rotatablex-"] = (JToken) (litBaseName + "x-");
      litItemDescription["rotatablez+"] = (JToken) (litBaseName + "z+");
      litItemDescription["rotatablez-"] = (JToken) (litBaseName + "z-");
      if (sideTopLit != null)
        litItemDescription["sidey+"] = (JToken) sideTopLit;
      else
        litItemDescription.Remove("sidey+");
      if (sideAllLit != null)
        litItemDescription["sideall"] = (JToken) sideAllLit;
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

    public static void CreateAndRegisterJobOutlineType(
      Dictionary<string, ItemTypesServer.ItemTypeRaw> items,
      string name,
      string colorGoal)
    {
      ItemTypesServer.BlockRotator.CreateAndRegisterRotatedBlocks(items, new ItemTypesServer.ItemTypeRaw(name, new JObject()
      {
        {
          "colliders",
          (JToken) new JArray()
          {
            (JToken) new JObject()
            {
              {
                "min",
                (JToken) new JArray()
                {
                  (JToken) (-0.5f),
                  (JToken) (-0.5f),
                  (JToken) (-0.5f)
                }
              },
              {
                "max",
                (JToken) new JArray()
                {
                  (JToken) 0.5f,
                  (JToken) (-0.35f),
                  (JToken) 0.5f
                }
              },
              {
                "impactsPhysics",
                (JToken) false
              }
            }
          }
        },
        {
          "onRemoveAudio",
          (JToken) "woodDeleteLight"
        },
        {
          "needsBase",
          (JToken) true
        },
        {
          "isSolid",
          (JToken) false
        },
        {
          "onRemove",
          (JToken) new JArray()
        },
        {
          "mesh",
          (JToken) "gamedata/meshes/outlinedblock.ply"
        },
        {
          "sideall",
          (JToken) "outlinedblock"
        },
        {
          "customData",
          (JToken) new JObject()
          {
            {
              "renderOnlyIfSelected",
              (JToken) "commandtool"
            },
            {
              "warnRemoval",
              (JToken) true
            },
            {
              "colors",
              (JToken) new JArray()
              {
                (JToken) new JValue(string.Format("#ff0000->{0}", (object) colorGoal))
              }
            }
          }
        }
      }), (string) null, (string) null, (string) null, (string) null, (string) null, (JObject) null, (JArray) null);
    }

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
