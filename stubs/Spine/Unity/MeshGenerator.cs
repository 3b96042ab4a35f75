// Stand-in for the Spine runtime (spine-unity): render instructions and the mesh generator (vertex/uv/colour/triangle buffers; nothing renders).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Spine.Unity
{
	public partial struct SubmeshInstruction
	{
		public Skeleton skeleton;
		public int startSlot, endSlot;
		public int rawVertexCount, rawTriangleCount;
		public int materialId;
		public Material material;
	}

	public partial class SkeletonRendererInstruction
	{
		public readonly ExposedList<SubmeshInstruction> submeshInstructions = new ExposedList<SubmeshInstruction>();
		public readonly ExposedList<Attachment> attachments = new ExposedList<Attachment>();
		internal readonly ExposedList<Slot> slots = new ExposedList<Slot>();
		public bool hasActiveClipping;
		public int rawVertexCount = -1;
		public bool immutableTriangles;

		public void Clear () { submeshInstructions.Clear(); attachments.Clear(); slots.Clear(); hasActiveClipping = false; rawVertexCount = -1; }

		public void Set (SkeletonRendererInstruction other) {
			Clear();
			foreach (var s in other.submeshInstructions) submeshInstructions.Add(s);
			foreach (var a in other.attachments) attachments.Add(a);
			foreach (var s in other.slots) slots.Add(s);
			hasActiveClipping = other.hasActiveClipping; rawVertexCount = other.rawVertexCount; immutableTriangles = other.immutableTriangles;
		}

		/// <summary>True when the two instructions would produce different triangles (attachments, vertex counts or submesh layout differ).</summary>
		public static bool GeometryNotEqual (SkeletonRendererInstruction a, SkeletonRendererInstruction b, bool tintBlack = false) {
			if (a.hasActiveClipping || b.hasActiveClipping) return true;
			if (a.rawVertexCount != b.rawVertexCount || a.immutableTriangles != b.immutableTriangles) return true;
			if (a.attachments.Count != b.attachments.Count || a.submeshInstructions.Count != b.submeshInstructions.Count) return true;
			for (int i = 0; i < a.attachments.Count; i++) if (a.attachments.Items[i] != b.attachments.Items[i]) return true;
			for (int i = 0; i < a.submeshInstructions.Count; i++) {
				var x = a.submeshInstructions.Items[i]; var y = b.submeshInstructions.Items[i];
				if (x.materialId != y.materialId || x.startSlot != y.startSlot || x.endSlot != y.endSlot || x.rawVertexCount != y.rawVertexCount || x.rawTriangleCount != y.rawTriangleCount) return true;
			}
			return false;
		}
	}

	public partial class MeshGeneratorBuffers
	{
		public int vertexCount;
		public Vector3[] vertexBuffer = new Vector3[0];
		public Vector2[] uvBuffer = new Vector2[0];
		public Color32[] colorBuffer = new Color32[0];
	}

	/// <summary>What was last uploaded into a Mesh (the stand-in Mesh holds no geometry of its own).</summary>
	internal sealed partial class SpineMeshContents
	{
		internal static readonly ConditionalWeakTable<Mesh, SpineMeshContents> Uploaded = new ConditionalWeakTable<Mesh, SpineMeshContents>();
		internal Vector3[] Vertices = new Vector3[0];
		internal Vector2[] UVs = new Vector2[0];
		internal Color32[] Colors = new Color32[0];
		internal int[][] Submeshes = new int[0][];
		internal static SpineMeshContents Of (Mesh mesh) { return Uploaded.GetValue(mesh, _ => new SpineMeshContents()); }
	}

	public partial class MeshGenerator
	{
		[Serializable]
		public partial struct Settings
		{
			public bool useClipping;
			public float zSpacing;
			public bool tintBlack;
			public bool canvasGroupCompatible;
			public bool pmaVertexColors;
			public bool addNormals;
			public bool calculateTangents;
			public bool immutableTriangles;
			public static Settings Default => new Settings { useClipping = true, pmaVertexColors = true };
		}

		static bool globalSettingsInitialized;
		public Settings settings = Settings.Default;
		readonly MeshGeneratorBuffers buffers = new MeshGeneratorBuffers();
		internal readonly ExposedList<ExposedList<int>> submeshes = new ExposedList<ExposedList<int>>();
		internal int submeshCount;

		public MeshGeneratorBuffers Buffers => buffers;
		public int VertexCount => buffers.vertexCount;

		/// <summary>Reads the shared runtime settings once per domain; the stand-in has nothing further to prepare.</summary>
		public static void InitializeGlobalSettings () { globalSettingsInitialized = true; }

		/// <summary>Lists the visible attachments in draw order and splits them into submeshes by material.</summary>
		public static void GenerateSkeletonRendererInstruction (SkeletonRendererInstruction instructionOutput, Skeleton skeleton,
			Dictionary<Slot, Material> customSlotMaterials, List<Slot> separatorSlots, bool generateMeshOverride, bool immutableTriangles, bool updateTriangles) {
			// Clipping attachments are never handled here, so hasActiveClipping stays false.
			// generateMeshOverride and updateTriangles are also unused, whereas spine-unity starts
			// and ends clipping in this pass.
			instructionOutput.Clear();
			instructionOutput.immutableTriangles = immutableTriangles;
			var drawOrder = skeleton.DrawOrder.AppliedPose;
			int vertexTotal = 0;
			var current = new SubmeshInstruction { skeleton = skeleton, startSlot = 0, materialId = -1 };
			for (int i = 0; i < drawOrder.Count; i++) {
				var slot = drawOrder.Items[i];
				var attachment = slot.Attachment;
				int vertices = 0, triangles = 0; object rendererObject = null;
				if (attachment is RegionAttachment region) { vertices = 4; triangles = 6; rendererObject = PageObject(region.Sequence); }
				else if (attachment is MeshAttachment mesh) { vertices = mesh.WorldVerticesLength / 2; triangles = mesh.Triangles.Length; rendererObject = PageObject(mesh.Sequence); }
				if (vertices == 0 || slot.A <= 0 || skeleton.A <= 0) continue;
				Material material = null;
				if (customSlotMaterials != null) customSlotMaterials.TryGetValue(slot, out material);
				int materialId = rendererObject is int index ? index : 0;
				if (material == null) material = rendererObject as Material;
				bool separate = separatorSlots != null && separatorSlots.Contains(slot);
				if (current.materialId != -1 && (current.materialId != materialId || current.material != material || separate)) {
					current.endSlot = i; instructionOutput.submeshInstructions.Add(current);
					current = new SubmeshInstruction { skeleton = skeleton, startSlot = i };
				}
				current.materialId = materialId; current.material = material;
				current.rawVertexCount += vertices; current.rawTriangleCount += triangles;
				instructionOutput.attachments.Add(attachment); instructionOutput.slots.Add(slot);
				vertexTotal += vertices;
			}
			if (current.materialId != -1) { current.endSlot = drawOrder.Count; instructionOutput.submeshInstructions.Add(current); }
			instructionOutput.rawVertexCount = vertexTotal;
		}

		static object PageObject (Sequence sequence) {
			return sequence != null && sequence.Regions.Length > 0 && sequence.Regions[0] is AtlasRegion r && r.page != null ? r.page.rendererObject : null;
		}

		public void Begin () { buffers.vertexCount = 0; submeshCount = 0; }

		/// <summary>
		/// The two entry points share one body here, while spine-unity gives them separate
		/// implementations.
		/// </summary>
		public void BuildMesh (SkeletonRendererInstruction instruction, bool updateTriangles) { Build(instruction, updateTriangles); }
		public void BuildMeshWithArrays (SkeletonRendererInstruction instruction, bool updateTriangles) { Build(instruction, updateTriangles); }

		/// <summary>
		/// Of the settings, only pmaVertexColors and zSpacing take effect here. tintBlack,
		/// addNormals, calculateTangents and useClipping, which spine-unity honours while building,
		/// are ignored.
		/// </summary>
		void Build (SkeletonRendererInstruction instruction, bool updateTriangles) {
			int total = Math.Max(instruction.rawVertexCount, 0);
			if (buffers.vertexBuffer.Length < total) {
				Array.Resize(ref buffers.vertexBuffer, total); Array.Resize(ref buffers.uvBuffer, total); Array.Resize(ref buffers.colorBuffer, total);
			}
			int v = 0, attachmentIndex = 0;
			submeshes.Resize(instruction.submeshInstructions.Count);
			for (int s = 0; s < instruction.submeshInstructions.Count; s++) {
				var sub = instruction.submeshInstructions.Items[s];
				var tris = submeshes.Items[s] ?? (submeshes.Items[s] = new ExposedList<int>());
				if (updateTriangles) tris.Clear();
				var skeleton = sub.skeleton;
				int endAttachment = attachmentIndex;
				while (endAttachment < instruction.slots.Count && instruction.slots.Items[endAttachment] != null
					&& IndexInDrawOrder(skeleton, instruction.slots.Items[endAttachment]) < sub.endSlot) endAttachment++;
				for (; attachmentIndex < endAttachment; attachmentIndex++) {
					var slot = instruction.slots.Items[attachmentIndex];
					var attachment = instruction.attachments.Items[attachmentIndex];
					int drawIndex = IndexInDrawOrder(skeleton, slot);
					var pose = slot.Bone.AppliedPose;
					var color = new Color(skeleton.R * slot.R, skeleton.G * slot.G, skeleton.B * slot.B, skeleton.A * slot.A);
					if (settings.pmaVertexColors) { color.r *= color.a; color.g *= color.a; color.b *= color.a; }
					Color32 c32 = color;
					float z = settings.zSpacing * drawIndex;
					int start = v;
					if (attachment is RegionAttachment region) {
						float hw = region.Width * region.ScaleX / 2, hh = region.Height * region.ScaleY / 2;
						double r = region.Rotation * Math.PI / 180; float cos = (float)Math.Cos(r), sin = (float)Math.Sin(r);
						float[] xs = { -hw, -hw, hw, hw }, ys = { -hh, hh, hh, -hh }, us = { 0, 0, 1, 1 }, vs = { 1, 0, 0, 1 };
						var tex = region.Sequence?.Regions.Length > 0 ? region.Sequence.Regions[0] : null;
						for (int k = 0; k < 4; k++) {
							float lx = region.X + xs[k] * cos - ys[k] * sin, ly = region.Y + xs[k] * sin + ys[k] * cos;
							buffers.vertexBuffer[v] = new Vector3(pose.A * lx + pose.B * ly + pose.WorldX, pose.C * lx + pose.D * ly + pose.WorldY, z);
							buffers.uvBuffer[v] = tex == null ? new Vector2(us[k], vs[k]) : new Vector2(tex.u + (tex.u2 - tex.u) * us[k], tex.v + (tex.v2 - tex.v) * vs[k]);
							buffers.colorBuffer[v++] = c32;
						}
						if (updateTriangles) foreach (int t in new[] { 0, 1, 2, 2, 3, 0 }) tris.Add(start + t);
					} else if (attachment is MeshAttachment mesh) {
						int count = mesh.WorldVerticesLength / 2;
						// Weighted meshes, whose Vertices length differs from WorldVerticesLength,
						// have every vertex placed at the bone origin here. spine-unity computes
						// them through ComputeWorldVertices from each weighting bone.
						bool local = mesh.Vertices.Length == mesh.WorldVerticesLength;
						for (int k = 0; k < count; k++) {
							float lx = local ? mesh.Vertices[k * 2] : 0, ly = local ? mesh.Vertices[k * 2 + 1] : 0;
							buffers.vertexBuffer[v] = new Vector3(pose.A * lx + pose.B * ly + pose.WorldX, pose.C * lx + pose.D * ly + pose.WorldY, z);
							buffers.uvBuffer[v] = k * 2 + 1 < mesh.RegionUVs.Length ? new Vector2(mesh.RegionUVs[k * 2], mesh.RegionUVs[k * 2 + 1]) : default;
							buffers.colorBuffer[v++] = c32;
						}
						if (updateTriangles) foreach (int t in mesh.Triangles) tris.Add(start + t);
					}
				}
			}
			submeshCount = instruction.submeshInstructions.Count;
			buffers.vertexCount = v;
		}

		static int IndexInDrawOrder (Skeleton skeleton, Slot slot) { return skeleton.DrawOrder.AppliedPose.IndexOf(slot); }

		public void FillVertexData (Mesh mesh) {
			var contents = SpineMeshContents.Of(mesh);
			int n = buffers.vertexCount;
			contents.Vertices = new Vector3[n]; Array.Copy(buffers.vertexBuffer, contents.Vertices, n);
			contents.UVs = new Vector2[n]; Array.Copy(buffers.uvBuffer, contents.UVs, n);
		}

		public void FillLateVertexData (Mesh mesh) {
			var contents = SpineMeshContents.Of(mesh);
			int n = buffers.vertexCount;
			contents.Colors = new Color32[n]; Array.Copy(buffers.colorBuffer, contents.Colors, n);
		}

		public void FillTriangles (Mesh mesh) {
			var contents = SpineMeshContents.Of(mesh);
			contents.Submeshes = new int[submeshCount][];
			for (int s = 0; s < submeshCount; s++) {
				var tris = submeshes.Items[s];
				contents.Submeshes[s] = new int[tris.Count]; Array.Copy(tris.Items, contents.Submeshes[s], tris.Count);
			}
		}
	}
}
