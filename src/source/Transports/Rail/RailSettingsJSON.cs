/*
 * Raw rail settings as read from one settings file entry, and their conversion into RailSettings.
 * Process resolves the mesh path against the settings file's folder and starts loading it as PLY
 * or OBJ by its extension. It then builds meshed-object settings with numbered colliders,
 * registers the new mesh type and copies the motion values across. The update interpolation, send
 * radius and timeout values go only into the meshed-object settings.
 */
using System.Collections.Generic;
using MeshedObjects;
using Welremex;
using Welremex.Helpers;
using UnityEngine;

namespace Transport.Rail
{
	public class RailSettingsJSON
	{
		public string id;
		public string mesh;
		public string textureMapping;

		public bool allowPlayerEditingBlocks;
		public bool forceCrouch;
		public float[] offsetPlayer;
		public float playerRotationMultiplier;
		public float updateInterpolationLooseness;
		public int updateSendRadius;
		public float updateTimeoutSeconds;

		public AccelerationEntry[] accelerations;
		public float dragUp;
		public float drag;
		public float dragDown;
		public float cornerEnergyConservation;
		public float cornerSpeedBonus;
		public float speedStart;
		public float brakePower;

		public BoxJSON[] colliders;

		/// <summary>
		/// A collider given as min and max corners; it becomes an unrotated box.
		/// </summary>
		public struct BoxJSON
		{
			public float[] min;
			public float[] max;

			public ObjectCollider ResolveObjectColliders(int colliderID)
			{
				return new ObjectCollider(ResolveRotatedCollider(), colliderID);
			}

			public RotatedBounds ResolveRotatedCollider()
			{
				return new RotatedBounds(new BoundsPip(GliderSettingsJSON.ToVector3(min), GliderSettingsJSON.ToVector3(max)), Quaternion.identity);
			}
		}

		public RailSettings Process(string filePath)
		{
			RailSettings settings = new RailSettings();
			settings.ID = this.id;
			string dirPath = System.IO.Path.GetDirectoryName(filePath);
			string rootRelative = IOHelper.SimplifyRelativeDirectory(mesh, dirPath);
			// Any path not ending in ".ply" (compared case-sensitively) is loaded as OBJ.
			Shared.ECachedFileType meshType = rootRelative.EndsWith(".ply") ? Shared.ECachedFileType.MeshPly : Shared.ECachedFileType.MeshObj;
			FileTable.FileID fileID = ServerManager.FileTable.StartLoading(rootRelative, meshType);
			MeshedObjectTypeSettings meshedSettings = new MeshedObjectTypeSettings(this.id, fileID, this.textureMapping)
			{
				colliders = new List<ObjectCollider>(),
				InterpolationLooseness = this.updateInterpolationLooseness,
				sendUpdateRadius = this.updateSendRadius,
				TimeoutSeconds = this.updateTimeoutSeconds
			};
			// Each collider's ID is its index in the colliders array.
			for (int i = 0; i < this.colliders.Length; i++)
			{
				meshedSettings.colliders.Add(this.colliders[i].ResolveObjectColliders(i));
			}

			settings.MeshedObjectType = MeshedObjectType.Register(meshedSettings);
			settings.MeshedSettings = meshedSettings;
			settings.PlayerOffset = GliderSettingsJSON.ToVector3(this.offsetPlayer);
			settings.AllowPlayerEditingBlocks = this.allowPlayerEditingBlocks;
			settings.Accelerations = this.accelerations;
			settings.Drag = this.drag;
			settings.CornerEnergyConservation = this.cornerEnergyConservation;
			settings.CornerSpeedBonus = this.cornerSpeedBonus;
			settings.DragUp = this.dragUp;
			settings.DragDown = this.dragDown;
			settings.BrakePower = this.brakePower;
			settings.PlayerRotationMultiplier = playerRotationMultiplier;
			settings.ForceCrouch = forceCrouch;
			settings.SpeedStart = speedStart;
			return settings;
		}
	}
}
