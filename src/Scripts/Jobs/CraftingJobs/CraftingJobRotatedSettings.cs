/*
 * Crafting settings for a rotatable block: BlockTypes lists the base type at index 0 and its four
 * rotations at 1–4 (X+, X-, Z+, Z-), and the job location depends on which of them is placed.
 */
using Welremex;

namespace Jobs
{
    public class CraftingJobRotatedSettings : CraftingJobSettings
    {
        public CraftingJobRotatedSettings(ItemTypes.ItemType baseType, string npcTypeKey, float timeBetweenHauls, ToolSet tools, string onCraftedAudio) : base(baseType, npcTypeKey, timeBetweenHauls, tools, onCraftedAudio)
        {
            this.BlockTypes = new ItemTypes.ItemType[] {
                baseType,
                ItemTypes.GetType(baseType.RotatedXPlus),
                ItemTypes.GetType(baseType.RotatedXMinus),
                ItemTypes.GetType(baseType.RotatedZPlus),
                ItemTypes.GetType(baseType.RotatedZMinus)
            };
        }

        public override JobLocation GetJobLocation(BlockJobInstance instance)
        {
            // A rotated block puts the NPC exactly one block along its facing axis with no offset;
            // for example X- at x=5 gives x=4. The base or an unlisted type keeps the block
            // position and allows an offset.
            Vector3Int location = instance.Position;
            bool allowOffset = false;
            if (this.BlockTypes.ContainsByReference(instance.BlockType, out int type))
            {
                switch (type)
                {
                    case 1:
                        location.x++;
                        break;
                    case 2:
                        location.x--;
                        break;
                    case 3:
                        location.z++;
                        break;
                    case 4:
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
    }
}
