// Stand-in for the Spine runtime (spine-csharp): skeleton instance state (bones, slots, draw order, skin, colour, physics).
using System;

namespace Spine
{
	public enum Physics { None, Reset, Update, Pose }

	public partial class BonePose
	{
		public float X, Y, Rotation, ScaleX = 1, ScaleY = 1;
		public float A = 1, B, C, D = 1, WorldX, WorldY;
		public float WorldRotationX => (float)(Math.Atan2(C, A) * 180 / Math.PI);
		public float WorldScaleX => (float)Math.Sqrt(A * A + C * C);
		public float WorldScaleY => (float)Math.Sqrt(B * B + D * D);
	}

	public partial class Bone
	{
		public BoneData Data { get; }
		public Skeleton Skeleton { get; }
		public Bone Parent { get; }
		public BonePose AppliedPose { get; } = new BonePose();
		public Bone (BoneData data, Skeleton skeleton, Bone parent) { Data = data; Skeleton = skeleton; Parent = parent; SetupPose(); }
		public void SetupPose () { var p = AppliedPose; p.X = Data.X; p.Y = Data.Y; p.Rotation = Data.Rotation; p.ScaleX = Data.ScaleX; p.ScaleY = Data.ScaleY; }
		/// <summary>
		/// Each bone always takes its parent's full transform and has no shear here. Spine bones
		/// also apply shearX/shearY and their inherit mode.
		/// </summary>
		internal void UpdateWorldTransform () {
			var p = AppliedPose;
			double r = p.Rotation * Math.PI / 180;
			float cos = (float)Math.Cos(r), sin = (float)Math.Sin(r);
			float la = cos * p.ScaleX, lb = -sin * p.ScaleY, lc = sin * p.ScaleX, ld = cos * p.ScaleY;
			if (Parent == null) {
				float sx = Skeleton.ScaleX, sy = Skeleton.ScaleY;
				p.A = la * sx; p.B = lb * sx; p.C = lc * sy; p.D = ld * sy;
				p.WorldX = p.X * sx + Skeleton.X; p.WorldY = p.Y * sy + Skeleton.Y;
			} else {
				var q = Parent.AppliedPose;
				p.WorldX = q.A * p.X + q.B * p.Y + q.WorldX; p.WorldY = q.C * p.X + q.D * p.Y + q.WorldY;
				p.A = q.A * la + q.B * lc; p.B = q.A * lb + q.B * ld; p.C = q.C * la + q.D * lc; p.D = q.C * lb + q.D * ld;
			}
		}
		public override string ToString () { return Data.Name; }
	}

	public partial class Slot
	{
		public SlotData Data { get; }
		public Bone Bone { get; }
		public Attachment Attachment;
		public float R = 1, G = 1, B = 1, A = 1;
		public Slot (SlotData data, Bone bone) { Data = data; Bone = bone; }
		public override string ToString () { return Data.Name; }
	}

	/// <summary>The slots in drawing order, as posed.</summary>
	public partial class DrawOrder
	{
		public ExposedList<Slot> AppliedPose { get; } = new ExposedList<Slot>();
	}

	public partial class PhysicsConstraint
	{
		public PhysicsConstraintData Data { get; }
		public float TranslateX, TranslateY, Rotation, Time;
		public PhysicsConstraint (PhysicsConstraintData data) { Data = data; }
	}

	public partial class Skeleton
	{
		public SkeletonData Data { get; }
		public ExposedList<Bone> Bones { get; } = new ExposedList<Bone>();
		public ExposedList<Slot> Slots { get; } = new ExposedList<Slot>();
		public DrawOrder DrawOrder { get; } = new DrawOrder();
		public ExposedList<PhysicsConstraint> PhysicsConstraints { get; } = new ExposedList<PhysicsConstraint>();
		public Skin Skin { get; private set; }
		public float X, Y, Time;
		public float ScaleX { get; set; } = 1;
		public float ScaleY { get; set; } = 1;
		public float R = 1, G = 1, B = 1, A = 1;

		public Skeleton (SkeletonData data) {
			Data = data ?? throw new ArgumentNullException(nameof(data));
			foreach (var boneData in data.Bones) Bones.Add(new Bone(boneData, this, boneData.Parent == null ? null : Bones.Items[boneData.Parent.Index]));
			foreach (var slotData in data.Slots) Slots.Add(new Slot(slotData, Bones.Items[slotData.BoneData.Index]));
			foreach (var c in data.PhysicsConstraints) PhysicsConstraints.Add(new PhysicsConstraint(c));
			SetupPoseSlots();
			UpdateWorldTransform(Physics.None);
		}

		/// <summary>
		/// Looking a skin up by name throws ArgumentException when the name is not found.
		/// </summary>
		public void SetSkin (string skinName) {
			var skin = Data.FindSkin(skinName) ?? throw new ArgumentException("Skin not found: " + skinName, nameof(skinName));
			SetSkin(skin);
		}
		public void SetSkin (Skin newSkin) {
			if (newSkin == Skin) return;
			// Slots showing an attachment of the old skin switch to the same-named attachment of the new one.
			if (newSkin != null) foreach (var slot in Slots) {
				string name = slot.Attachment?.Name ?? (Skin == null ? slot.Data.AttachmentName : null);
				if (name == null) continue;
				var attachment = newSkin.GetAttachment(slot.Data.Index, name);
				if (attachment != null) slot.Attachment = attachment;
			}
			Skin = newSkin;
		}
		public Attachment GetAttachment (int slotIndex, string name) {
			if (name == null) return null;
			return Skin?.GetAttachment(slotIndex, name) ?? Data.DefaultSkin?.GetAttachment(slotIndex, name);
		}

		public void SetupPose () { SetupPoseBones(); SetupPoseSlots(); }
		public void SetupPoseBones () { foreach (var bone in Bones) bone.SetupPose(); }
		public void SetupPoseSlots () {
			DrawOrder.AppliedPose.Clear();
			foreach (var slot in Slots) {
				DrawOrder.AppliedPose.Add(slot);
				var d = slot.Data; slot.R = d.R; slot.G = d.G; slot.B = d.B; slot.A = d.A;
				slot.Attachment = GetAttachment(d.Index, d.AttachmentName);
			}
		}

		public void SetColor (UnityEngine.Color color) { R = color.r; G = color.g; B = color.b; A = color.a; }
		public UnityEngine.Color GetColor () { return new UnityEngine.Color(R, G, B, A); }

		public void Update (float delta) { Time += delta; foreach (var c in PhysicsConstraints) c.Time += delta; }
		public void PhysicsTranslate (float x, float y) { foreach (var c in PhysicsConstraints) { c.TranslateX += x; c.TranslateY += y; } }
		/// <summary>
		/// The x and y arguments are ignored here, so only each constraint's Rotation grows. The
		/// Spine runtime rotates about that world point, which also shifts the constraint's
		/// translation.
		/// </summary>
		public void PhysicsRotate (float x, float y, float degrees) { foreach (var c in PhysicsConstraints) c.Rotation += degrees; }

		/// <summary>
		/// Only bone transforms are computed here, in list order. Spine instead walks its update
		/// cache, which also runs IK, transform, path and physics constraints.
		/// </summary>
		public void UpdateWorldTransform (Physics physics) {
			for (int i = 0; i < Bones.Count; i++) Bones.Items[i].UpdateWorldTransform();
			if (physics == Physics.Reset) foreach (var c in PhysicsConstraints) { c.TranslateX = c.TranslateY = c.Rotation = 0; }
		}
		public override string ToString () { return Data.ToString(); }
	}
}
