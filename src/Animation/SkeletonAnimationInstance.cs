/*
 * Keeps a layer-sorted list of animation tracks over one skeleton, advances them by scaled time,
 * and blends them into one matrix per bone. The first track added builds the depth table, the
 * parent index of each bone and the per-bone group indices in a ShareData that clones share by
 * reference. Update marks the instance dirty and passes scaled time to every track. Evaluate
 * gathers the active tracks into blend elements and asks SkeletonBlender for scale, rotation and
 * position. It composes these into local matrices, then chains each matrix onto its parent's, and
 * returns a cached array while nothing has changed. When enabled, a snapshot keeps blended pose
 * arrays that each blend mixes in by a clamped weight.
 */
using System.Diagnostics;
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Engine;

namespace Engine.Animation
{
	public class SkeletonAnimationInstance
	{
		/// <summary>
		/// Built once, by the first track added to an empty list, and shared by reference with
		/// every Clone, so a rebuild or change here is seen by all clones.
		/// </summary>
		private class ShareData
		{
			public SkeletonAnimationChannel channel;
			public float timeFactor;

			public SkeletonDefinition skeletonDefinition;

			/// <summary>
			/// Group index per bone, used by the blender for per-group weights; stays null unless
			/// the skeleton definition has at least one group.
			/// </summary>
			public int[] groupIndices;
			/// <summary>
			/// Parent index per bone, negative for a root; its length is the bone count that
			/// GetBoneNum and the buffers use.
			/// </summary>
			public int[] boneRelations;
			/// <summary>
			/// One entry per depth, from zero to the skeleton's maximum depth; GetBoneNumByDepth
			/// returns entries as bone counts.
			/// </summary>
			public int[] depthTable;
		}

		private ShareData _shareData;

		/// <summary>
		/// Set by Init, Update and a changed parent transform, and cleared only by Evaluate; it
		/// decides whether Evaluate may return the cached matrices.
		/// </summary>
		private bool _dirty;
		/// <summary>
		/// Per-bone matrices, local during Evaluate and parent-chained at its end; the same array
		/// object is returned to callers and refilled in place.
		/// </summary>
		private Matrix[] _boneStates;
		private Matrix _parentTransform;

		/// <summary>
		/// Off until EnableSnapShot is called; while off, the blender gets null snapshot arrays and
		/// Snapshot does nothing.
		/// </summary>
		private bool _enableSnapshot = false;
		private float _snapshotBlendWeight;
		private Vector3[] _snapshotTranslations;
		private Quaternion[] _snapshotRotations;
		private Vector3[] _snapshotScales;

		/// <summary>
		/// Only tracks already in the list get the factor; tracks added afterwards keep their own.
		/// </summary>
		public void SetSpeedFactor(float speedFactor)
		{
			for (int loop = 0; loop < _trackList.Count; loop++)
			{
				_trackList[loop].SetSpeedFactor(speedFactor);
			}
		}

		/// <summary>
		/// Scratch blend inputs, one per contributing track, grown to the track count when needed
		/// and never shrunk.
		/// </summary>
		private SkeletonBlendElement[] elements = new SkeletonBlendElement[8];
		/// <summary>
		/// Shared by the scale and position passes; this is sound because scales are turned into
		/// matrices before the position pass overwrites the buffer.
		/// </summary>
		private Vector3[] _vec3Buffer = new Vector3[0];
		private Quaternion[] _quatBuffer = new Quaternion[0];

		private SkeletonBlender _skeletonBlender = new SkeletonBlender();

		/// <summary>
		/// Starts at -1 so the first Evaluate can never take the cached path.
		/// </summary>
		private int _lastboneCount = -1;
		private int[] tempIDs = new int[255];

		private List<SkeletonAnimationTrack> _trackList = new List<SkeletonAnimationTrack>();

		#region TCL 相关

		/// <summary>
		/// Only the private constructor used by Clone assigns this; the public constructors do not
		/// chain to it, so their instances keep zero.
		/// </summary>
		private int _numindex;
		private static int numindex = 0;

		#endregion

		#region constructor - dtor

		public SkeletonAnimationInstance(SkeletonDefinition skeletonDefinition)
		{
			// Default time factor is 30 / 6.25 = 4.8, so an Update of 0.1 advances each track by
			// 0.48.
			Init(skeletonDefinition, SkeletonAnimationChannel.All, 30 / 6.25f, null);
		}

		public SkeletonAnimationInstance(SkeletonDefinition skeletonDefinition, SkeletonAnimationChannel channel)
		{
			Init(skeletonDefinition, channel, 30 / 6.25f, null);
		}

		public SkeletonAnimationInstance(SkeletonDefinition skeletonDefinition, SkeletonAnimationChannel channel, float timeFactor)
		{
			Init(skeletonDefinition, channel, timeFactor, null);
		}

		public SkeletonAnimationInstance(SkeletonDefinition skeletonDefinition, SkeletonAnimationChannel channel, float timeFactor, ResourceManager resMgr)
		{
			Init(skeletonDefinition, channel, timeFactor, resMgr);
		}

		#endregion

		#region private account

		/// <summary>
		/// Used only by Clone, which fills the fields itself instead of calling Init.
		/// </summary>
		private SkeletonAnimationInstance()
		{
			#region TCL 相关

			_numindex = numindex;
			numindex++;

			#endregion
		}

		#endregion

		/// <summary>
		/// Bone tables are not built here; that waits for the first AddAnimationTrackWithID, so
		/// GetBoneNum, Evaluate and EnableSnapShot need a track first.
		/// </summary>
		private void Init(SkeletonDefinition skeletonDefinition, SkeletonAnimationChannel channel, float timeFactor, ResourceManager resMgr)
		{
			_parentTransform = Matrix.Identity;
			_dirty = true;
			_shareData = new ShareData();
			_shareData.channel = channel;
			_shareData.timeFactor = timeFactor;
			_shareData.skeletonDefinition = skeletonDefinition;
		}

		public ISkeletonAnimationTrack AddAnimationTrack(Skeleton skeleton)
		{
			return AddAnimationTrack(skeleton, false, 0);
		}

		public ISkeletonAnimationTrack AddAnimationTrack(Skeleton skeleton, bool subAnim)
		{
			return AddAnimationTrack(skeleton, subAnim, 0);
		}

		public ISkeletonAnimationTrack AddAnimationTrack(Skeleton skeleton, bool subAnim, int layer)
		{
			return AddAnimationTrackWithID(0, skeleton, subAnim, layer);
		}

		public bool RemoveAnimationTrack(ISkeletonAnimationTrack track)
		{
			return _trackList.Remove(track as SkeletonAnimationTrack);
		}

		public ISkeletonAnimationTrack AddAnimationTrackWithID(int trackID, Skeleton skeleton)
		{
			return AddAnimationTrackWithID(trackID, skeleton, false, 0);
		}

		public ISkeletonAnimationTrack AddAnimationTrackWithID(int trackID, Skeleton skeleton, bool subAnim)
		{
			return AddAnimationTrackWithID(trackID, skeleton, subAnim, 0);
		}

		/// <summary>
		/// Every AddAnimationTrack overload ends here, always with ID 0, so IDs can repeat. A track
		/// is inserted before the first track whose layer is strictly greater, keeping equal layers
		/// in the order they were added: with layers [0, 0, 2], a new layer-0 or layer-1 track
		/// lands at index 2.
		/// </summary>
		public ISkeletonAnimationTrack AddAnimationTrackWithID(int trackID, Skeleton skeleton, bool subAnim, int layer)
		{
			// Because this runs whenever the list is empty, removing every track and adding one
			// with another skeleton rebuilds the shared tables from it.
			if (_trackList.Count == 0)
			{
				_shareData.depthTable = new int[skeleton.GetMaxDepth() + 1];
				skeleton.BuildDepthTable(_shareData.depthTable);

				_shareData.boneRelations = new int[skeleton.GetBoneNum()];
				skeleton.GetBoneRelations(_shareData.boneRelations);

				if (_shareData.skeletonDefinition != null && _shareData.skeletonDefinition.GroupNum > 0)
				{
					_shareData.groupIndices = new int[skeleton.GetBoneNum()];
					// The array first receives bone IDs and then each entry is overwritten in
					// place with that bone's group index.
					skeleton.GetBoneIDArray(_shareData.groupIndices);
					for (int i = 0; i < _shareData.groupIndices.Length; ++i)
					{
						int groupIndex = _shareData.skeletonDefinition.GetGroupIndexByBoneID(_shareData.groupIndices[i]);
						if (groupIndex < 0)
						{
							// A bone with no group takes its parent's group. The parent's entry
							// must already hold a group index, not an ID, so this relies on each
							// parent index being lower than its child's.
							int parentIndex = _shareData.boneRelations[i];
							// A root bone with no group falls back to group 0.
							if (parentIndex < 0)
							{
								Debug.Assert(false);
								groupIndex = 0;
							}
							else
							{
								groupIndex = _shareData.groupIndices[parentIndex];
							}
						}
						_shareData.groupIndices[i] = groupIndex;
						Debug.Assert(_shareData.groupIndices[i] >= 0);
					}
				}
				// Bone states are kept when the bone count is unchanged, so re-adding a track
				// after clearing the list keeps the previous pose.
				if (_boneStates == null || _boneStates.Length != _shareData.boneRelations.Length)
				{
					_boneStates = new Matrix[_shareData.boneRelations.Length];
					for (int i = 0; i < _boneStates.Length; ++i)
					{
						_boneStates[i] = Matrix.Identity;
					}
				}
			}
			else
			{
				Debug.Assert(skeleton.GetBoneNum() == this._shareData.boneRelations.Length);
			}
			Debug.Assert(layer >= 0);

			SkeletonAnimationTrack track;
			// Only sub-animation tracks get the skeleton definition; the others get null.
			if (subAnim)
			{
				track = new SkeletonAnimationTrack(skeleton, _shareData.timeFactor, layer, _shareData.skeletonDefinition, trackID);
			}
			else
			{
				track = new SkeletonAnimationTrack(skeleton, _shareData.timeFactor, layer, null, trackID);
			}
			for (int loop = 0; loop < _trackList.Count; loop++)
			{
				if (layer < _trackList[loop].Layer)
				{
					_trackList.Insert(loop, track);
					return track;
				}
			}
			_trackList.Add(track);
			return track;
		}

		public ISkeletonAnimationTrack GetAnimationTrackByID(int trackID)
		{
			// Returns the first match in layer order; with repeated IDs, later tracks with the
			// same ID cannot be reached here.
			for (int loop = _trackList.Count, loop1 = 0; loop1 < loop; loop1++)
			{
				SkeletonAnimationTrack track = _trackList[loop1];
				if (track.ID == trackID)
				{
					return track;
				}
			}
			return null;
		}

		public ISkeletonAnimationTrack GetAnimationTrackByIndex(int index)
		{
			if (index >= _trackList.Count || index < 0)
			{
				return null;
			}

			return _trackList[index];
		}

		/// <summary>
		/// Removes only the first track with the ID and reports whether one was found.
		/// </summary>
		public bool RemoveAnimationTrackByID(int trackID)
		{
			for (int loop = _trackList.Count, loop1 = 0; loop1 < loop; loop1++)
			{
				SkeletonAnimationTrack track = _trackList[loop1];
				if (track.ID == trackID)
				{
					_trackList.Remove(track);
					return true;
				}
			}
			return false;
		}

		/**
		* update the rotation value which is in relative-coordinate
		* @param deltaTime elapsed time since last update
		*/
		public void Update(float deltaTime)
		{
			// A zero step leaves the cache valid; negative steps are still scaled and forwarded.
			if (deltaTime == 0)
			{
				return;
			}
			_dirty = true;

			float deltaTimeScale = deltaTime * _shareData.timeFactor;
			{
				for (int loop = _trackList.Count, loop1 = 0; loop1 < loop; loop1++)
				{
					SkeletonAnimationTrack track = _trackList[loop1];
					track.Update(deltaTimeScale);
				}
			}
		}

		private void PrepareVector3Buf(int num)
		{
			if (_vec3Buffer.Length < num)
			{
				_vec3Buffer = new Vector3[num];
			}
		}

		private void PrepareQuaternionBuf(int num)
		{
			if (_quatBuffer.Length < num)
			{
				_quatBuffer = new Quaternion[num];
			}
		}

		/// <summary>
		/// Drops the skeleton and group-weight references so the scratch array does not hold them
		/// between blends.
		/// </summary>
		private void ClearBuffer()
		{
			for (int i = 0; i < elements.Length; ++i)
			{
				elements[i].skeleton = null;
				elements[i].groupWeights = null;
			}
		}

		/// <summary>
		/// An out-of-range depth is clamped to the last entry: with four entries, depth 9 reads
		/// entry 3. An empty table gives index -1 and returns 0.
		/// </summary>
		public int GetBoneNumByDepth(int depth)
		{
			if (depth < 0 || depth >= _shareData.depthTable.Length)
			{
				depth = _shareData.depthTable.Length - 1;
			}
			if (depth >= 0)
			{
				return _shareData.depthTable[depth];
			}
			else
			{
				return 0;
			}
		}

		/// <summary>
		/// Only the first boneCount bones are blended and chained; later bones keep older matrices.
		/// The cache serves any request no larger than the last count: Evaluate(20) then
		/// Evaluate(10) returns the cached array, and Evaluate(30) recomputes.
		/// </summary>
		public Matrix[] Evaluate(int boneCount)
		{
			if (!_dirty && boneCount <= this._lastboneCount)
			{
				return this._boneStates;
			}
			_lastboneCount = boneCount;

			int blendElemsCount = 0;
			if (elements.Length < _trackList.Count)
			{
				elements = new SkeletonBlendElement[_trackList.Count];
			}

			PrepareQuaternionBuf(_shareData.boneRelations.Length);
			PrepareVector3Buf(_shareData.boneRelations.Length);

			// The remaining weight starts at 1 and, at each layer change, loses the Mix weight
			// used by the previous layer. It only decides which tracks take part. For example, two
			// Mix tracks at layer 0 weighing 0.7 and 0.3 use up the whole weight, so every later
			// non-Additive track is skipped while Additive tracks are still included.
			int firstLayer = -1;
			float firstLayerOveralWeight = 1.0f;
			int firstLayerStartIndex = -1;
			float firstLayerUsedWeight = 0;

			{
				for (int loop = _trackList.Count, loop1 = 0; loop1 < loop; loop1++)
				{
					SkeletonAnimationTrack track = _trackList[loop1];
					// This check uses the weight left before any layer change; the one below
					// repeats it after the previous layer's weight is subtracted.
					if (track.GetBlendMode() != SkeletonBlendMode.Additive && firstLayerOveralWeight <= 0)
					{
						continue;
					}
					if (!track.Active || track.GetCurrentWeight() <= 0)
					{
						continue;
					}

					int curLayer = track.Layer;
					if (curLayer != firstLayer)
					{
						if (firstLayerStartIndex >= 0 &&
							firstLayerUsedWeight > 0)
						{
							firstLayerOveralWeight -= firstLayerUsedWeight;
							firstLayerUsedWeight = 0;
						}
						firstLayerStartIndex = blendElemsCount;
					}
					firstLayer = curLayer;

					if (track.GetBlendMode() != SkeletonBlendMode.Additive && firstLayerOveralWeight <= 0.0f)
					{
						continue;
					}

					track.GetPreTransform(out elements[blendElemsCount].preTransformMask,
										  ref elements[blendElemsCount].preScale,
										  ref elements[blendElemsCount].preRotation,
										  ref elements[blendElemsCount].preTranslation);
					elements[blendElemsCount].differenceAnim = track.IsDifferenceAnimation();
					elements[blendElemsCount].skeleton = track.Skeleton;
					elements[blendElemsCount].mode = track.GetBlendMode();
					// Time is multiplied by 1000 and truncated, so 1.2345 becomes 1234.
					elements[blendElemsCount].time = (int)(track.GetCurrentAnimTime() * 1000);
					elements[blendElemsCount].weight = track.GetCurrentWeight();
					elements[blendElemsCount].groupWeights = track.GroupWeight;
					elements[blendElemsCount].exactKey = track.ExactKey;

					if (track.GetBlendMode() == SkeletonBlendMode.Mix)
					{
						firstLayerUsedWeight += elements[blendElemsCount].weight;
					}

					++blendElemsCount;
				}
			}

			// With nothing to blend, every bone, not just boneCount bones, becomes identity and
			// the parent transform is not applied.
			if (blendElemsCount == 0)
			{
				for (int i = 0; i < this._boneStates.Length; ++i)
				{
					this._boneStates[i] = Matrix.Identity;
				}
				this._dirty = false;
				ClearBuffer();
				return _boneStates;
			}

			// The first enabled channel writes the matrices and later ones multiply on the right,
			// giving scale, then rotation, then translation under XNA's row-vector convention.
			bool first = true;

			int[] groupIndices = _shareData.groupIndices;

			// blend scaling
			if ((_shareData.channel & SkeletonAnimationChannel.Scaling) == SkeletonAnimationChannel.Scaling)
			{
				Vector3[] scales = _vec3Buffer;
				_skeletonBlender.BlendScaling(_shareData.depthTable[0],
											boneCount,
											scales,
											this.elements,
											blendElemsCount,
											groupIndices,
											_enableSnapshot ? _snapshotScales : null,
											_snapshotBlendWeight);
				for (int loop = 0; loop < boneCount; ++loop)
				{
					Matrix.CreateScale(scales[loop].X, scales[loop].Y, scales[loop].Z, out _boneStates[loop]);
				}
				first = false;
			}

			//blend rotation
			if ((_shareData.channel & SkeletonAnimationChannel.Rotation) == SkeletonAnimationChannel.Rotation)
			{
				Quaternion[] quaternions = _quatBuffer;
				_skeletonBlender.BlendRotation(_shareData.depthTable[0],
											boneCount,
											quaternions,
											this.elements,
											blendElemsCount,
											groupIndices,
											_shareData.skeletonDefinition == null ? 1 : _shareData.skeletonDefinition.GroupNum,
											_enableSnapshot ? _snapshotRotations : null,
											_snapshotBlendWeight);
				if (first)
				{
					for (int loop = 0; loop < boneCount; ++loop)
					{
						Matrix.CreateFromQuaternion(ref quaternions[loop], out _boneStates[loop]);
					}
					first = false;
				}
				else
				{
					Matrix rotationMatrix;
					for (int loop = 0; loop < boneCount; ++loop)
					{
						Matrix.CreateFromQuaternion(ref quaternions[loop], out rotationMatrix);
						// append matrix to end
						_boneStates[loop] *= rotationMatrix;
					}
				}
			}

			// blend position
			if ((_shareData.channel & SkeletonAnimationChannel.Position) == SkeletonAnimationChannel.Position)
			{
				// Reuses the buffer the scale pass filled, which is safe because those scales are
				// already in the matrices.
				Vector3[] positions = _vec3Buffer;
				_skeletonBlender.BlendPosition(_shareData.depthTable[0],
				                             boneCount,
				                             positions,
				                             this.elements,
				                             blendElemsCount,
				                             groupIndices,
				                             _enableSnapshot ? _snapshotTranslations : null,
				                             _snapshotBlendWeight);
				if (first)
				{
					for (int loop = 0; loop < boneCount; ++loop)
					{
						Matrix.CreateTranslation(positions[loop].X, positions[loop].Y, positions[loop].Z, out _boneStates[loop]);
					}
					first = false;
				}
				else
				{
					Matrix translation;
					for (int loop = 0; loop < boneCount; ++loop)
					{
						Matrix.CreateTranslation(positions[loop].X, positions[loop].Y, positions[loop].Z, out translation);
						// append matrix to end
						_boneStates[loop] *= translation;
					}
				}
			}

			// Each bone becomes local times its parent's finished matrix, and roots are multiplied
			// by the parent transform. A single forward pass is correct only when every parent
			// comes before its children.
			for (int loop = 0; loop < boneCount; ++loop)
			{
				if (_shareData.boneRelations[loop] < 0)
				{
					_boneStates[loop] *= _parentTransform;
				}
				else
				{
					// append matrix to end
					_boneStates[loop] *= _boneStates[_shareData.boneRelations[loop]];
				}
			}

			ClearBuffer();

			_dirty = false;
			return _boneStates;
		}

		/// <summary>
		/// Returns identity when no states exist yet or the index is at or past the end.
		/// </summary>
		public Matrix GetCurrentBoneState(int index)
		{
			if (this._boneStates == null ||
				this._boneStates.Length <= index)
			{
				return Matrix.Identity;
			}
			return this._boneStates[index];
		}

		public int GetBoneNum()
		{
			return _shareData.boneRelations.Length;
		}

		/// <summary>
		/// Reads IDs from the first track's skeleton, so at least one track must exist. The whole
		/// ID array is refilled on each call.
		/// </summary>
		public int GetBoneID(int index)
		{
			if (index < 0 || index >= _trackList[0].Skeleton.GetBoneNum())
			{
				return -1;
			}
			if (tempIDs.Length < _trackList[0].Skeleton.GetBoneNum())
			{
				tempIDs = new int[_trackList[0].Skeleton.GetBoneNum()];
			}
			GetBoneIDArray(tempIDs);
			return tempIDs[index];
		}

		/// <summary>
		/// The index is checked against the definition's name list, then mapped to a bone ID
		/// through the first track's skeleton and looked up by that ID.
		/// </summary>
		public string GetBoneName(int index)
		{
			if (index < 0 || _shareData.skeletonDefinition == null)
			{
				return "unknown";
			}
			if (index >= _shareData.skeletonDefinition.BoneNames.Length)
			{
				return "unknown";
			}
			if (tempIDs.Length < _trackList[0].Skeleton.GetBoneNum())
			{
				tempIDs = new int[_trackList[0].Skeleton.GetBoneNum()];
			}
			GetBoneIDArray(tempIDs);
			return _shareData.skeletonDefinition.GetNameByID(tempIDs[index]);
		}

		public void GetBoneIDArray(int[] boneIDs)
		{
			_trackList[0].Skeleton.GetBoneIDArray(boneIDs);
		}

		public int GetFirstSkeletonID()
		{
			return _trackList[0].Skeleton.GetUniqueID();
		}

		public int[] BoneRelations
		{
			get { return _shareData.boneRelations; }
		}

		/// <summary>
		/// The clone shares ShareData, copies the bone matrices and gets its own copy of each
		/// track. Snapshot state is not copied, so the clone starts with snapshots disabled.
		/// </summary>
		public SkeletonAnimationInstance Clone()
		{
			SkeletonAnimationInstance newSAI = new SkeletonAnimationInstance();
			newSAI._shareData = this._shareData;
			newSAI._dirty = this._dirty;
			newSAI._lastboneCount = this._lastboneCount;
			if (_boneStates != null)
			{
				newSAI._boneStates = _boneStates.Clone() as Matrix[];
			}
			newSAI._parentTransform = this._parentTransform;
			{
				for (int loop = _trackList.Count, loop1 = 0; loop1 < loop; loop1++)
				{
					SkeletonAnimationTrack track = _trackList[loop1];
					newSAI._trackList.Add(track.Clone());
				}
			}
			return newSAI;
		}

		/// <summary>
		/// Only a real change marks the pose dirty, so setting the same transform every frame keeps
		/// the cache.
		/// </summary>
		public void	SetParentTransform(Matrix parentTransform)
		{
			if (_parentTransform != parentTransform)
			{
				_dirty = true;
				_parentTransform = parentTransform;
			}
		}


		// snap shot

		public SnapShotData GetSnapShotData()
		{
			SnapShotData temp = new SnapShotData();
			temp.snapshotBlendWeight = this._snapshotBlendWeight;
			temp.snapshotTranslations = this._snapshotTranslations == null ? null : this._snapshotTranslations.Clone() as Vector3[];
			temp.snapshotRotations = this._snapshotRotations == null ? null : this._snapshotRotations.Clone() as Quaternion[];
			temp.snapshotScales = this._snapshotScales == null ? null : this._snapshotScales.Clone() as Vector3[];
			return temp;
		}

		/// <summary>
		/// Stores the given arrays by reference and leaves the enabled flag unchanged.
		/// </summary>
		public void SetSnapShotData(SnapShotData ssd)
		{
			this._snapshotBlendWeight = ssd.snapshotBlendWeight;
			this._snapshotTranslations = ssd.snapshotTranslations;
			this._snapshotRotations = ssd.snapshotRotations;
			this._snapshotScales = ssd.snapshotScales;
		}

		/// <summary>
		/// Gathers tracks with the same layer-weight rules as Evaluate, but blends every bone
		/// straight into the snapshot arrays. Each blend gets a copy of the current snapshot as its
		/// mix source. It changes neither the bone matrices nor the dirty flag, and does nothing
		/// when disabled or when no track contributes.
		/// </summary>
		public void Snapshot()
		{
			if (!_enableSnapshot)
			{
				return;
			}

			int blendElemsCount = 0;
			if (elements.Length < _trackList.Count)
			{
				elements = new SkeletonBlendElement[_trackList.Count];
			}

			PrepareQuaternionBuf(_shareData.boneRelations.Length);
			PrepareVector3Buf(_shareData.boneRelations.Length);

			int firstLayer = -1;
			float firstLayerOveralWeight = 1.0f;
			int firstLayerStartIndex = -1;
			float firstLayerUsedWeight = 0;

			{
				for (int loop = _trackList.Count, loop1 = 0; loop1 < loop; loop1++)
				{
					SkeletonAnimationTrack track = _trackList[loop1];
					if (track.GetBlendMode() != SkeletonBlendMode.Additive && firstLayerOveralWeight <= 0)
					{
						continue;
					}
					if (!track.Active || track.GetCurrentWeight() <= 0)
					{
						continue;
					}

					int curLayer = track.Layer;
					if (curLayer != firstLayer)
					{
						if (firstLayerStartIndex >= 0 &&
							firstLayerUsedWeight > 0)
						{
							firstLayerOveralWeight -= firstLayerUsedWeight;
							firstLayerUsedWeight = 0;
						}
						firstLayerStartIndex = blendElemsCount;
					}
					firstLayer = curLayer;

					if (track.GetBlendMode() != SkeletonBlendMode.Additive && firstLayerOveralWeight <= 0.0f)
					{
						continue;
					}

					track.GetPreTransform(out elements[blendElemsCount].preTransformMask,
										  ref elements[blendElemsCount].preScale,
										  ref elements[blendElemsCount].preRotation,
										  ref elements[blendElemsCount].preTranslation);
					elements[blendElemsCount].differenceAnim = track.IsDifferenceAnimation();
					elements[blendElemsCount].skeleton = track.Skeleton;
					elements[blendElemsCount].mode = track.GetBlendMode();
					elements[blendElemsCount].time = (int)(track.GetCurrentAnimTime() * 1000);
					elements[blendElemsCount].weight = track.GetCurrentWeight();
					elements[blendElemsCount].groupWeights = track.GroupWeight;
					elements[blendElemsCount].exactKey = track.ExactKey;

					if (track.GetBlendMode() == SkeletonBlendMode.Mix)
					{
						firstLayerUsedWeight += elements[blendElemsCount].weight;
					}

					++blendElemsCount;
				}
			}

			if (blendElemsCount == 0)
			{
				return;
			}

			int[] groupIndices = _shareData.groupIndices;

			// blend scaling
			if ((_shareData.channel & SkeletonAnimationChannel.Scaling) == SkeletonAnimationChannel.Scaling)
			{
				_skeletonBlender.BlendScaling(_shareData.depthTable[0],
											_boneStates.Length,
											this._snapshotScales,
											this.elements,
											blendElemsCount,
											groupIndices,
											_enableSnapshot ? _snapshotScales.Clone() as Vector3[] : null,
											_snapshotBlendWeight);
			}

			//blend rotation
			if ((_shareData.channel & SkeletonAnimationChannel.Rotation) == SkeletonAnimationChannel.Rotation)
			{
				_skeletonBlender.BlendRotation(_shareData.depthTable[0],
											_boneStates.Length,
											this._snapshotRotations,
											this.elements,
											blendElemsCount,
											groupIndices,
											_shareData.skeletonDefinition == null ? 1 : _shareData.skeletonDefinition.GroupNum,
											_enableSnapshot ? _snapshotRotations.Clone() as Quaternion[] : null,
											_snapshotBlendWeight);
			}

			// blend position
			if ((_shareData.channel & SkeletonAnimationChannel.Position) == SkeletonAnimationChannel.Position)
			{
				_skeletonBlender.BlendPosition(_shareData.depthTable[0],
											_boneStates.Length,
											this._snapshotTranslations,
											this.elements,
											blendElemsCount,
											groupIndices,
											_enableSnapshot ? _snapshotTranslations.Clone() as Vector3[] : null,
											_snapshotBlendWeight);
			}

			ClearBuffer();
		}

		/// <summary>
		/// Allocates default-filled arrays only for the enabled channels, sized by the bone count,
		/// so a track must already be added. A second call does nothing.
		/// </summary>
		public void EnableSnapShot()
		{
			if (_enableSnapshot)
			{
				return;
			}
			_enableSnapshot = true;
			if ((_shareData.channel & SkeletonAnimationChannel.Position) == SkeletonAnimationChannel.Position)
			{
				this._snapshotTranslations = new Vector3[GetBoneNum()];
			}
			if ((_shareData.channel & SkeletonAnimationChannel.Rotation) == SkeletonAnimationChannel.Rotation)
			{
				this._snapshotRotations = new Quaternion[GetBoneNum()];
			}
			if ((_shareData.channel & SkeletonAnimationChannel.Scaling) == SkeletonAnimationChannel.Scaling)
			{
				this._snapshotScales = new Vector3[GetBoneNum()];
			}
		}

		/// <summary>
		/// Clamps to the range 0 to 1: 1.5 becomes 1 and -0.2 becomes 0. It is ignored while
		/// snapshots are disabled.
		/// </summary>
		public void SetSnapshotBlend(float weight)
		{
			if (!_enableSnapshot)
			{
				return;
			}
			_snapshotBlendWeight = Math.Min(1, Math.Max(0, weight));
		}
	}
}
