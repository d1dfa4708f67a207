/*
 * Builds an animated bone hierarchy from loaded A3D data and samples it per frame. FromA3DFile
 * turns each animation record into a PRSAnimation, wraps every node in a SkeletonBone, and links
 * the nodes into trees whose roots go to the constructor. The constructor flattens the trees with
 * a TBreathSorter, and the skeleton later reads that same helper order each time it evaluates. It
 * also precomputes the longest animation time and the largest key count. Evaluate returns one
 * matrix per bone, each composed with its parent's. The position, rotation and scale methods
 * return raw channels, either absolute or as differences.
 */
using System;

using Microsoft.Xna.Framework;

using Engine.Base;

using com.talrerex.HurricaneXOL.Base;

namespace Engine.Animation
{
	/// <summary>
	/// One node of the skeleton: a rest pose plus an optional PRSAnimation. Any channel the
	/// animation cannot supply falls back to that rest pose.
	/// </summary>
	public class SkeletonBone

	{
		/// <summary>
		/// Rest pose used when there is no animation or a channel fails to evaluate. Per channel,
		/// it holds the animation's value at time 0 if that succeeded, and otherwise the pose
		/// passed to the constructor.
		/// </summary>
		private PRSData _initPRS;
		private PRSAnimation _animation;
		private int _ID;

		public SkeletonBone(int ID, PRSData initPRS,PRSAnimation animation)
		{
			_animation = animation;	
			if (animation == null)
			{
				_initPRS = initPRS;
			}
			else
			{
			   // Each channel is tried separately at time 0 with exactKey true. Only the channels
			   // the animation can't evaluate keep the node's own value, so a bone with rotation
			   // keys alone still takes its position and scale from the file.
			   if (!_animation.EvaluatePosition(ref _initPRS.pos, 0, false, true))
					_initPRS.pos = initPRS.pos;
				if (!_animation.EvaluateRotation(ref _initPRS.rotation, 0, false, true))
					_initPRS.rotation = initPRS.rotation;
				if (!_animation.EvaluateScale(ref _initPRS.scale, 0, false, true))
					_initPRS.scale = initPRS.scale;
			}

			_ID = ID;
		}

		/// <summary>
		/// Writes the bone's local transform at the given time into result. A channel that fails to
		/// evaluate uses the rest value, and the three channels are combined with
		/// Math3D.MatrixFromPRS. Parent composition happens in Skeleton.Evaluate.
		/// </summary>
		public void Evaluate(ref Matrix result, int time,bool exactKey)
		{
			PRSData prs;
			prs = new PRSData();
			if (_animation == null)
				prs = _initPRS;
			else
			{
				if (!_animation.EvaluatePosition(ref prs.pos, time, false,exactKey))
					prs.pos = _initPRS.pos;

				if (!_animation.EvaluateRotation(ref prs.rotation, time, false,exactKey))
					prs.rotation = _initPRS.rotation;

				if (!_animation.EvaluateScale(ref prs.scale, time, false,exactKey))
					prs.scale = _initPRS.scale;
			}

			result = Math3D.MatrixFromPRS(prs.pos, prs.rotation, prs.scale);
		}

		public void EvaluatePosition(ref Vector3 result,int time,bool exactKey)
		{
			if (_animation == null)
				result = _initPRS.pos;
			else
			{
				if (!_animation.EvaluatePosition(ref result, time, false, exactKey))
					result = _initPRS.pos;
			}
		}

		public void EvaluateRotation(ref Quaternion result, int time, bool exactKey)
		{
			if (_animation == null)
				result = _initPRS.rotation;
			else
			{
				if (!_animation.EvaluateRotation(ref result, time, false, exactKey))
					result = _initPRS.rotation;
			}
		}

		public void EvaluateScaling(ref Vector3 result, int time,bool exactKey)
		{
			if (_animation == null)
				result = _initPRS.scale;
			else
			{
				if (!_animation.EvaluateScale(ref result, time, false, exactKey))
					result = _initPRS.scale;
			}
		}

		/// <summary>
		/// Difference variants pass true as the third argument to the animation. On failure or with
		/// no animation, they return the neutral value for that channel: zero translation here, the
		/// identity quaternion (0,0,0,1) for rotation, and unit scale, so a caller can combine the
		/// result without effect.
		/// </summary>
		public void EvaluatePositionDifference(ref Vector3 result, int time, bool exactKey)
		{
			if (_animation == null)
				result.X = result.Y = result.Z = 0.0f;
			else
			{
				if (!_animation.EvaluatePosition(ref result, time, true, exactKey))
					result.X = result.Y = result.Z = 0.0f;
			}
		}

		public void EvaluateRotationDifference(ref Quaternion result, int time, bool exactKey)
		{
			if (_animation == null)
			{
				result.X = result.Y = result.Z = 0.0f;
				result.W = 1.0f;
			}
			else
			{
				if (!_animation.EvaluateRotation(ref result, time, true, exactKey))
				{
					result.X = result.Y = result.Z = 0.0f;
					result.W = 1.0f;
				}
			}
		}

		public void EvaluateScalingDifference(ref Vector3 result, int time, bool exactKey)
		{
			if (_animation == null)
				result.X = result.Y = result.Z = 1.0f;
			else
			{
				if (!_animation.EvaluateScale(ref result, time, true, exactKey))
					result.X = result.Y = result.Z = 1.0f;
			}         
		}

		/// <summary>
		/// Zero when there is no animation. Otherwise it is the animation's sample count, or, when
		/// that count is 0, the number of key times, so a sampled animation reports samples and a
		/// keyed one reports keys.
		/// </summary>
		public int GetTotalKeys
		{
			get
			{
				if (_animation == null)
					return 0;
				return 	_animation.GetSamples() == 0 ? GetKeyTimeIndex().Length : _animation.GetSamples();
			}
		}


         
		public int[] GetKeyTimeIndex()
		{
			return _animation.GetTimesKey();
		}
		
		public int AnimationTime
		{
			get
			{
				if (_animation == null)
					return 0;

				return _animation.GetAnimationTime();
			}
		}

		public int ID
		{
			get
			{
				return _ID;
			}
		}
	}                 


	public class Skeleton :  UniqueObject
	{
		private TBreathSorter<SkeletonBone> _sorter;

		private int _animTime;
		private int _totalKeys;
         
		/// <summary>
		/// Loads in two stages. First it builds every PRSAnimation indexed as in animDatas, then it
		/// creates the bones, which refer to those animations by animIndex.
		/// optimizeForDifferenceAnimation is only passed on to each PRSAnimation.
		/// </summary>
		public  static  Skeleton FromA3DFile(Engine.Base.A3DFile a3dfiledata,bool optimizeForDifferenceAnimation)
		{     
			PRSAnimation[] anims = new PRSAnimation[a3dfiledata.animDatas.Length];
			for (int i = 0; i < a3dfiledata.animDatas.Length; ++i)
			{
				Engine.Base.A3DFile.PRSAnimData animData = a3dfiledata.animDatas[i];
				PRSAnimation anim = new PRSAnimation(
					animData.samples, animData.uniformTicksPerSample, animData.startTick,
					animData.posKeys.Length, animData.rotKeys.Length, animData.scaleKeys.Length,optimizeForDifferenceAnimation);
				for (int j = 0; j < animData.posKeys.Length; ++j)
				{
					anim.SetPositionKey(j,animData.posKeys[j]);
				}
				for (int j = 0; j < animData.rotKeys.Length; ++j)
				{
					anim.SetRotationKey(j,animData.rotKeys[j]);
				}
				for (int j = 0; j < animData.scaleKeys.Length; ++j)
				{
					anim.SetScaleKey(j,animData.scaleKeys[j]);
				}
				
				// A non-positive uniformTicksPerSample means the keys are not evenly spaced. The
				// explicit times array is then installed, and each channel's key j takes times[j],
				// so all three channels read the same list starting at index 0.
				if (animData.uniformTicksPerSample <= 0)
				{
					anim.SetTimeKey(animData.times);
					int index = 0;
					for (int j = 0; j < animData.posKeys.Length; ++j)
					{
						anim.SetPositionKeyTime(j,animData.times[j]);
					}
					index = 0;
					for (int j = 0; j < animData.rotKeys.Length; ++j)
					{
						anim.SetRotationKeyTime(j,animData.times[j + index]);
					}
					index = 0;
					for (int j = 0; j < animData.scaleKeys.Length; ++j)
					{
						anim.SetScaleKeyTime(j,animData.times[j + index]);
					}
				
				}
				// Called only after every key and key time is set, because the coefficients are
				// derived from them.
				anim.CalcCoefficients();
				anims[i] = anim;
			}

			// build bone tree.
			System.Collections.Generic.List<TNode<SkeletonBone>> roots = new System.Collections.Generic.List<TNode<SkeletonBone>>();
			TNode<SkeletonBone>[] nodes = new TNode<SkeletonBone>[a3dfiledata.nodeDatas.Length];
			for (int i = 0; i < nodes.Length; ++i)
			{
				Engine.Base.A3DFile.NodeData nd = a3dfiledata.nodeDatas[i];
				PRSData prs;
				prs.pos = nd.position;
				prs.rotation = nd.rotation;
				prs.scale = nd.scale;
				// A negative animIndex gives a bone with no animation, which always returns its
				// rest pose. The bone ID is a hash of the node name, so it is what GetBoneIDArray
				// reports and what callers match on.
				PRSAnimation anim = null;
				if (nd.animIndex >= 0)
					anim = anims[nd.animIndex];
				int ID = Utility.GetStringHash(a3dfiledata.nodeNames[i]);					
				SkeletonBone bone = new SkeletonBone(ID, prs, anim);
				TNode<SkeletonBone> node = new TNode<SkeletonBone>(bone);
				nodes[i] = node;
			}

			// Parents are linked in a second pass because parentIndex may point at a node later in
			// the array. Any node with a negative parent becomes a separate root, so the skeleton
			// may hold several trees.
			for (int i = 0; i < nodes.Length; ++i)
			{
				Engine.Base.A3DFile.NodeData nd = a3dfiledata.nodeDatas[i];
				if (nd.parentIndex < 0)
				{
					roots.Add(nodes[i]);
				}
				else
				{
					nodes[i].SetParent(nodes[nd.parentIndex]);
					nodes[nd.parentIndex].AddChild(nodes[i]);
				}
			}			

			// generate result and return.
			Skeleton result = new Skeleton(roots);
			
			return result;
		}

		/// <summary>
		/// The sorter must exist before CalcAnimTime and CalcTotalKey run, since both walk its node
		/// helpers.
		/// </summary>
		public Skeleton(System.Collections.Generic.List<TNode<SkeletonBone>> rootList)
		{
			_sorter = new TBreathSorter<SkeletonBone>(rootList);
			CalcAnimTime();
			CalcTotalKey();
		}		

		public int GetBoneNum()
		{
			return _sorter.GetNodeNum();
		}

		public int GetTotalKeys()
		{
			return _totalKeys;
		}


		/// <summary>
		/// Fills result in the sorter's helper order, the same order every Evaluate method writes
		/// in. result must hold at least GetBoneNum entries.
		/// </summary>
		public void GetBoneIDArray(int[] result)
		{
			TNodeHelper<SkeletonBone>[] helpers = _sorter.GetNodeHelpers();
			int count = GetBoneNum();
         
			for (int i = 0; i < count; ++i)
			{
				result[i] = helpers[i].node.GetData().ID;
			}
		}

		public int GetAnimationTime()
		{
			return _animTime;
		}
		
		/// <summary>
		/// boneCount comes from the caller and is not checked against GetBoneNum. result must have
		/// that many entries, and only the first boneCount helpers are evaluated.
		/// </summary>
		public void Evaluate(Matrix[] result, int time,int boneCount,bool exactKey)
		{
			TNodeHelper<SkeletonBone>[] helpers = _sorter.GetNodeHelpers();		
			int count = boneCount;
         
			for (int i = 0; i < count; ++i)
			{
				helpers[i].node.GetData().Evaluate(ref result[i],time,exactKey);
			}

			// This pass reads result[parent] as it stands at that point. A parent's entry is
			// therefore already global only if it comes before its child in helper order. With
			// row-vector matrices, local * parent applies the child's local transform first and
			// then the parent's.
			for (int i = 0; i < count; ++i)
			{
				int parent = helpers[i].parent;
				if (parent >= 0)
				{
					result[i] = result[i] * result[parent];
				}
			}
		}

		/// <summary>
		/// Raw per-bone channels in helper order, with no parent composition. difference selects
		/// the neutral-defaulting difference evaluation on each bone.
		/// </summary>
		public void EvaluatePosition(Vector3[] result,int time,bool difference,int boneCount,bool exactKey)
		{
			TNodeHelper<SkeletonBone>[] helpers = _sorter.GetNodeHelpers();		
			int count = boneCount;
			if (difference)
			{
				for (int i = 0; i < count; ++i)
				{
					helpers[i].node.GetData().EvaluatePositionDifference(ref result[i],time,exactKey);
				}
			}
			else
			{
				for (int i = 0; i < count; ++i)
				{
					helpers[i].node.GetData().EvaluatePosition(ref result[i],time,exactKey);
				}
			}
		}


		public void EvaluateRotation(Quaternion[] result, int time, bool difference, int boneCount,bool exactKey)
		{
			TNodeHelper<SkeletonBone>[] helpers = _sorter.GetNodeHelpers();		
			int count = boneCount;
			if (difference)
			{
				for (int i = 0; i < count; ++i)
				{
					helpers[i].node.GetData().EvaluateRotationDifference(ref result[i],time,exactKey);
				}
			}
			else
			{
				for (int i = 0; i < count; ++i)
				{
					helpers[i].node.GetData().EvaluateRotation(ref result[i],time,exactKey);
				}
			}
		}

		public void EvaluateScaling(Vector3[] result, int time, bool difference, int boneCount,bool exactKey)
		{
			TNodeHelper<SkeletonBone>[] helpers = _sorter.GetNodeHelpers();		
			int count = boneCount;
			if (difference)
			{
				for (int i = 0; i < count; ++i)
				{
					helpers[i].node.GetData().EvaluateScalingDifference(ref result[i],time,exactKey);
				}
			}
			else
			{
				for (int i = 0; i < count; ++i)
				{
					helpers[i].node.GetData().EvaluateScaling(ref result[i],time,exactKey);
				}
			}
		}

		public void GetBoneRelations(int[] relations)
		{
			_sorter.GetNodeRelations(relations);
		}

		public int GetMaxDepth()
		{
			return _sorter.GetMaxDepth();
		}

		public void BuildDepthTable(int[] depthTable)
		{
			_sorter.BuildDepthTable(depthTable);
		}

		/// <summary>
		/// Keeps the largest bone key count, so bones without animation (which report 0) never
		/// lower it.
		/// </summary>
		private void CalcTotalKey()
		{
			_totalKeys = 0;
			TNodeHelper<SkeletonBone>[] helpers = _sorter.GetNodeHelpers();
			int count = GetBoneNum();
         
			for (int i = 0; i < count; ++i)
			{
				_totalKeys = Math.Max(helpers[i].node.GetData().GetTotalKeys, _totalKeys);
			}        
		}

		/// <summary>
		/// Skeleton length is the longest AnimationTime of any bone. A skeleton with no animated
		/// bones gives 0.
		/// </summary>
		private void CalcAnimTime()
		{
			_animTime = 0;
			TNodeHelper<SkeletonBone>[] helpers = _sorter.GetNodeHelpers();
			int count = GetBoneNum();
         
			for (int i = 0; i < count; ++i)
			{
				_animTime = Math.Max(helpers[i].node.GetData().AnimationTime, _animTime);
			}        
		}

		
		/// <summary>
		/// Returns the key times of the first bone in helper order only.
		/// </summary>
		public int[] GetKeyIndex()
		{
			TNodeHelper<SkeletonBone>[] helpers = _sorter.GetNodeHelpers();
			int[] keyTimes = helpers[0].node.GetData().GetKeyTimeIndex();
			return keyTimes;
		}
	}
}
