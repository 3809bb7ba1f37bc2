/*
 * Exercises ModLoader.ModCallbackHandler ordering. Each test registers actions that append their
 * own name to a shared list, sorts the handler while recording warning log messages, invokes it,
 * and then compares the list with the expected run order. The cases cover dependency and provider
 * links, links to names that do not exist, optional links, and a dependency cycle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace ColonyServer.Tests
{
	public class ModCallbackSortingTests
	{
		/// <summary>
		/// Registers one callback that records its name when it runs. Each providesFor or dependsOn
		/// target becomes an attribute carrying the same optional flag, and a null array means no
		/// links of that kind.
		/// </summary>
		private static void Add(ModLoader.ModCallbackHandler handler, List<string> order, string name, float index, string[] providesFor = null, string[] dependsOn = null, bool optional = false)
		{
			Action action = () => order.Add(name);
			handler.AddCallback(action, new ModLoader.ModCallbackAttribute(name, index),
				(providesFor ?? new string[0]).Select(target => new ModLoader.ModCallbackProvidesForAttribute(target, optional)),
				(dependsOn ?? new string[0]).Select(target => new ModLoader.ModCallbackDependsOnAttribute(target, optional)));
		}

		/// <summary>
		/// Subscribes to the Unity log only for the duration of Sort, so warnings logged by other
		/// handlers or other tests are not collected.
		/// </summary>
		private static List<string> SortCapturingWarnings(ModLoader.ModCallbackHandler handler)
		{
			var warnings = new List<string>();
			UnityEngine.Application.LogCallback capture = (condition, stackTrace, type) =>
			{
				// Keeps only warnings that mention this handler's Type string, which is why each
				// test gives its handler a distinct type name.
				if (type == UnityEngine.LogType.Warning && condition.Contains(handler.Type))
				{
					lock (warnings)
					{
						warnings.Add(condition);
					}
				}
			};
			UnityEngine.Application.logMessageReceived += capture;
			try
			{
				handler.Sort();
			}
			finally
			{
				// Unsubscribing in finally keeps the capture from outliving the call even when
				// Sort throws.
				UnityEngine.Application.logMessageReceived -= capture;
			}
			return warnings;
		}

		[Fact]
		public void DependenciesAndProvidersRunFirstThenIndexOrdersTheRest()
		{
			var handler = new ModLoader.ModCallbackHandler("test.ordering");
			var order = new List<string>();
			Add(handler, order, "provider", 20f, providesFor: new[] { "consumer" });
			Add(handler, order, "plain.b", 2f);
			Add(handler, order, "consumer", 5f);
			Add(handler, order, "needs.late", 0f, dependsOn: new[] { "late.dependency" });
			Add(handler, order, "late.dependency", 10f);
			Add(handler, order, "plain.a", 1f);
			var warnings = SortCapturingWarnings(handler);
			handler.Invoke();
			// late.dependency (index 10) must come before needs.late (index 0), and provider (20)
			// before consumer (5). plain.a (1) and plain.b (2) keep index order between them.
			Assert.Equal(new[] { "late.dependency", "needs.late", "plain.a", "plain.b", "provider", "consumer" }, order);
			Assert.Empty(warnings);
		}

		[Fact]
		public void MissingNamesAreLoggedAndIgnoredUnlessOptional()
		{
			var handler = new ModLoader.ModCallbackHandler("test.missing");
			var order = new List<string>();
			Add(handler, order, "second", 2f, dependsOn: new[] { "nowhere.parent" });
			Add(handler, order, "third", 3f, providesFor: new[] { "nowhere.child" });
			// The optional flag only marks this missing parent, so it is expected to produce no
			// warning, while the other two missing names are.
			Add(handler, order, "first", 1f, dependsOn: new[] { "nowhere.optional" }, optional: true);
			var warnings = SortCapturingWarnings(handler);
			handler.Invoke();
			Assert.Equal(new[] { "first", "second", "third" }, order);
			// Exactly two warnings: one for the missing required parent and one for the missing
			// required child, none for the optional one.
			Assert.Equal(2, warnings.Count);
			Assert.Contains(warnings, w => w.Contains("Could not find parent nowhere.parent for callback second"));
			Assert.Contains(warnings, w => w.Contains("Could not find child nowhere.child for callback third"));
		}

		/// <summary>
		/// Builds a cycle where loop.a and loop.b depend on each other, plus "after", which depends
		/// on loop.a, and "alone", which has no links. The caller's list records the run order.
		/// </summary>
		private static List<string> SortLoop(string type, List<string> order)
		{
			var handler = new ModLoader.ModCallbackHandler(type);
			Add(handler, order, "alone", 0f);
			Add(handler, order, "loop.a", 1f, dependsOn: new[] { "loop.b" });
			Add(handler, order, "loop.b", 2f, dependsOn: new[] { "loop.a" });
			Add(handler, order, "after", 3f, dependsOn: new[] { "loop.a" });
			var warnings = SortCapturingWarnings(handler);
			handler.Invoke();
			return warnings;
		}

		[Fact]
		public void DependencyLoopIsLoggedAndStillRunsEveryCallbackOnce()
		{
			var order = new List<string>();
			var warnings = SortLoop("test.loop", order);
			Assert.Equal("alone", order[0]);
			// Sorting the recorded names checks that each of the four callbacks ran exactly once,
			// despite the cycle.
			Assert.Equal(new[] { "after", "alone", "loop.a", "loop.b" }, order.OrderBy(name => name));
			Assert.True(order.IndexOf("after") > order.IndexOf("loop.a"));
			Assert.Contains(warnings, w => w.Contains("likely a loop"));
		}

		[Fact]
		public void DependencyLoopWarningNamesACallbackOfTheLoop()
		{
			var warnings = SortLoop("test.loopname", new List<string>());
			Assert.Contains(warnings, w => w.Contains("likely a loop") && (w.Contains("loop.a") || w.Contains("loop.b")));
		}
	}
}
