/*
 * Turns an elevator settings file into runtime ElevatorSettings. ElevatorSettingsJSON mirrors the
 * file's fields, and Process resolves the mesh path relative to the file, starts loading the mesh,
 * builds colliders from the box list, and registers a meshed object type before copying the
 * movement values across. ElevatorSettings carries the result, which ElevatorManager looks up by
 * ID.
 */
using System.Collections.Generic;
using MeshedObjects;
using Welremex;
using Welremex.Helpers;
using UnityEngine;
using Shared;

namespace Transport.Elevator
{
    public class ElevatorSettingsJSON
    {
        public string id;
        public string mesh;
        public string textureMapping;
        public bool allowPlayerEditingBlocks;
        /// <summary>
        /// Three floats, converted to a Vector3 that becomes ElevatorSettings.PlayerOffset.
        /// </summary>
        public float[] offsetPlayer;

        public float updateInterpolationLooseness;
        public int updateSendRadius;
        public float updateTimeoutSeconds;

        public ushort vehicleHeight;
        public float acceleration;
        public float speedMin;
        public float speedMax;
        public float speedDefault;

        public BoxJSON[] colliders;

        /// <summary>
        /// An unrotated box given by its min and max corners, three floats each.
        /// </summary>
        public struct BoxJSON
        {
            public float[] min;
            public float[] max;

            /// <summary>
            /// The collider ID passed in is the box's index in the colliders array.
            /// </summary>
            public ObjectCollider ResolveObjectColliders(int colliderID)
            {
                return new ObjectCollider(ResolveRotatedCollider(), colliderID);
            }

            public RotatedBounds ResolveRotatedCollider()
            {
                return new RotatedBounds(new BoundsPip(GliderSettingsJSON.ToVector3(min), GliderSettingsJSON.ToVector3(max)), Quaternion.identity);
            }
        }

        public ElevatorSettings Process(string filePath)
        {
            var settings = new ElevatorSettings();
            settings.ID = id;
            var directory = System.IO.Path.GetDirectoryName(filePath);
            // The mesh path is read relative to the folder of the settings file, not the working
            // directory.
            var fullFilePath = IOHelper.SimplifyRelativeDirectory(mesh, directory);
            // Only a case-sensitive ".ply" suffix selects the PLY loader; any other path,
            // including ".PLY", loads as OBJ.
            var mode = fullFilePath.EndsWith(".ply") ? ECachedFileType.MeshPly : ECachedFileType.MeshObj;
            // Loading is started here and only the file ID is kept on the type settings.
            var fileID = ServerManager.FileTable.StartLoading(fullFilePath, mode);
            var typeSettings = new MeshedObjectTypeSettings(id, fileID, textureMapping)
            {
                colliders = new List<ObjectCollider>(),
                InterpolationLooseness = updateInterpolationLooseness,
                sendUpdateRadius = updateSendRadius,
                TimeoutSeconds = updateTimeoutSeconds
            };
            // colliders must be present; a null array throws here, and box i becomes collider i.
            for (var i = 0; i < colliders.Length; i++)
                typeSettings.colliders.Add(colliders[i].ResolveObjectColliders(i));
            // Each call registers a new meshed object type, so processing the same file twice
            // registers it twice.
            settings.MeshedObjectType = MeshedObjectType.Register(typeSettings);
            settings.MeshedSettings = typeSettings;
            settings.PlayerOffset = GliderSettingsJSON.ToVector3(offsetPlayer);
            settings.AllowPlayerEditingBlocks = allowPlayerEditingBlocks;
            settings.Acceleration = acceleration;
            settings.SpeedMin = speedMin;
            settings.SpeedMax = speedMax;
            settings.SpeedDefault = speedDefault;
            settings.VehicleHeight = vehicleHeight;
            return settings;
        }
    }

    public class ElevatorSettings
    {
        public string ID;
        public MeshedObjectType MeshedObjectType;
        public MeshedObjectTypeSettings MeshedSettings;
        public Vector3 PlayerOffset;
        public bool AllowPlayerEditingBlocks;
        public ushort VehicleHeight;
        /// <summary>
        /// These two fields have fixed defaults and are not set by Process.
        /// </summary>
        public float BackupSendingTimeoutSeconds = 1f;
        public int UpdateDelayMinimumMilliseconds = 166;
        public float Acceleration;
        public float SpeedMin;
        public float SpeedMax;
        public float SpeedDefault;
    }
}
