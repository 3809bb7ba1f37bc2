/*
 * Generic manager that creates T instances. It falls back to new T() when the settings' factory
 * returns null or an object that is not a T.
 */
namespace Jobs
{
	public class BlockJobManager<T> : BlockJobManagerBase where T : BlockJobInstance, new()
	{
		public BlockJobManager(IBlockJobSettings settings) : base(settings)
		{
		}

		public IBlockJobSettings Settings => BaseSettings;

		protected override BlockJobInstance CreateInstance()
		{
			return BaseSettings.CreateInstance() as T ?? new T();
		}
	}
}
