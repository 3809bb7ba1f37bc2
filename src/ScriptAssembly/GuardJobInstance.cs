using Jobs;

namespace ScriptAssembly
{
	public class GuardJobInstance : BlockJobInstance
	{
	}
}
