/*
 * Crafting settings for a rotatable block that also has a lit variant, found by appending "lit" to
 * the base type name. BlockTypes holds ten entries: index 0 the base, 1–4 its rotations (X+, X-,
 * Z+, Z-), 5 the lit base and 6–9 the lit rotations. Adding or subtracting 5 therefore maps
 * between matching unlit and lit blocks. The start and stop hooks swap the placed block between
 * those pairs.
 */
using Welremex;

namespace Jobs
{
    public class CraftingJobRotatedLitSettings : CraftingJobSettings
    {

        public CraftingJobRotatedLitSettings(ItemTypes.ItemType baseType, string npcTypeKey, float timeBetweenHauls, ToolSet tools, string onCraftedAudio) : base(baseType, npcTypeKey, timeBetweenHauls, tools, onCraftedAudio)
        {
            var lit = ItemTypes.GetType(baseType.Name + "lit");
            this.BlockTypes = new ItemTypes.ItemType[] {
                baseType,
                ItemTypes.GetType(baseType.RotatedXPlus),
                ItemTypes.GetType(baseType.RotatedXMinus),
                ItemTypes.GetType(baseType.RotatedZPlus),
                ItemTypes.GetType(baseType.RotatedZMinus),
                lit,
                ItemTypes.GetType(lit.RotatedXPlus),
                ItemTypes.GetType(lit.RotatedXMinus),
                ItemTypes.GetType(lit.RotatedZPlus),
                ItemTypes.GetType(lit.RotatedZMinus)
            };
        }

        public override JobLocation GetJobLocation(BlockJobInstance instance)
        {
            // Rotated blocks (1–4 and 6–9) place the NPC one block out along the facing axis, with
            // no offset allowed; for example a Z- block at z=10 gives z=9. Both base entries and
            // unknown types keep the block position and allow an offset.
            Vector3Int location = instance.Position;
            bool allowOffset = false;
            if (this.BlockTypes.ContainsByReference(instance.BlockType, out int type))
            {
                switch (type)
                {
                    case 1:
                    case 6:
                        location.x++;
                        break;
                    case 2:
                    case 7:
                        location.x--;
                        break;
                    case 3:
                    case 8:
                        location.z++;
                        break;
                    case 4:
                    case 9:
                        location.z--;
                        break;
                    default:
                        allowOffset = true;
                        break;
                }
            }
            else
            {
                allowOffset = true;
            }

            return new JobLocation { AllowStandingAtOffset = allowOffset, Location = location };
        }

        public override void OnStartCrafting(BlockJobInstance instance)
        {
            // Only rotated unlit entries switch, and the unrotated base at index 0 stays as it is.
            // A Z+ block at index 3 becomes index 8.
            if (this.BlockTypes.ContainsByReference(instance.BlockType, out int type)
                && type >= 1 && type <= 4)
            {
                var litType = this.BlockTypes[type + 5];
                var setFlags = ESetBlockFlags.None;
                // The instance's type is updated only when the world change succeeds, so it stays
                // equal to the placed block.
                if (ServerManager.TryChangeBlock(instance.Position, instance.BlockType, litType, instance.Owner, setFlags) == EServerChangeBlockResult.Success)
                {
                    instance.BlockType = litType;
                }
            }

        }

        public override void OnStopCrafting(BlockJobInstance instance)
        {
            if (this.BlockTypes.ContainsByReference(instance.BlockType, out int type)
                && type >= 6 && type <= 9)
            {
                var unlitType = this.BlockTypes[type - 5];
                var setFlags = ESetBlockFlags.None;
                if (ServerManager.TryChangeBlock(instance.Position, instance.BlockType, unlitType, instance.Owner, setFlags) == EServerChangeBlockResult.Success)
                {
                    instance.BlockType = unlitType;
                }
            }
        }

    }
}
