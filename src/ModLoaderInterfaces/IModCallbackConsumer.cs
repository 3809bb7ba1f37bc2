/*
 * Empty base interface shared by the mod callback interfaces.
 */
namespace ModLoaderInterfaces;

public interface IModCallbackConsumer
{
}
