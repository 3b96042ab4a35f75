// The game's own additions to spine-unity's SkeletonRenderer: the hooks an actor uses (physics capture, mesh commit, mesh notification).
using UnityEngine;

namespace Spine.Unity
{
	public partial class SkeletonRenderer
	{
		Mesh actorMesh;
		long uploadedGeometry;
		Material[] actorMaterials = new Material[0];
		Vector3 lastPhysicsPosition;
		float lastPhysicsRotation;
		bool physicsCaptured;

		/// <summary>Only the plain renderer is supported; a subclass may override rendering and needs an actor adapter.</summary>
		public bool SupportsActorExecution => GetType() == typeof(SkeletonRenderer);
		/// <summary>The mesh the actor's steps are uploaded into.</summary>
		internal Mesh ActorMesh => actorMesh;
		internal int ActorMeshNotifications { get; private set; }

		/// <summary>The movement of this transform since the last capture (zero on the first), for the skeleton's physics.</summary>
		public void CaptureActorPhysics (out Vector3 position, out float rotation) {
			var t = transform;
			Vector3 p = t.position;
			float r = t.eulerAngles.z;
			if (!physicsCaptured) { position = Vector3.zero; rotation = 0; physicsCaptured = true; }
			else { position = p - lastPhysicsPosition; rotation = ((r - lastPhysicsRotation) % 360 + 540) % 360 - 180; }
			lastPhysicsPosition = p; lastPhysicsRotation = r;
		}

		/// <summary>Uploads the context's completed mesh into this renderer's mesh (triangles only when geometry changed) and maps its submesh material ids to materials.</summary>
		internal void CommitActorMesh (SpineActorContext context, Material[] materials) {
			if (actorMesh == null) actorMesh = new Mesh { name = name + " (Spine actor)" };
			long geometry = context.GeometryVersion;
			context.Upload(actorMesh, uploadedGeometry);
			uploadedGeometry = geometry;
			if (actorMaterials.Length != context.MaterialCount) actorMaterials = new Material[context.MaterialCount];
			for (int i = 0; i < actorMaterials.Length; i++) {
				int id = context.MaterialId(i);
				actorMaterials[i] = materials != null && id >= 0 && id < materials.Length ? materials[id] : null;
			}
		}

		/// <summary>Announces that a committed mesh is ready for drawing.</summary>
		public void DeliverActorMeshNotification () { ActorMeshNotifications++; }
	}
}
