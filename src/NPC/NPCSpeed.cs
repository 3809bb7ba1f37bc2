/*
 * Holds an NPC speed together with its multiplier and a byte copy of the speed, scaled by 50 and
 * rounded.
 */
namespace NPC
{
    using Newtonsoft.Json.Linq;
    using Welremex;
    using UnityEngine;

    public struct NPCSpeed
    {
        public float Speed;
        public float Multiplier;
        public byte ValueByte;
        public NPCSpeed(float speed)
        {
            Speed = speed;
            Multiplier = 1;
            ValueByte  = (byte)Mathf.RoundToInt(Speed * 50);
        }

        public NPCSpeed(float multiplier, float speed)
        {
            Multiplier = multiplier;
            // Speed stores the product, so multiplier 2 and speed 1.5 give Speed 3 and ValueByte
            // 150.
            Speed = multiplier * speed;
            ValueByte  = (byte)Mathf.RoundToInt(Speed * 50);
        }
    }
}
