/*
 * A vertical spacer, sent as a type byte and a variable-length height, and spawned as an empty
 * RectTransform of that height at the given insets.
 */
using Welremex;
using UnityEngine;

namespace NetworkUI.Items{
    /// <summary>Hmm wonder what this is?</summary>
    [NetworkUIBlockType((byte)ENetworkBlockType.EmptySpace)]
    public class EmptySpace : IItem{
        public int Height;
        public EmptySpace(){ }
        public EmptySpace(int height){
            Height = height;
        }
        
        public void Serialize(ByteBuilder b){
            b.Write((byte)ENetworkBlockType.EmptySpace);
            b.WriteVariable(Height);
        }
        
        public EmptySpace Deserialize(ByteReader reader){
            Height = reader.ReadVariableInt();
            return this;
        }
        
        public SpawnResult Spawn(NetworkMenu rootMenu, RectTransform parent, float insetTop, float insetSide, float width)
        {
            // A non-positive width makes CreateContainer stretch to the parent's right edge; the
            // container needs no further setup.
            var newContainer = CommonMethods.CreateContainer("empty-container", parent, insetSide, insetTop, width, Height);
            return new SpawnResult(Height);
        }
    }
}
