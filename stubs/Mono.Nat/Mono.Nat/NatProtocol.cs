// Stand-in for Mono.Nat's NatProtocol: the way a router is asked to map ports.
namespace Mono.Nat
{
	public enum NatProtocol
	{
		Upnp,
		Pmp
	}
}
