// Stand-in for Mono.Nat's Mapping: one port forwarded by a router.
namespace Mono.Nat
{
	public class Mapping
	{
		public Mapping(Protocol protocol, int privatePort, int publicPort, int lifetime, string description)
		{
			Protocol = protocol;
			PrivatePort = privatePort;
			PublicPort = publicPort;
			Lifetime = lifetime;
			Description = description;
		}

		public Protocol Protocol { get; }

		public int PrivatePort { get; }

		public int PublicPort { get; }

		public int Lifetime { get; }

		public string Description { get; }
	}
}
