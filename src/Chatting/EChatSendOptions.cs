/*
 * Chat routing bit flags; Default is both log flags, values combine with OR.
 */
namespace Chatting
{
	[System.Flags]
	public enum EChatSendOptions
	{
		None = 0,
		LogInterface = 1 << 0,
		LogUnity = 1 << 1,
		Default = LogInterface | LogUnity,
		ToChat = 1 << 2,
		ToChatLog = 1 << 3,
		ToLocalPlayerLog = 1 << 4,
		SendInConsole = 1 << 5,
		SendToEveryone = 1 << 6,
		DontLocalize = 1 << 7,
		DontParse = 1 << 8,
		Parse = 1 << 9,
		NoNPC = 1 << 10
	}
}
