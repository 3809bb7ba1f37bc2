/*
 * Empty marker interface that every block entity interface here extends.
 */
namespace BlockEntities
{
	public interface IBlockEntity
	{
	}
}
