/*
 * Byte action tag with a single member, DeleteNotification, equal to zero.
 */
namespace Shared.Networking;

public enum ENotificationActionType : byte
{
	DeleteNotification
}
