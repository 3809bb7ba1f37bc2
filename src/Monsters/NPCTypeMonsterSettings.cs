/*
 * Holds one monster type's settings, read from a JSON node with defaults for missing keys, and
 * serializes part of them through WriteTo.
 */
using NPC;
using Newtonsoft.Json.Linq;
using Welremex;
using Welremex.Helpers;
using UnityEngine;

namespace Monsters
{
    public class NPCTypeMonsterSettings : INPCTypeSettings
    {
        public string keyName;

        public float movementSpeed;
        public float initialHealth;
        public float punchDamage;
        public int punchCooldownMS;

        public string mesh;
        public FileTable.FileID meshResolved;

        public float rootOffsetY;
        public NPCType Type { get; set;}

        public string KeyName { get => this.keyName;}

        public NPCTypeMonsterSettings()
        { }

        public NPCTypeMonsterSettings(JObject node) : this(node, null)
        {
        }

        /// <summary>
        /// Missing keys fall back to defaults. The mesh path is simplified relative to rootFolder,
        /// which the single-argument constructor passes as null.
        /// </summary>
        public NPCTypeMonsterSettings(JObject node, string rootFolder)
        {
            this.keyName = node.GetAsOrDefault("keyName", "MISSING_NAME");

            this.mesh = IOHelper.SimplifyRelativeDirectory(node.GetAsOrDefault("mesh", "gamedata/meshes/skeleton.glb"), rootFolder);

            this.movementSpeed = node.GetAsOrDefault("movementSpeed", 2.3f);
            this.initialHealth = node.GetAsOrDefault("initialHealth", 100);
            this.punchDamage = node.GetAsOrDefault("punchDamage", 25f);
            this.punchCooldownMS = node.GetAsOrDefault("punchCooldownMS", 2000);
            this.rootOffsetY = node.GetAsOrDefault("rootOffsetY", 0.4f);
        }

        /// <summary>
        /// Writes the type, key name, a constant byte 1, speed, the resolved mesh ID and the root
        /// offset, in that order. Health and punch values are not written, and meshResolved is not
        /// filled in by the constructors.
        /// </summary>
        public void WriteTo(ByteBuilder b)
        {
            b.Write(Type.Type);
            b.Write(this.keyName);

            b.Write((byte)1);

            b.Write(movementSpeed);
            b.WriteVariable(this.meshResolved.value);

            b.Write(rootOffsetY);
        }
    }
}
