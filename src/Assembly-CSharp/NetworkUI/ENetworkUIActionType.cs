/*
 * Byte tags for network UI actions; ButtonCallback is zero and SliderIntCallback is two.
 */
namespace NetworkUI;

public enum ENetworkUIActionType : byte
{
	ButtonCallback,
	InputFieldCallback,
	SliderIntCallback
}
