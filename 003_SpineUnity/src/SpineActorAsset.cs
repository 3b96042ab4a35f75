/*
 * Builds one private, budget-checked copy of a Spine skeleton per SkeletonDataAsset and hands it
 * out by reference count. Acquire looks up or constructs the entry in a static cache, and Release
 * drops it once its last lease ends. The constructor clones atlas pages and regions, reads the
 * skeleton data against those clones and builds mix data. It then re-points sequence regions at
 * cloned pages whose rendererObject is an index into Materials. Finally it sizes worst-case
 * geometry and memory, throwing when a budget is exceeded.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Spine.Unity {
	/// <summary>
	/// Shared per-source skeleton bundle, cached and leased per source asset. Atlas pages and regions are cloned; sequence regions
	/// get cloned pages whose renderer object is an index into <see cref="Materials"/>.
	/// </summary>
	internal sealed class SpineActorAsset {
		/// <summary>
		/// Shared by Acquire and Release; holds at most 128 live sources.
		/// </summary>
		static readonly Dictionary<SkeletonDataAsset, SpineActorAsset> cache = new Dictionary<SkeletonDataAsset, SpineActorAsset>();
		/// <summary>
		/// Bumped on every construction, so a source rebuilt after full release gets a new Version.
		/// </summary>
		static int nextVersion;
		readonly SkeletonDataAsset source;
		int leases;
		internal readonly SkeletonData Data;
		internal readonly AnimationStateData StateData;
		internal readonly SpineActorMetadata Metadata;
		internal readonly Material[] Materials;
		internal readonly int Version;
		internal readonly long EstimatedContextBytes;
		internal readonly long PrepaidGrowthBytes;
		/// <summary>
		/// Builds on a cache miss and counts a lease on every call; each call should be matched by
		/// one Release.
		/// </summary>
		internal static SpineActorAsset Acquire (SkeletonDataAsset source) {
			if (!cache.TryGetValue(source, out var asset)) {
				if (cache.Count >= 128) throw new InvalidOperationException("Spine asset budget exceeded.");
				asset = new SpineActorAsset(source);
				cache.Add(source, asset);
			}
			asset.leases++;
			return asset;
		}
		internal void Release () {
			// At zero leases the entry leaves the cache, and the next Acquire constructs a fresh
			// asset.
			if (--leases == 0) cache.Remove(source);
		}
		/// <summary>
		/// Copies the names array and each inner values array so edits to the clone leave the
		/// source region untouched; null inner arrays stay null.
		/// </summary>
		static AtlasRegion CloneRegion (AtlasRegion region) {
			var clone = region.Clone();
			if (region.names != null) clone.names = (string[])region.names.Clone();
			if (region.values != null) {
				clone.values = new int[region.values.Length][];
				for (int i = 0; i < clone.values.Length; i++) clone.values[i] = region.values[i] == null ? null : (int[])region.values[i].Clone();
			}
			return clone;
		}
		SpineActorAsset (SkeletonDataAsset source) {
			this.source = source;
			Version = ++nextVersion;
			var atlases = source.GetAtlasArray();
			var localAtlases = new Atlas[atlases.Length];
			// Pages are cloned and mapped first so each cloned region can point at its own atlas's
			// cloned page.
			for (int current = 0; current < atlases.Length; ++current) {
				var pageMap = new List<AtlasPage>();
				var pages = new Dictionary<AtlasPage, AtlasPage>();
				foreach (var sourcePage in atlases[current].Pages) {
					var clone = sourcePage.Clone();
					pageMap.Add(clone);
					pages.Add(sourcePage, clone);
				}
				var regions = new List<AtlasRegion>();
				foreach (var sourceRegion in atlases[current].Regions) {
					var region = CloneRegion(sourceRegion);
					region.page = pages[sourceRegion.page];
					regions.Add(region);
				}
				localAtlases[current] = new Atlas(pageMap, regions);
			}
			var loader = localAtlases.Length > 0 ? (AttachmentLoader)new AtlasAttachmentLoader(localAtlases) : new RegionlessAttachmentLoader();
			// A skeleton file name containing ".skel" is read as binary; any other name is read as
			// JSON text.
			Data = ((source.skeletonJSON).name.ToLowerInvariant().Contains(".skel") ? SkeletonDataAsset.ReadSkeletonData(source.skeletonJSON.bytes, loader, source.scale) : SkeletonDataAsset.ReadSkeletonData(source.skeletonJSON.text, loader, source.scale)) ?? throw new InvalidOperationException("Spine actor asset failed to load.");
			// Any non-null modifier throws.
			if (source.skeletonDataModifiers != null) foreach (var modifier in source.skeletonDataModifiers) if ((modifier) != null) throw new InvalidOperationException("Spine actor data modifiers require an explicit sealed-data adapter.");
			source.blendModeMaterials.ApplyMaterials(Data);
			StateData = new AnimationStateData(Data) { DefaultMix = source.defaultMix };
			// Mixes are paired by index, and a pair is skipped unless both animations exist.
			for (int i = 0; i < source.fromAnimation.Length; i++)
				if (Data.FindAnimation(source.fromAnimation[i]) != null && Data.FindAnimation(source.toAnimation[i]) != null)
					StateData.SetMix(source.fromAnimation[i], source.toAnimation[i], source.duration[i]);
			Metadata = new SpineActorMetadata(Data);
			var materials = new List<Material>();
			var sequences = new HashSet<Sequence>();
			long maxVertices = 0, maxTriangles = 0;
			var slotVertices = new int[Data.Slots.Count]; var slotTriangles = new int[Data.Slots.Count];
			// Each slot keeps its largest attachment across all skins; a region counts as 4
			// vertices and 6 triangle indices.
			foreach (var skin in Data.Skins) foreach (var sourceEntry in skin.Attachments) {
					var attachment = sourceEntry.Attachment;
					int vertices = attachment is RegionAttachment ? 4 : (attachment as VertexAttachment)?.WorldVerticesLength / 2 ?? 0;
					int triangles = attachment is RegionAttachment ? 6 : (attachment as MeshAttachment)?.Triangles.Length ?? 0;
					slotVertices[sourceEntry.SlotIndex] = Math.Max(slotVertices[sourceEntry.SlotIndex], vertices); slotTriangles[sourceEntry.SlotIndex] = Math.Max(slotTriangles[sourceEntry.SlotIndex], triangles);
					// The set handles each shared sequence once; regions using the same material
					// share one index.
					if (attachment is IHasSequence owner && sequences.Add(owner.Sequence)) {
						var regions = owner.Sequence.Regions;
						for (int i = 0; i < regions.Length; i++) {
							if (!(regions[i] is AtlasRegion sourceRegion)) throw new InvalidOperationException("Actor attachment has no atlas region.");
							var material = sourceRegion.page.rendererObject as Material;
							int index = materials.IndexOf(material);
							if (index < 0) { index = materials.Count; materials.Add(material); }
							var region = CloneRegion(sourceRegion);
							region.page = sourceRegion.page.Clone();
							region.page.rendererObject = index;
							regions[i] = region;
						}
					}
				}
			// Summing per-slot maxima gives the worst case when every slot shows its largest
			// attachment.
			foreach (int v in slotVertices) maxVertices += v;
			foreach (int triangle in slotTriangles) maxTriangles += triangle;
			if (maxVertices > 65535 || maxTriangles > 393210 || Data.Bones.Count > 4096) throw new InvalidOperationException("Spine actor geometry budget exceeded.");
			// For example, 1000 vertices and 1500 triangle indices give 128000 + 24000 = 152000
			// bytes.
			PrepaidGrowthBytes = maxVertices * 128L + maxTriangles * 16L;
			// With 10 bones and 10 slots that is 133760 + 152000 + 10240 + 10240 = 306240, under
			// the 8388608 cap.
			EstimatedContextBytes = 133760L + Math.Max(4096L, PrepaidGrowthBytes + Data.Bones.Count * 1024L + Data.Slots.Count * 1024L);
			if (EstimatedContextBytes > 8388608L) throw new InvalidOperationException("Spine actor context budget exceeded.");
			Materials = materials.ToArray();
		}
	}
}
