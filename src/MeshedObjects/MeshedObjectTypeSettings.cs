/*
 * Per-type settings for meshed objects: mesh file, texture mapping, colliders and network
 * parameters. A sendUpdateRadius of zero or below gives updates unlimited range.
 */
using System.Collections.Generic;

namespace MeshedObjects
{
	public class MeshedObjectTypeSettings
	{
		public string ID;
		public FileTable.FileID MeshFile;
		public string TextureMapping;
		public List<ObjectCollider> colliders;
		public float InterpolationLooseness;
		public int sendUpdateRadius;
		public float TimeoutSeconds;

		public MeshedObjectTypeSettings(string id, FileTable.FileID meshFile, string textureMapping)
		{
			ID = id;
			MeshFile = meshFile;
			TextureMapping = textureMapping;
		}
	}
}
