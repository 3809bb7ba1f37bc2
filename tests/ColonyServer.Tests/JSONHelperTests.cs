using System.IO;
using Welremex;
using Xunit;

namespace ColonyServer.Tests
{
	public class JSONHelperTests
	{
		[Fact]
		public void AModInfoWithoutVersionAndIsOptionalTakesTheDeclaredDefaults()
		{
			string path = Path.GetTempFileName();
			try
			{
				// Neither version nor isoptional is given, so both must take their defaults.
				File.WriteAllText(path, "[ { \"name\" : \"test.mod\", \"jsonFiles\" : [] } ]");
				var mod = JSONHelper.Deserialize<ModLoader.ModInfoJSONContent.ModDescription[]>(path)[0];
				Assert.Equal("test.mod", mod.name);
				Assert.Equal("0.0.0.0", mod.version);
				Assert.True(mod.isoptional);
				Assert.True(mod.marksgamemodded);
			}
			finally
			{
				File.Delete(path);
			}
		}
	}
}
