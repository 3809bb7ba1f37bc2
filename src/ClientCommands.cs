/*
 * Reads one client command from the reader and applies it for the sending player. Process
 * dispatches on the command code to a handler that reads the rest of that command's payload. Codes
 * it does not know are logged and not acted on.
 */
using MeshedObjects;
using Shared;
using Transport;
using Welremex;
using Welremex.Collections;

public class ClientCommands
{
	public void Process(ByteReader data, Players.Player sender)
	{
		// The command code is a variable-length unsigned integer at the start of the payload;
		// every handler reads on from the position after it.
		EClientCommandType type = (EClientCommandType)data.ReadVariableUInt();
		switch (type)
		{
			case EClientCommandType.SetActiveColonyName:
				SetActiveColonyName(data, sender);
				break;
			case EClientCommandType.ProcessPlayerInputMeshed:
				ProcessPlayerInputMeshed(data, sender);
				break;
			default:
				Log.WriteWarning(string.Format("Unexpected client command {0} from {1}", type, sender.Name));
				break;
		}
	}

	private static void SetActiveColonyName(ByteReader data, Players.Player sender)
	{
		string name = data.ReadString();
		Colony colony = sender.ActiveColony;
		// A missing colony, a colony the sender does not own, or a blank or whitespace-only name
		// leaves the name unchanged and sends nothing.
		if (colony == null || !sender.OwnsColony(colony) || string.IsNullOrWhiteSpace(name))
		{
			return;
		}
		// Names longer than 512 characters keep only their first 512; a 600-character name is
		// stored as characters 0 to 511.
		colony.Name = name.Length > 512 ? name.Substring(0, 512) : name;
		colony.ColonyGroup.ResendFullDataToOwners();
	}

	private static void ProcessPlayerInputMeshed(ByteReader data, Players.Player sender)
	{
		float deltaTime = data.ReadF32();
		int count = data.ReadVariableInt();
		SortedList<EInputKey, float> keyTimes = new SortedList<EInputKey, float>();
		// All key/time pairs are read before any check, so the whole payload is consumed even when
		// the input is then dropped. A repeated key keeps the last time read.
		for (int i = 0; i < count; i++)
		{
			EInputKey key = (EInputKey)data.ReadVariableUInt();
			keyTimes[key] = data.ReadF32();
		}
		// Input is applied only with a positive frame time and only while the sender has a
		// vehicle.
		if (deltaTime > 0f && MeshedObjectManager.TryGetVehicle(sender, out MeshedVehicleDescription vehicle))
		{
			TransportManager.ProcessInputs(sender, vehicle, keyTimes, deltaTime);
		}
	}
}
