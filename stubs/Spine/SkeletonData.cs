// Stand-in for the Spine runtime (spine-csharp): skeleton data, bones/slots/skins/events data, attachments and atlas.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Spine
{
	public partial class ExposedList<T> : IEnumerable<T>
	{
		public T[] Items;
		public int Count;
		public ExposedList () : this(4) { }
		public ExposedList (int capacity) { Items = new T[Math.Max(capacity, 0)]; }
		public int Capacity => Items.Length;
		public void EnsureCapacity (int capacity) { if (Items.Length < capacity) Array.Resize(ref Items, Math.Max(capacity, Items.Length * 2)); }
		public void Add (T item) { EnsureCapacity(Count + 1); Items[Count++] = item; }
		public void Resize (int count) { EnsureCapacity(count); if (count < Count) Array.Clear(Items, count, Count - count); Count = count; }
		public void Clear () { Array.Clear(Items, 0, Count); Count = 0; }
		public int IndexOf (T item) { return Array.IndexOf(Items, item, 0, Count); }
		public IEnumerator<T> GetEnumerator () { for (int i = 0; i < Count; i++) yield return Items[i]; }
		IEnumerator IEnumerable.GetEnumerator () { return GetEnumerator(); }
	}

	public partial class BoneData
	{
		public int Index { get; }
		public string Name { get; }
		public BoneData Parent { get; }
		public float X, Y, Rotation, ScaleX = 1, ScaleY = 1, Length;
		public BoneData (int index, string name, BoneData parent) { Index = index; Name = name ?? throw new ArgumentNullException(nameof(name)); Parent = parent; }
		public override string ToString () { return Name; }
	}

	public partial class SlotData
	{
		public int Index { get; }
		public string Name { get; }
		public BoneData BoneData { get; }
		public string AttachmentName;
		public float R = 1, G = 1, B = 1, A = 1;
		public SlotData (int index, string name, BoneData boneData) { Index = index; Name = name; BoneData = boneData; }
		public override string ToString () { return Name; }
	}

	public partial class EventData
	{
		public string Name { get; }
		public int Int;
		public float Float;
		public string String;
		public EventData (string name) { Name = name ?? throw new ArgumentNullException(nameof(name)); }
		public override string ToString () { return Name; }
	}

	public partial class PhysicsConstraintData
	{
		public string Name { get; }
		public BoneData Bone;
		public PhysicsConstraintData (string name) { Name = name; }
	}

	public partial class SkeletonData
	{
		public string Name;
		public ExposedList<BoneData> Bones { get; } = new ExposedList<BoneData>();
		public ExposedList<SlotData> Slots { get; } = new ExposedList<SlotData>();
		public ExposedList<Skin> Skins { get; } = new ExposedList<Skin>();
		public Skin DefaultSkin;
		public ExposedList<EventData> Events { get; } = new ExposedList<EventData>();
		public ExposedList<Animation> Animations { get; } = new ExposedList<Animation>();
		public ExposedList<PhysicsConstraintData> PhysicsConstraints { get; } = new ExposedList<PhysicsConstraintData>();

		/// <summary>
		/// A null name gives null in these finders. The spine-csharp finders throw
		/// ArgumentNullException instead.
		/// </summary>
		public BoneData FindBone (string name) { if (name == null) return null; foreach (var b in Bones) if (b.Name == name) return b; return null; }
		public SlotData FindSlot (string name) { if (name == null) return null; foreach (var s in Slots) if (s.Name == name) return s; return null; }
		public Skin FindSkin (string name) { if (name == null) return null; foreach (var s in Skins) if (s.Name == name) return s; return null; }
		public EventData FindEvent (string name) { if (name == null) return null; foreach (var e in Events) if (e.Name == name) return e; return null; }
		public Animation FindAnimation (string name) { if (name == null) return null; foreach (var a in Animations) if (a.Name == name) return a; return null; }
		public override string ToString () { return Name ?? base.ToString(); }
	}

	public partial class Skin
	{
		public readonly partial struct SkinEntry
		{
			public int SlotIndex { get; }
			public string Name { get; }
			public Attachment Attachment { get; }
			public SkinEntry (int slotIndex, string name, Attachment attachment) { SlotIndex = slotIndex; Name = name; Attachment = attachment; }
		}

		readonly Dictionary<(int, string), SkinEntry> attachments = new Dictionary<(int, string), SkinEntry>();
		public string Name { get; }
		public Skin (string name) { Name = name ?? throw new ArgumentNullException(nameof(name)); }
		public ICollection<SkinEntry> Attachments => attachments.Values;
		/// <summary>
		/// A null attachment is stored like any other entry here. The spine-csharp
		/// Skin.SetAttachment throws ArgumentNullException for it.
		/// </summary>
		public void SetAttachment (int slotIndex, string name, Attachment attachment) { attachments[(slotIndex, name)] = new SkinEntry(slotIndex, name, attachment); }
		public Attachment GetAttachment (int slotIndex, string name) { return attachments.TryGetValue((slotIndex, name), out var e) ? e.Attachment : null; }
		public override string ToString () { return Name; }
	}

	public abstract partial class Attachment
	{
		public string Name { get; }
		protected Attachment (string name) { Name = name ?? throw new ArgumentNullException(nameof(name)); }
		public override string ToString () { return Name; }
	}

	public partial interface IHasSequence
	{
		Sequence Sequence { get; }
	}

	public partial class Sequence
	{
		public TextureRegion[] Regions { get; }
		public Sequence (int count) { Regions = new TextureRegion[count]; }
	}

	public partial class RegionAttachment : Attachment, IHasSequence
	{
		public float X, Y, Rotation, ScaleX = 1, ScaleY = 1, Width, Height;
		public string Path;
		public Sequence Sequence { get; set; }
		public RegionAttachment (string name) : base(name) { }
	}

	public partial class VertexAttachment : Attachment
	{
		public float[] Vertices = new float[0];
		public int WorldVerticesLength { get; set; }
		public VertexAttachment (string name) : base(name) { }
	}

	public partial class MeshAttachment : VertexAttachment, IHasSequence
	{
		public string Path;
		public float[] RegionUVs = new float[0];
		public int[] Triangles { get; set; } = new int[0];
		public Sequence Sequence { get; set; }
		public MeshAttachment (string name) : base(name) { }
	}

	public partial class TextureRegion
	{
		public float u, v, u2, v2;
	}

	public partial class AtlasPage
	{
		public string name;
		public object rendererObject;
		public AtlasPage Clone () { return (AtlasPage)MemberwiseClone(); }
	}

	public partial class AtlasRegion : TextureRegion
	{
		public AtlasPage page;
		public string name;
		public string[] names;
		public int[][] values;
		public AtlasRegion Clone () { return (AtlasRegion)MemberwiseClone(); }
	}

	public partial class Atlas
	{
		public List<AtlasPage> Pages { get; }
		public List<AtlasRegion> Regions { get; }
		public Atlas (List<AtlasPage> pages, List<AtlasRegion> regions) { Pages = pages ?? new List<AtlasPage>(); Regions = regions ?? new List<AtlasRegion>(); }
		public AtlasRegion FindRegion (string name) { foreach (var r in Regions) if (r.name == name) return r; return null; }
	}

	public partial interface AttachmentLoader
	{
		RegionAttachment NewRegionAttachment (Skin skin, string name, string path);
		MeshAttachment NewMeshAttachment (Skin skin, string name, string path);
	}

	/// <summary>Resolves attachment paths to the regions of the given atlases.</summary>
	public partial class AtlasAttachmentLoader : AttachmentLoader
	{
		readonly Atlas[] atlases;
		public AtlasAttachmentLoader (params Atlas[] atlases) { this.atlases = atlases ?? throw new ArgumentNullException(nameof(atlases)); }
		AtlasRegion Find (string path) {
			foreach (var atlas in atlases) { var r = atlas?.FindRegion(path); if (r != null) return r; }
			throw new ArgumentException("Region not found in atlas: " + path);
		}
		static Sequence One (AtlasRegion region) { var s = new Sequence(1); s.Regions[0] = region; return s; }
		public RegionAttachment NewRegionAttachment (Skin skin, string name, string path) { return new RegionAttachment(name) { Path = path, Sequence = One(Find(path)) }; }
		public MeshAttachment NewMeshAttachment (Skin skin, string name, string path) { return new MeshAttachment(name) { Path = path, Sequence = One(Find(path)) }; }
	}

	/// <summary>Loader for skeletons without atlases: every attachment gets a blank placeholder region (missing art).</summary>
	public partial class RegionlessAttachmentLoader : AttachmentLoader
	{
		static readonly AtlasPage blankPage = new AtlasPage { name = "blank" };
		static Sequence Blank (string path) { var s = new Sequence(1); s.Regions[0] = new AtlasRegion { name = path, page = blankPage, u2 = 1, v2 = 1 }; return s; }
		public RegionAttachment NewRegionAttachment (Skin skin, string name, string path) { return new RegionAttachment(name) { Path = path, Sequence = Blank(path) }; }
		public MeshAttachment NewMeshAttachment (Skin skin, string name, string path) { return new MeshAttachment(name) { Path = path, Sequence = Blank(path) }; }
	}
}
