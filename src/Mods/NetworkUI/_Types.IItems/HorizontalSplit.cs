/*
 * A deprecated two-item split kept only as a serialization shim. Serialize rewrites it as a
 * HorizontalRow, and the receiver reads and spawns that row, which is why its Spawn throws. A
 * deprecation warning is logged on the first construction.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using Newtonsoft.Json.Linq;
using Welremex;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Extensions = Newtonsoft.Json.Linq.Extensions;

namespace NetworkUI.Items{
    [NetworkUIBlockType((byte)ENetworkBlockType.HorizontalSplit)]
    public class HorizontalSplit : IItem
    {
        /// <summary>
        /// Absolute treats SplitLocation as the left item's width in pixels; Relative ignores
        /// SplitLocation on the wire and gives both items width 100.
        /// </summary>
        public enum ESplitType : byte { Relative, Absolute }
        
        public IItem LeftItem, RightItem;
        public int Height;
        public float SplitLocation;
        public ESplitType SplitType;
        public int MarginExternal, MarginInternal;

        private static bool warnedObsolete;
        
        public HorizontalSplit(){
            if (!warnedObsolete){
                warnedObsolete = true;
                Log.WriteWarning("Using legacy API: HorizontalSplit is deprecated and emulated using HorizontalRow");
            }
        }
        
        /// <summary>
        /// Chaining to this() runs the parameterless constructor first, so the deprecation warning
        /// fires here too.
        /// </summary>
        public HorizontalSplit(IItem LeftItem, IItem RightItem, int Height=30,
            float SplitLocation=0.5f, ESplitType SplitType=ESplitType.Relative,
            int MarginExternal=0, int MarginInternal=0) : this()
        {
            this.SplitType = SplitType;
            this.LeftItem = LeftItem;
            this.RightItem = RightItem;
            this.Height = Height;
            this.SplitLocation = SplitLocation;
            this.MarginExternal = MarginExternal;
            this.MarginInternal = MarginInternal;
        }
        
        /// <summary>
        /// MarginExternal becomes the row's left inset, and the gap between the items is fixed at
        /// 2. Example: Absolute with SplitLocation 120.4 yields widths 120 and 100.
        /// </summary>
        public void Serialize(ByteBuilder b){
            var newItem = new HorizontalRow();
            newItem.Height = Height;
            newItem.InsetLeft = MarginExternal;
            newItem.MarginBetweenItems = 2;
            newItem.Items = new List<(IItem, int)>(2);
            if (SplitType == ESplitType.Absolute){
                newItem.Items.Add((this.LeftItem, Mathf.RoundToInt(SplitLocation)));
                newItem.Items.Add((this.RightItem, 100));
            }else{
                newItem.Items.Add((this.LeftItem, 100));
                newItem.Items.Add((this.RightItem, 100));
            }
            newItem.Serialize(b);
        }

        /// <summary>
        /// Implemented explicitly, so it is reachable only through an IItem reference.
        /// </summary>
        SpawnResult IItem.Spawn(NetworkMenu rootMenu, RectTransform rectParent, float insetTop, float insetSide, float width) => throw new NotSupportedException("HorizontalSplit is sent as a HorizontalRow and is never spawned directly");
    }
}
