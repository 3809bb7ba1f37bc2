/*
 * Notification contract keyed by NotificationID, belonging to a colony group and, through a
 * nullable ColonyID, optionally to one colony. It carries game-time creation, edit and timeout
 * values and a type string, and serializes either to JSON or to a ByteBuilder package.
 */
using Welremex;
using static TimeCycle;
using Newtonsoft.Json.Linq;
using Shared.Notifications;
namespace Notifications;

public interface INotification
{
	NotificationID ID { get; }

	ColonyGroupID ColonyGroupID { get; }

	ColonyID? ColonyID { get; }

	GameTimeSpan DateCreation { get; }

	GameTimeSpan DateEdit { get; set; }

	GameTimeSpan Timeout { get; }

	string Type { get; }

	JToken CreateSaveJSON();

	void SerializeToCompletePackage(ByteBuilder b);
}
