/*
 * Empty marker for objects registered as block entity managers.
 */
namespace BlockEntities
{
	public interface IEntityManager
	{
	}
}
