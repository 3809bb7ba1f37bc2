/*
 * Options for loading a world, holding only the world name.
 */
namespace Shared.Options;

public class LoadWorldOptions
{
	public string WorldName;
}
