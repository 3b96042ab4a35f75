// Stand-in for the Spine runtime (spine-unity): SkeletonDataAsset and its JSON skeleton reader.
using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Spine.Unity
{
	public partial class BlendModeMaterials
	{
		/// <summary>Assigns blend-mode materials to the data's attachments; the stand-in has none, so slots keep their regions.</summary>
		public void ApplyMaterials (SkeletonData skeletonData) { if (skeletonData == null) throw new ArgumentNullException(nameof(skeletonData)); }
	}

	public partial class SkeletonDataAsset : ScriptableObject
	{
		public TextAsset skeletonJSON;
		public float scale = 0.01f;
		public float defaultMix;
		public string[] fromAnimation = new string[0];
		public string[] toAnimation = new string[0];
		public float[] duration = new float[0];
		public List<ScriptableObject> skeletonDataModifiers = new List<ScriptableObject>();
		public BlendModeMaterials blendModeMaterials = new BlendModeMaterials();
		[SerializeField] internal Atlas[] atlases = new Atlas[0];
		SkeletonData loaded;

		public Atlas[] GetAtlasArray () { return atlases ?? new Atlas[0]; }

		internal SkeletonData GetSkeletonData () {
			if (loaded != null) return loaded;
			// With no skeleton file this stub throws InvalidOperationException. spine-unity's
			// GetSkeletonData instead logs an error, unless asked to be quiet, and returns null.
			if (skeletonJSON == null) throw new InvalidOperationException("SkeletonDataAsset has no skeleton file: " + name);
			var atlasArray = GetAtlasArray();
			AttachmentLoader loader = atlasArray.Length > 0 ? new AtlasAttachmentLoader(atlasArray) : new RegionlessAttachmentLoader();
			return loaded = ReadSkeletonData(skeletonJSON.text, loader, scale);
		}

		/// <summary>Binary skeleton files are not read by the stand-in; bytes holding JSON text are.</summary>
		public static SkeletonData ReadSkeletonData (byte[] bytes, AttachmentLoader attachmentLoader, float scale) {
			if (bytes == null) throw new ArgumentNullException(nameof(bytes));
			string text = Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
			if (!text.StartsWith("{")) throw new NotSupportedException("Binary Spine skeleton data is not supported; export JSON.");
			return ReadSkeletonData(text, attachmentLoader, scale);
		}

		public static SkeletonData ReadSkeletonData (string text, AttachmentLoader attachmentLoader, float scale) {
			if (text == null) throw new ArgumentNullException(nameof(text));
			if (attachmentLoader == null) throw new ArgumentNullException(nameof(attachmentLoader));
			var root = JObject.Parse(text);
			var data = new SkeletonData { Name = (string)root["skeleton"]?["name"] };
			if (root["bones"] is JArray bones) foreach (JObject b in bones) {
				var parentName = (string)b["parent"];
				var parent = parentName == null ? null : data.FindBone(parentName) ?? throw new InvalidOperationException("Parent bone not found: " + parentName);
				data.Bones.Add(new BoneData(data.Bones.Count, (string)b["name"], parent) {
					X = F(b, "x") * scale, Y = F(b, "y") * scale, Rotation = F(b, "rotation"), ScaleX = F(b, "scaleX", 1), ScaleY = F(b, "scaleY", 1), Length = F(b, "length") * scale
				});
			}
			if (root["slots"] is JArray slots) foreach (JObject s in slots) {
				var bone = data.FindBone((string)s["bone"]) ?? throw new InvalidOperationException("Slot bone not found: " + s["bone"]);
				var slot = new SlotData(data.Slots.Count, (string)s["name"], bone) { AttachmentName = (string)s["attachment"] };
				if (s["color"] is JValue color) { uint c = Convert.ToUInt32((string)color, 16); slot.R = (c >> 24 & 255) / 255f; slot.G = (c >> 16 & 255) / 255f; slot.B = (c >> 8 & 255) / 255f; slot.A = (c & 255) / 255f; }
				data.Slots.Add(slot);
			}
			if (root["events"] is JObject events) foreach (var p in events.Properties()) {
				var v = p.Value as JObject;
				data.Events.Add(new EventData(p.Name) { Int = (int)F(v, "int"), Float = F(v, "float"), String = (string)v?["string"] });
			}
			// Only the name and bone of a physics constraint are read here. The Spine JSON reader
			// also reads its inertia, strength, damping, mass, wind, gravity and mix values.
			if (root["physics"] is JArray physics) foreach (JObject p in physics)
				data.PhysicsConstraints.Add(new PhysicsConstraintData((string)p["name"]) { Bone = data.FindBone((string)p["bone"]) });
			if (root["skins"] is JArray skinArray) foreach (JObject s in skinArray) ReadSkin(data, (string)s["name"], s["attachments"] as JObject, attachmentLoader, scale);
			else if (root["skins"] is JObject skinMap) foreach (var p in skinMap.Properties()) ReadSkin(data, p.Name, p.Value as JObject, attachmentLoader, scale);
			data.DefaultSkin = data.FindSkin("default");
			if (root["animations"] is JObject animations) foreach (var p in animations.Properties()) data.Animations.Add(ReadAnimation(data, p.Name, (JObject)p.Value, scale));
			return data;
		}

		static float F (JObject o, string key, float fallback = 0) { var t = o?[key]; return t == null || t.Type == JTokenType.Null ? fallback : (float)t; }

		static void ReadSkin (SkeletonData data, string name, JObject attachments, AttachmentLoader loader, float scale) {
			var skin = new Skin(name);
			if (attachments != null) foreach (var slotEntry in attachments.Properties()) {
				var slot = data.FindSlot(slotEntry.Name) ?? throw new InvalidOperationException("Skin slot not found: " + slotEntry.Name);
				foreach (var entry in ((JObject)slotEntry.Value).Properties()) {
					var map = (JObject)entry.Value;
					string attachmentName = (string)map["name"] ?? entry.Name, path = (string)map["path"] ?? attachmentName;
					string type = (string)map["type"] ?? "region";
					Attachment attachment;
					// Only region and mesh attachments are built; any other type is skipped by the
					// continue below. The Spine JSON reader also builds bounding box, path, point,
					// clipping and linked mesh attachments.
					if (type == "region") {
						var region = loader.NewRegionAttachment(skin, attachmentName, path);
						region.X = F(map, "x") * scale; region.Y = F(map, "y") * scale; region.Rotation = F(map, "rotation");
						region.ScaleX = F(map, "scaleX", 1); region.ScaleY = F(map, "scaleY", 1);
						region.Width = F(map, "width") * scale; region.Height = F(map, "height") * scale;
						attachment = region;
					} else if (type == "mesh") {
						var mesh = loader.NewMeshAttachment(skin, attachmentName, path);
						var uvs = map["uvs"]?.ToObject<float[]>() ?? new float[0];
						var vertices = map["vertices"]?.ToObject<float[]>() ?? new float[0];
						// A weighted mesh, whose vertex list is longer than its uvs, keeps its raw
						// numbers unscaled and gets no bone list. The Spine reader splits such a
						// list into bones and weights and scales the positions.
						if (vertices.Length == uvs.Length) for (int i = 0; i < vertices.Length; i++) vertices[i] *= scale;
						mesh.RegionUVs = uvs; mesh.Vertices = vertices; mesh.WorldVerticesLength = uvs.Length;
						mesh.Triangles = map["triangles"]?.ToObject<int[]>() ?? new int[0];
						attachment = mesh;
					} else continue;
					skin.SetAttachment(slot.Index, entry.Name, attachment);
				}
			}
			data.Skins.Add(skin);
		}

		static Animation ReadAnimation (SkeletonData data, string name, JObject map, float scale) {
			var timelines = new ExposedList<Timeline>();
			float duration = 0;
			foreach (var time in map.Descendants()) if (time is JProperty p && p.Name == "time" && p.Value.Type != JTokenType.Object) duration = Math.Max(duration, (float)p.Value);
			if (map["bones"] is JObject bones) foreach (var boneEntry in bones.Properties()) {
				var bone = data.FindBone(boneEntry.Name) ?? throw new InvalidOperationException("Animation bone not found: " + boneEntry.Name);
				foreach (var timelineEntry in ((JObject)boneEntry.Value).Properties()) {
					BoneProperty property;
					// Only rotate, translate and scale bone timelines are kept, and key curves are
					// ignored. The Spine reader also reads shear timelines and slot, constraint,
					// deform and draw-order timelines.
					switch (timelineEntry.Name) { case "rotate": property = BoneProperty.Rotate; break; case "translate": property = BoneProperty.Translate; break; case "scale": property = BoneProperty.Scale; break; default: continue; }
					var keys = (JArray)timelineEntry.Value; int n = keys.Count;
					float[] times = new float[n], v1 = new float[n], v2 = new float[n];
					float unit = property == BoneProperty.Translate ? scale : 1, fallback = property == BoneProperty.Scale ? 1 : 0;
					for (int i = 0; i < n; i++) {
						var key = (JObject)keys[i];
						times[i] = F(key, "time");
						if (property == BoneProperty.Rotate) v1[i] = F(key, "value", F(key, "angle"));
						else { v1[i] = F(key, "x", fallback) * unit; v2[i] = F(key, "y", fallback) * unit; }
					}
					if (n > 0) timelines.Add(new BoneTimeline(bone.Index, property, times, v1, v2));
				}
			}
			if (map["events"] is JArray events && events.Count > 0) {
				var list = new Event[events.Count];
				for (int i = 0; i < list.Length; i++) {
					var key = (JObject)events[i];
					var eventData = data.FindEvent((string)key["name"]) ?? throw new InvalidOperationException("Event not found: " + key["name"]);
					list[i] = new Event(F(key, "time"), eventData) { Int = (int)F(key, "int", eventData.Int), Float = F(key, "float", eventData.Float), String = (string)key["string"] ?? eventData.String };
				}
				timelines.Add(new EventTimeline(list));
			}
			return new Animation(name, timelines, duration);
		}
	}
}
