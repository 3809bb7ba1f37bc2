/*
 * Base tool description: a translation key, a tool key and an NPC type key, all settable strings.
 */
namespace NetworkUI.AreaJobs;

public interface IToolDescription
{
	string TranslationKey { get; set; }

	string Key { get; set; }

	string NPCTypeKey { get; set; }
}
