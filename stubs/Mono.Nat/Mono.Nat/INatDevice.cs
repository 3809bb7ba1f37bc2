// Stand-in for Mono.Nat's INatDevice: a router that maps ports.
using System.Threading.Tasks;

namespace Mono.Nat
{
	public interface INatDevice
	{
		NatProtocol NatProtocol { get; }

		Task<Mapping> CreatePortMapAsync(Mapping mapping);

		Task<Mapping> DeletePortMapAsync(Mapping mapping);
	}
}
