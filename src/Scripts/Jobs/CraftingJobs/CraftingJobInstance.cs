/*
 * Holds the per-block state of a crafting job: the selected recipe, how many of it remain, partial
 * progress, whether crafting is active, a config index and tool-use data. SetupLoad reads the
 * state in the order SerializeToBytes writes it, after the base data: config index, recipe key (0
 * meaning none), progress and count only when a key was written, then tool data. The settings
 * class does the crafting by reading and changing these properties each time the NPC reaches the
 * block.
 */
using System;
using Welremex;

namespace Jobs
{
    public class CraftingJobInstance : BlockJobInstance, Jobs.IJobCraftingConfigIndexProvider, Jobs.IJobInstanceToolsUser
    {
        /// <summary>
        /// Kept from setup so the crafting logic can mark the chunk dirty whenever recipe state
        /// changes.
        /// </summary>
        public Chunk ParentChunk { get; set; }
        private JobInstanceTools ToolUseData;

        public virtual Recipes.Recipe SelectedRecipe { get; set; } = null;

        public virtual int SelectedRecipeCount { get; set; }

        public virtual float SelectedRecipeProgress { get; set; } = 0f;

        public virtual bool IsCrafting { get; set; } = false;

		public virtual ushort CraftingConfigIndex { get; set; }

		/// <summary>
		/// Returns a reference to the field itself, so tool calls made through it change the stored
		/// data.
		/// </summary>
		public virtual ref JobInstanceTools GetJobInstanceTools()
		{
			return ref ToolUseData;
		}


        public override void SetupLoad(IBlockJobSettings settings, Chunk chunk, Vector3Int position, ItemTypes.ItemType type, ByteReader reader)
        {
            ParentChunk = chunk;
            base.SetupLoad(settings, chunk, position, type, reader);
            if (!IsValid)
                return;

            // A null reader leaves every crafting property at its default.
            if(reader != null)
            {
                CraftingConfigIndex = (ushort)reader.ReadVariableUInt();
                uint typeKey = reader.ReadVariableUInt();
                if(typeKey > 0)
                {
                    float progress = reader.ReadF32();
                    int recipeCount = reader.ReadVariableInt();
                    this.SelectedRecipe = new Recipes.RecipeKey(typeKey).Recipe;
                    this.SelectedRecipeCount = recipeCount;
                    this.SelectedRecipeProgress = progress;
                }

				ToolUseData.Deserialize(reader);
            }
        }

		public override void SetupCreate(IBlockJobSettings settings, Chunk chunk, Vector3Int position, ItemTypes.ItemType type, Colony colony)
		{
            this.ParentChunk = chunk;
            base.SetupCreate(settings, chunk, position, type, colony);
		}


		public override BlockEntities.ESerializeEntityResult SerializeToBytes(Chunk chunk, Vector3Byte blockPosition, ByteBuilder builder)
        {
			BlockEntities.ESerializeEntityResult result = base.SerializeToBytes(chunk, blockPosition, builder);

			builder.WriteVariable((uint)this.CraftingConfigIndex);
			// A recipe with zero progress is written as key 0, so after a load only a recipe
			// already under way is restored.
			if (this.SelectedRecipeProgress > 0)
            {
                builder.WriteVariable(this.SelectedRecipe.Key.Index);
                builder.Write(this.SelectedRecipeProgress);
                builder.WriteVariable(this.SelectedRecipeCount);
            }
            else
            {
                builder.WriteVariable((uint)0);
            }

			ToolUseData.Serialize(builder);

			return result;
        }

		public ToolSet GetClientShownToolSet()
		{
            if (this.Settings is IBlockJobSettingToolSets toolSettings)
                return toolSettings.GetClientShownToolSet(this);
            else
                Log.WriteWarning("CraftingJobInstance requires settings that implement IBlockJobSettingToolSets");

			return default;
		}
	}
}
