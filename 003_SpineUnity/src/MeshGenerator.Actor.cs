// The game's own addition to spine-unity's MeshGenerator: index validation of actor-built meshes.
using System;

namespace Spine.Unity
{
	public partial class MeshGenerator
	{
		/// <summary>Throws unless every submesh holds whole triangles whose indices address built vertices, and all submeshes together hold at most maximumIndices indices.</summary>
		public void ValidateActorIndices (int maximumIndices) {
			long total = 0;
			int vertexCount = Buffers.vertexCount;
			for (int s = 0; s < submeshCount; s++) {
				var triangles = submeshes.Items[s];
				if (triangles == null) continue;
				if (triangles.Count % 3 != 0) throw new InvalidOperationException("Spine mesh submesh has a partial triangle.");
				total += triangles.Count;
				if (total > maximumIndices) throw new InvalidOperationException("Spine mesh index budget exceeded.");
				for (int i = 0; i < triangles.Count; i++) {
					int index = triangles.Items[i];
					if (index < 0 || index >= vertexCount) throw new InvalidOperationException("Spine mesh index out of range.");
				}
			}
		}
	}
}
