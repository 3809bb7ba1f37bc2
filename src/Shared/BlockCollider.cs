namespace Shared
{
	public static class BlockCollider
	{
	}
}
