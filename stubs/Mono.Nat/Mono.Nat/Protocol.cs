// Stand-in for Mono.Nat's Protocol: the transport protocol of a mapped port.
namespace Mono.Nat
{
	public enum Protocol
	{
		Tcp,
		Udp
	}
}
