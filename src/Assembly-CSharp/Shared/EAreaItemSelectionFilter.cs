/*
 * Selection filter flags; ComboBuildable 0x17 = IsPlaceable | IsSolid | IsDecorative |
 * IsStockpileKnown.
 */
using System;
namespace Shared;

[Flags]
public enum EAreaItemSelectionFilter
{
	None = 0,
	IsPlaceable = 1,
	IsSolid = 2,
	IsDecorative = 4,
	IsDestructible = 8,
	IsStockpileKnown = 0x10,
	Custom = 0x20,
	IsBuilderType = 0x40,
	ComboBuildable = 0x17,
	/// <summary>
	/// 0x19 = IsPlaceable | IsDestructible | IsStockpileKnown.
	/// </summary>
	ComboDiggable = 0x19
}
