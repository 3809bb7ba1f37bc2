/*
 * Loads the server.json shipped next to the test assembly and checks that every reference-type
 * section is present and that key numbers and difficulty presets are usable.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using Welremex;
using Xunit;

namespace ColonyServer.Tests
{
	public class ServerSettingsTests
	{
		[Fact]
		public void ServerJsonGivesEverySectionAndUsableValues()
		{
			string path = Path.Combine(Path.GetDirectoryName(typeof(ServerSettingsTests).Assembly.Location), "gamedata", "settings", "server.json");
			var settings = JSONHelper.Deserialize<ServerManager.ServerSettingsData>(path);
			// Only reference-type fields are checked for null. Value-type fields always have a
			// value.
			foreach (FieldInfo field in typeof(ServerManager.ServerSettingsData).GetFields().Where(f => !f.FieldType.IsValueType))
			{
				Assert.True(field.GetValue(settings) != null, field.Name + " is missing");
			}
			Assert.True(settings.Time.ServerTickRate > 0);
			Assert.True(settings.Time.ServerTimeMillisecondsPerTickMax > 0);
			Assert.True(settings.Time.DayTimeStart < settings.Time.DayTimeEnd);
			Assert.True(settings.Saving.SecondsBetweenMiscAutoSaving > 0);
			Assert.True(settings.Saving.MillisecondsBetweenDirtyChunkChecks > 0);
			// The per-chunk autosave delay must be at least 1 and no more than its own maximum.
			Assert.InRange(settings.Saving.MillisecondsBeforeAutosaveChunk, 1, settings.Saving.MillisecondsBeforeAutosaveChunkMax);
			Assert.True(settings.ChunkQueue.MaxQueueSize > 0);
			Assert.True(settings.ChunkQueue.TimeoutSeconds > 0);
			Assert.NotEmpty(settings.PriorityBlockIndices);
			var difficulty = settings.DifficultyOptions;
			Assert.Equal(difficulty.Default, difficulty.GetByKey(difficulty.Default).Key);
			// An unknown preset key is expected to resolve to the same index as the default
			// preset.
			Assert.Equal(difficulty.GetIndexByKey(difficulty.Default), difficulty.GetIndexByKey("no such preset"));
			// Preset keys must be unique: the count of distinct keys equals the number of presets.
			Assert.Equal(difficulty.Presets.Length, difficulty.Presets.Select(p => p.Key).Distinct().Count());
		}
	}
}
