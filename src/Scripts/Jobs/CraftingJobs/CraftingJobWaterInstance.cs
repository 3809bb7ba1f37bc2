/*
 * Per-block state for a water crafting job. A config index and tool data are saved and loaded in
 * the same order. It also keeps a cached water block position and the crafting time gathered since
 * the last haul, neither of which is written.
 */
using Welremex;

namespace Jobs
{
    public class CraftingJobWaterInstance : BlockJobInstance, Jobs.IJobCraftingConfigIndexProvider, Jobs.IJobInstanceToolsUser
    {
        /// <summary>
        /// invalidPos means no water block is cached, so CheckWater scans the area.
        /// </summary>
        public Vector3Int WaterPosition { get; set; } = Vector3Int.invalidPos;
        /// <summary>
        /// Tooled crafting seconds since the last stockpile visit, reset to 0 there.
        /// </summary>
        public float TimeGathered { get; set; }
        public ushort CraftingConfigIndex { get; set; }
        protected JobInstanceTools toolUse;

        public override void SetupLoad(IBlockJobSettings settings, Chunk chunk, Vector3Int position, ItemTypes.ItemType type, ByteReader reader)
        {
            base.SetupLoad(settings, chunk, position, type, reader);
            if (!IsValid)
                return;

            if (reader is not null)
            {
                CraftingConfigIndex = (ushort)reader.ReadVariableUInt();
                toolUse.Deserialize(reader);
            }
        }

        public override BlockEntities.ESerializeEntityResult SerializeToBytes(Chunk chunk, Vector3Byte blockPosition, ByteBuilder builder)
        {
            var result = base.SerializeToBytes(chunk, blockPosition, builder);

            builder.WriteVariable((uint)CraftingConfigIndex);
            toolUse.Serialize(builder);

            return result;
        }

		/// <summary>
		/// Returns a reference to the field, so tool changes made through it persist on the
		/// instance.
		/// </summary>
		public ref JobInstanceTools GetJobInstanceTools()
		{
			return ref toolUse;
		}

		public ToolSet GetClientShownToolSet()
		{
			if (this.Settings is IBlockJobSettingToolSets toolSettings)
				return toolSettings.GetClientShownToolSet(this);
			else
				Log.WriteWarning("CraftingJobWaterInstance requires settings that implement IBlockJobSettingToolSets");

			return default;
		}
	}
}
