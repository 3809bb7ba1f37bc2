/*
 * Holds one rail vehicle type's resolved settings, filled by RailSettingsJSON.Process, and maps
 * current speed to acceleration.
 */
using MeshedObjects;
using Unity.Mathematics;
using UnityEngine;

namespace Transport.Rail
{
	public class RailSettings
	{
		public string ID;
		public int UpdateDelayMinimumMilliseconds = 166;
		public float BackupSendingTimeoutSeconds = 1f;
		public MeshedObjectType MeshedObjectType;
		public MeshedObjectTypeSettings MeshedSettings;
		public Vector3 PlayerOffset;
		public bool AllowPlayerEditingBlocks;

		public AccelerationEntry[] Accelerations;
		public float DragUp;
		public float Drag;
		public float DragDown;
		public float CornerEnergyConservation;
		public float CornerSpeedBonus;
		public float SpeedStart;
		public float BrakePower;
		public float PlayerRotationMultiplier;
		public bool ForceCrouch;

		/// <summary>
		/// Piecewise linear lookup over Accelerations, which must be sorted by ascending Speed. At
		/// or below speed 0 it gives the first entry's value, at or above the last entry's Speed
		/// the last value, and otherwise it interpolates between neighbours. With entries (0, 10)
		/// and (10, 4), speed 5 gives 7. No entries gives 0.
		/// </summary>
		public float GetAcceleration(float speed)
		{
			if (Accelerations == null || Accelerations.Length == 0)
			{
				return 0;
			}
			else if (speed <= 0 || Accelerations.Length == 1)
			{
				return Accelerations[0].Acceleration;
			}
			else if (speed >= Accelerations[Accelerations.Length - 1].Speed)
			{
				return Accelerations[Accelerations.Length - 1].Acceleration;
			}
			else
			{
				for (int i = 0; i < Accelerations.Length - 1; i++)
				{
					if (speed < Accelerations[i + 1].Speed)
					{
#pragma warning disable IDE0059 // Value assigned is never used
						float x1, x2, y1, y2;
#pragma warning restore IDE0059 // Value assigned is never used
						{
							x1 = Accelerations[i].Speed;
							x2 = Accelerations[i + 1].Speed;
							y1 = Accelerations[i].Acceleration;
							y2 = Accelerations[i + 1].Acceleration;
							return math.remap(x1, x2, y1, y2, speed);
						}
					}
				}
				return 0;
			}
		}
	}
}
