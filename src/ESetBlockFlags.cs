/*
 * Bit flags choosing a block change's side effects; Default sets the three callback and AI bits,
 * DefaultAudio adds sound.
 */
using System;

[Flags]
public enum ESetBlockFlags
{
	None = 0,
	TriggerEntityCallbacks = 1,
	CheckAIChanges = 2,
	TriggerNeighbourCallbacks = 4,
	SendAudio = 8,
	Default = TriggerEntityCallbacks | CheckAIChanges | TriggerNeighbourCallbacks,
	DefaultAudio = Default | SendAudio
}
