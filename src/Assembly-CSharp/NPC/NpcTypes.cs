/*
 * String keys for NPC types, held as const fields so callers can compare against or look up these
 * exact values. Each value is one shared dotted prefix followed by the lowercased constant name;
 * CONSTRUCTOR, for example, ends in "constructor". C# inlines const strings into every assembly
 * that uses them, so changing a value only takes effect in code that is recompiled against it.
 */
namespace NPC;

public static class NpcTypes
{
	public const string HEMPFARMER = "welremex.hempfarmer";

	public const string TRADER = "welremex.trader";

	public const string BERRYFARMER = "welremex.berryfarmer";

	public const string CONSTRUCTOR = "welremex.constructor";

	public const string FLAXFARMER = "welremex.flaxfarmer";

	/// <summary>
	/// Guard keys come in day and night pairs for bow, crossbow, matchlock and slinger, and each
	/// member of a pair is its own distinct string.
	/// </summary>
	public const string GUARDBOWDAY = "welremex.guardbowday";

	public const string GUARDBOWNIGHT = "welremex.guardbownight";

	public const string GUARDCROSSBOWDAY = "welremex.guardcrossbowday";

	public const string GUARDCROSSBOWNIGHT = "welremex.guardcrossbownight";

	public const string GUARDMATCHLOCKDAY = "welremex.guardmatchlockday";

	public const string GUARDMATCHLOCKNIGHT = "welremex.guardmatchlocknight";

	public const string GUARDSLINGERDAY = "welremex.guardslingerday";

	public const string GUARDSLINGERNIGHT = "welremex.guardslingernight";

	/// <summary>
	/// These four keys end in "job" in both their names and their values, so lookups must include
	/// that suffix.
	/// </summary>
	public const string GUNSMITHJOB = "welremex.gunsmithjob";

	public const string KILNJOB = "welremex.kilnjob";

	public const string METALSMITHJOB = "welremex.metalsmithjob";

	public const string MINERJOB = "welremex.minerjob";

	public const string MINTER = "welremex.minter";

	public const string BAKER = "welremex.baker";

	public const string SCIENTIST = "welremex.scientist";

	public const string MERCHANT = "welremex.merchant";

	public const string STONEMASON = "welremex.stonemason";

	public const string TAILOR = "welremex.tailor";

	public const string TECHNOLOGIST = "welremex.technologist";

	public const string WOODCUTTER = "welremex.woodcutter";

	public const string CRAFTER = "welremex.crafter";

	public const string FORESTER = "welremex.forester";

	public const string OLIVEFARMER = "welremex.olivefarmer";

	public const string LABORER = "welremex.laborer";

	public const string NETWORKPLAYER = "welremex.networkplayer";

	public const string WHEATFARMER = "welremex.wheatfarmer";

	/// <summary>
	/// The nine monster keys run from MONSTERAA to MONSTERCC, each combining two of the letters a
	/// to c.
	/// </summary>
	public const string MONSTERAA = "welremex.monsteraa";

	public const string MONSTERAB = "welremex.monsterab";

	public const string MONSTERAC = "welremex.monsterac";

	public const string MONSTERBA = "welremex.monsterba";

	public const string MONSTERBB = "welremex.monsterbb";

	public const string MONSTERBC = "welremex.monsterbc";

	public const string MONSTERCA = "welremex.monsterca";

	public const string MONSTERCB = "welremex.monstercb";

	public const string MONSTERCC = "welremex.monstercc";

	public const string BEEKEEPER = "welremex.beekeeper";

	public const string WATERGATHERER = "welremex.watergatherer";

	public const string WATERPUMP = "welremex.waterpump";

	public const string FISHFARMER = "welremex.fishfarmer";

	public const string FISHERMAN = "welremex.fisherman";

	public const string CABBAGEFARMER = "welremex.cabbagefarmer";

	public const string COOK = "welremex.cook";

	public const string COTTONFARMER = "welremex.cottonfarmer";

	public const string BARLEYFARMER = "welremex.barleyfarmer";

	public const string CHICKENFARMER = "welremex.chickenfarmer";

	public const string WRITER = "welremex.writer";

	public const string PRINTINGPRESS = "welremex.printingpress";

	public const string DIGGER = "welremex.digger";

	public const string BUILDER = "welremex.builder";

	/// <summary>
	/// DIGGERSPECIAL is a separate string from DIGGER, so a check against DIGGER does not match it;
	/// EConstructionKind also lists Digger and DiggerSpecial separately.
	/// </summary>
	public const string DIGGERSPECIAL = "welremex.diggerspecial";

	public const string ALKANETFARMER = "welremex.alkanetfarmer";

	public const string HOLLYHOCKFARMER = "welremex.hollyhockfarmer";

	public const string WOLFSBANEFARMER = "welremex.wolfsbanefarmer";
}
