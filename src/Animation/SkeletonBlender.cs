/*
 * Blends per-bone position, rotation and scale tracks from a list of weighted animation elements
 * into caller-supplied result arrays. Each Blend method evaluates an element's skeleton into a
 * reusable scratch buffer and applies the element's optional root pre-transform. It then folds the
 * pose into the result according to the element's blend mode, using either one weight or per-group
 * factors looked up through groupIndices. Rotations keep a running per-group weight total so that
 * successive Mix elements form a weighted average, and every rotation slerp goes through one
 * reused SlerpMatrix. An optional snapshot pose is blended last for position and rotation.
 */
using System.Diagnostics;
using Microsoft.Xna.Framework;
using com.talrerex.HurricaneXOL.Base;

namespace Engine.Animation
{
	internal class SkeletonBlender
	{
		/// <summary>
		/// Running sum of Mix weights per bone group, which BlendRotation turns into each new Mix
		/// element's slerp fraction; only the first _currentGroupNum entries are live.
		/// </summary>
		private float[] _previousWeights=new float[2];
		private int _currentGroupNum=2;
		/// <summary>
		/// Scratch slerp state. As a mutable struct field it keeps the coefficients written by
		/// Initialize, so Initialize must be called with the same quaternion pair right before each
		/// Interpolate, since the coefficients depend on that pair's dot product.
		/// </summary>
		private InterpolationQuaternionMatrix.SlerpMatrix slerpMatrix=new InterpolationQuaternionMatrix.SlerpMatrix();

		/// <summary>
		/// Grows the array only when it is too small, so it may be longer than groupNum; the caller
		/// zeroes the entries it uses.
		/// </summary>
		void PrepareWeightsBuffer(int groupNum)
		{
			if(_previousWeights.Length<groupNum)
				_previousWeights=new float[groupNum];
			_currentGroupNum=groupNum;
		}

		/// <summary>
		/// Adds the same weight to every active group, for elements without group weights.
		/// </summary>
		void AccumulateWeights(float weight)
		{
			for(int a=0;a<_currentGroupNum;a++)
				_previousWeights[a]+=weight;
		}

		/// <summary>
		/// Adds the element weight scaled by each group's own factor; groupWeights must hold
		/// exactly one entry per active group.
		/// </summary>
		void AccumulateWeights(float weight,float[] groupWeights)
		{
			Debug.Assert(groupWeights.Length==_currentGroupNum);
			for(int a=0;a<_currentGroupNum;a++)
				_previousWeights[a]+=weight*groupWeights[a];
		}

		public void BlendPosition(int boneRootCount,int boneNum,Vector3[] result,SkeletonBlendElement[] elements,int elementCount,int[] groupIndices)
		{
			BlendPosition(boneRootCount,boneNum,result,elements,elementCount,groupIndices,null,0);
		}

		/// <summary>
		/// The first element sets the result to its weighted pose whatever its mode. Later Overlay
		/// elements lerp toward their pose, and all other modes add their weighted pose, so the sum
		/// is an average only when the weights add up to 1. For example, result (2,0,0) and clip
		/// (4,0,0) at weight 0.25 give 2.5 under Overlay and 3 otherwise.
		/// </summary>
		public void BlendPosition(int boneRootCount,int boneNum,Vector3[] result,SkeletonBlendElement[] elements,int elementCount,int[] groupIndices,Vector3[] snapshots,float snapshotBlendWeights)
		{
			// A snapshot weight of exactly 1 skips evaluation and copies the whole snapshot array,
			// so result must be at least as long as snapshots.
			if(snapshots!=null && snapshotBlendWeights==1)
			{
				snapshots.CopyTo(result,0);
				return;
			}

			Debug.Assert(elementCount>0);
			// The scratch buffer only grows, so entries past boneNum are stale and never read.
			PrepareVector3Buffer(boneNum);
			for(int a=0;a<1;a++)
			{
				Debug.Assert(boneNum<=elements[a].skeleton.GetBoneNum());
				elements[a].skeleton.EvaluatePosition(_vec3Buffer,elements[a].time,elements[a].differenceAnim,boneNum,elements[a].exactKey);
				// Bit 4 of the mask adds preTranslation to the first boneRootCount bones only.
				if((elements[a].preTransformMask&4)==4)
				{
					for(int b=0;b<boneRootCount;b++)
						_vec3Buffer[b]+=elements[a].preTranslation;
				}
				if(elements[a].groupWeights!=null && elements[a].groupWeights.Length>0)
				{
					Debug.Assert(groupIndices!=null);
					for(int b=0;b<boneNum;b++)
					{
						// groupIndices maps each bone to its group, so a bone's weight is the
						// element weight times that group's factor.
						float weight=elements[a].weight*elements[a].groupWeights[groupIndices[b]];
						result[b]=_vec3Buffer[b]*weight;
					}
				}
				else
				{
					for(int b=0;b<boneNum;b++)
						result[b]=_vec3Buffer[b]*elements[a].weight;
				}
			}
			for(int a=1;a<elementCount;a++)
			{
				//如果工具中保证了bone num合法，则计算易于理解，如果按动作分组，则目前多个action肯定bone num相等
				Debug.Assert(boneNum==elements[a].skeleton.GetBoneNum());

				elements[a].skeleton.EvaluatePosition(_vec3Buffer,elements[a].time,elements[a].differenceAnim,boneNum,elements[a].exactKey);
				if((elements[a].preTransformMask&4)==4)
				{
					for(int b=0;b<boneRootCount;b++)
						_vec3Buffer[b]+=elements[a].preTranslation;
				}
				if(elements[a].groupWeights!=null && elements[a].groupWeights.Length>0)
				{
					Debug.Assert(groupIndices!=null);
					if(elements[a].mode==SkeletonBlendMode.Overlay)
					{
						for(int b=0;b<boneNum;b++)
						{
							float weight=elements[a].weight*elements[a].groupWeights[groupIndices[b]];
							result[b]=result[b]*(1-weight)+_vec3Buffer[b]*weight;
						}
					}
					else
					{
						for(int b=0;b<boneNum;b++)
						{
							float weight=elements[a].weight*elements[a].groupWeights[groupIndices[b]];
							result[b]+=_vec3Buffer[b]*weight;
						}
					}
				}
				else
				{
					if(elements[a].mode==SkeletonBlendMode.Overlay)
					{
						for(int b=0;b<boneNum;b++)
							result[b]=result[b]*(1-elements[a].weight)+_vec3Buffer[b]*elements[a].weight;
					}
					else
					{
						for(int b=0;b<boneNum;b++)
							result[b]+=_vec3Buffer[b]*elements[a].weight;
					}
				}
			}
			// Lerps toward the snapshot: weight 0.3 keeps 70% of the blended pose.
			if(snapshots!=null && snapshotBlendWeights>0)
			{
				for(int a=0;a<boneNum;a++)
					result[a]=snapshots[a]*snapshotBlendWeights+result[a]*(1f-snapshotBlendWeights);
			}
		}

		public void BlendRotation(int boneRootCount,int boneNum,Quaternion[] result,SkeletonBlendElement[] elements,int elementCount,int[] groupIndices,int groupNum)
		{
			BlendRotation(boneRootCount,boneNum,result,elements,elementCount,groupIndices,groupNum,null,0);
		}

		public void BlendRotation(int boneRootCount,int boneNum,Quaternion[] result,SkeletonBlendElement[] elements,int elementCount,int[] groupIndices,int groupNum,Quaternion[] snapshots,float snapshotBlendWeights)
		{
			if(snapshots!=null && snapshotBlendWeights==1)
			{
				snapshots.CopyTo(result,0);
				return;
			}

			Debug.Assert(elementCount>0);

			//These codes are very important to dynamic character's performance
			if(elementCount==1)
			{
				// With a single element the pose is written straight into result and its weight is
				// not applied, so a lone element at weight 0.5 still gives its full pose.
				elements[0].skeleton.EvaluateRotation(result,elements[0].time,elements[0].differenceAnim,boneNum,elements[0].exactKey);
				// Bit 2 of the mask multiplies preRotation on the right of the root bones'
				// rotations.
				if((elements[0].preTransformMask&2)==2)
				{
					for(int a=0;a<boneRootCount;a++)
						result[a]*=elements[0].preRotation;
				}
			}
			else
			{
				PrepareQuaternionBuffer(boneNum);
				PrepareWeightsBuffer(groupNum);
				// Running totals restart at zero on each call; only the first groupNum entries are
				// reset.
				for(int a=0;a<groupNum;a++)
					_previousWeights[a]=0;
				for(int a=0;a<elementCount;a++)
				{
					// Zero-weight elements are skipped entirely and add nothing to the running
					// totals.
					if(elements[a].weight!=0)
					{
						Debug.Assert(boneNum<=elements[a].skeleton.GetBoneNum());
						elements[a].skeleton.EvaluateRotation(_quatBuffer,elements[a].time,elements[a].differenceAnim,boneNum,elements[a].exactKey);
						if((elements[a].preTransformMask&2)==2)
						{
							for(int b=0;b<boneRootCount;b++)
								_quatBuffer[b]*=elements[a].preRotation;
						}

						if(elements[a].groupWeights!=null && elements[a].groupWeights.Length>0)
						{
							Debug.Assert(groupIndices!=null);
							if(a==0)
							{
								// In Mix mode the first element's pose is taken whole wherever its
								// weight is non-zero, and bones with zero weight fall back to
								// identity.
								if(elements[a].mode==SkeletonBlendMode.Mix)
								{
									for(int b=0;b<boneNum;b++)
									{
										//接下来是weight，如果*weight比较小时，考虑突变的情况
										float weight=elements[a].groupWeights[groupIndices[b]]*elements[a].weight;
										if(weight==0)
											result[b]=Quaternion.Identity;
										else
											result[b]=_quatBuffer[b];
									}
									AccumulateWeights(elements[a].weight,elements[a].groupWeights);
								}
								else
								{
									// Other modes scale the rotation from identity by the weight.
									// These branches add nothing to the running totals, so a later
									// Mix element in these groups gets fraction 1 and replaces the
									// pose.
									for(int b=0;b<boneNum;b++)
									{
										//接下来是weight，如果*weight比较小时，考虑突变的情况
										float weight=elements[a].groupWeights[groupIndices[b]]*elements[a].weight;
										if(weight==0)
											result[b]=Quaternion.Identity;
										else if(weight==1)
											result[b]=_quatBuffer[b];
										else if(weight<1)
										{
											//0..1区间快些,IdentityQuaternion也可以从pool中节省从vector4构建的时间
											slerpMatrix.Initialize(ref Math3D.IdentityQuaternion,ref _quatBuffer[b]);
											slerpMatrix.Interpolate(out result[b],weight,ref Math3D.IdentityQuaternion,ref _quatBuffer[b]);
										}
										else
										{
											//>1.0f区间直接插值可能会越过，需要把weight转回去
											Vector4 vec=Math3D.AxisAngleFromQuaternion(_quatBuffer[b]);
											vec.W*=weight;
											result[b]=Quaternion.CreateFromAxisAngle(new Vector3(vec.X,vec.Y,vec.Z),vec.W);
										}
									}
								}
							}
							else if(elements[a].mode==SkeletonBlendMode.Additive)
							{
								// Additive multiplies the weighted clip rotation onto the right of
								// the current result; a zero weight leaves the bone unchanged.
								for(int b=0;b<boneNum;b++)
								{
									//把新加入的点，按照weight作nlerp之后，与之前点计算出来的结果相乘
									float weight=elements[a].groupWeights[groupIndices[b]]*elements[a].weight;
									if(weight!=0)
									{
										if(weight==1)
											result[b]=result[b]*_quatBuffer[b];
										else if(weight<1)
										{
											slerpMatrix.Initialize(ref Math3D.IdentityQuaternion,ref _quatBuffer[b]);
											Quaternion insert=Quaternion.Identity;
											slerpMatrix.Interpolate(out insert,weight,ref Math3D.IdentityQuaternion,ref _quatBuffer[b]);
											result[b]=result[b]*insert;
										}
										else
										{
											Vector4 vec=Math3D.AxisAngleFromQuaternion(_quatBuffer[b]);
											vec.W*=weight;
											result[b]=result[b]*Quaternion.CreateFromAxisAngle(new Vector3(vec.X,vec.Y,vec.Z),vec.W);
										}
									}
								}
							}
							else if(elements[a].mode==SkeletonBlendMode.Overlay)
							{
								// Overlay slerps from the current result toward the clip by the
								// weight itself and leaves the running totals alone.
								for(int b=0;b<boneNum;b++)
								{
									float weight=elements[a].groupWeights[groupIndices[b]]*elements[a].weight;
									Quaternion store=result[b];
									slerpMatrix.Initialize(ref store,ref _quatBuffer[b]);
									slerpMatrix.Interpolate(out result[b],weight,ref store,ref _quatBuffer[b]);
								}
							}
							else
							{
								for(int b=0;b<boneNum;b++)
								{
									float weight=elements[a].groupWeights[groupIndices[b]]*elements[a].weight;
									if(weight!=0)
									{
										// The fraction is this weight over the group's total so
										// far plus this weight. After a first element of weight 1,
										// two more elements of weight 1 use t = 1/2 and then 1/3,
										// which gives each pose an equal share.
										float t=weight/(_previousWeights[groupIndices[b]]+weight);
										Quaternion store=result[b];
										slerpMatrix.Initialize(ref store,ref _quatBuffer[b]);
										slerpMatrix.Interpolate(out result[b],t,ref store,ref _quatBuffer[b]);
									}
								}
								AccumulateWeights(elements[a].weight,elements[a].groupWeights);
							}
						}
						else
						{
							//开始选择权值
							if(a==0)
							{
								//如果buffer更大，按照result赋值，否则按buffer
								if(_quatBuffer.Length>result.Length)
								{
									// Array.CopyTo throws when the source is longer than the
									// destination, and the grown buffer can be longer than result,
									// so the copy is bounded by result.Length here.
									for(int b=0;b<result.Length;b++)
										result[b]=_quatBuffer[b];
								}
								else
									_quatBuffer.CopyTo(result,0);
								// The first element fills every group's total with its full
								// weight.
								AccumulateWeights(elements[a].weight);
							}
							else if(elements[a].mode==SkeletonBlendMode.Additive)
							{
								if(elements[a].weight==1)
								{
									for(int b=0;b<boneNum;b++)
										result[b]=result[b]*_quatBuffer[b];
								}
								else
								{
									if(elements[a].weight<1)
									{
										for(int b=0;b<boneNum;b++)
										{
											slerpMatrix.Initialize(ref Math3D.IdentityQuaternion,ref _quatBuffer[b]);
											Quaternion insert=Quaternion.Identity;
											slerpMatrix.Interpolate(out insert,elements[a].weight,ref Math3D.IdentityQuaternion,ref _quatBuffer[b]);
											result[b]=result[b]*insert;
										}
									}
									else
									{
										for(int b=0;b<boneNum;b++)
										{
											Vector4 vec=Math3D.AxisAngleFromQuaternion(_quatBuffer[b]);
											vec.W*=elements[a].weight;
											result[b]=result[b]*Quaternion.CreateFromAxisAngle(new Vector3(vec.X,vec.Y,vec.Z),vec.W);
										}
									}
								}
							}
							else if(elements[a].mode==SkeletonBlendMode.Overlay)
							{
								for(int b=0;b<boneNum;b++)
								{
									Quaternion q=result[b];
									slerpMatrix.Initialize(ref q,ref _quatBuffer[b]);
									slerpMatrix.Interpolate(out result[b],elements[a].weight,ref q,ref _quatBuffer[b]);
								}
							}
							else
							{
								// With several groups each bone reads its own group's total; with
								// one group the fraction is the same for every bone and is
								// computed once.
								if(groupNum>1)
								{
									for(int b=0;b<boneNum;b++)
									{
										float weight=elements[a].weight/(_previousWeights[groupIndices[b]]+elements[a].weight);
										Quaternion store=result[b];
										slerpMatrix.Initialize(ref store,ref _quatBuffer[b]);
										slerpMatrix.Interpolate(out result[b],weight,ref store,ref _quatBuffer[b]);
									}
								}
								else
								{
									float weight=elements[a].weight/(_previousWeights[0]+elements[a].weight);
									for(int b=0;b<boneNum;b++)
									{
										Quaternion store=result[b];
										slerpMatrix.Initialize(ref store,ref _quatBuffer[b]);
										slerpMatrix.Interpolate(out result[b],weight,ref store,ref _quatBuffer[b]);
									}
								}
								AccumulateWeights(elements[a].weight);
							}
						}
					}
				}
			}
			//无论前面是否Replace，如果整个权重最后不足1.0,则可以考虑把最开始的snapshot混进去，因为snapshot参数已经是clamp过的
			if(snapshots!=null && snapshotBlendWeights>0)
			{
				for(int a=0;a<boneNum;a++)
				{
					Quaternion store=result[a];
					// Initialize flips the sign when the dot product is negative, so the slerp
					// toward the snapshot takes the shorter arc.
					slerpMatrix.Initialize(ref store,ref snapshots[a]);
					slerpMatrix.Interpolate(out result[a],snapshotBlendWeights,ref store,ref snapshots[a]);
				}
			}
		}

		public void BlendScaling(int boneRootCount,int boneNum,Vector3[] result,SkeletonBlendElement[] elements,int elementCount,int[] groupIndices)
		{
			BlendScaling(boneRootCount,boneNum,result,elements,elementCount,groupIndices,null,0);
		}

		/// <summary>
		/// The first element's scale is multiplied by its weight, or only by its group factors when
		/// it has group weights. Later Mix elements add their weighted scale, so weights 0.5 and
		/// 0.5 on uniform scales 1 and 2 give 1.5.
		/// </summary>
		public void BlendScaling(int boneRootCount,int boneNum,Vector3[] result,SkeletonBlendElement[] elements,int elementCount,int[] groupIndices,Vector3[] snapshots,float snapshotBlendWeights)
		{
			Debug.Assert(elementCount>0);
			PrepareVector3Buffer(boneNum);
			for(int a=0;a<elementCount;a++)
			{
				Debug.Assert(boneNum<=elements[a].skeleton.GetBoneNum());
				elements[a].skeleton.EvaluateScaling(_vec3Buffer,elements[a].time,elements[a].differenceAnim,boneNum,elements[a].exactKey);
				// Bit 1 of the mask multiplies the root bones' scale by preScale, component by
				// component.
				if((elements[a].preTransformMask&1)==1)
				{
					for(int b=0;b<boneRootCount;b++)
					{
						_vec3Buffer[b].X*=elements[a].preScale.X;
						_vec3Buffer[b].Y*=elements[a].preScale.Y;
						_vec3Buffer[b].Z*=elements[a].preScale.Z;
					}
				}
				if(elements[a].groupWeights!=null && elements[a].groupWeights.Length>0)
				{
					Debug.Assert(groupIndices!=null);
					if(a==0)
					{
						for(int b=0;b<boneNum;b++)
							result[b]=_vec3Buffer[b]*elements[a].groupWeights[groupIndices[b]];
					}
					else if(elements[a].mode==SkeletonBlendMode.Additive)
					{
						// Additive scaling multiplies each component by the clip scaled from 1 by
						// the weight. Result (1,2,1) with clip (1.5,1,1) at weight 1 gives
						// (1.5,2,1), and weight 0 leaves the scale as it is.
						for(int b=0;b<boneNum;b++)
						{
							float weight=elements[a].weight*elements[a].groupWeights[groupIndices[b]];
							result[b].X*=1+(_vec3Buffer[b].X-1)*weight;
							result[b].Y*=1+(_vec3Buffer[b].Y-1)*weight;
							result[b].Z*=1+(_vec3Buffer[b].Z-1)*weight;
						}
					}
					else if(elements[a].mode==SkeletonBlendMode.Overlay)
					{
						for(int b=0;b<boneNum;b++)
						{
							float weight=elements[a].groupWeights[groupIndices[b]];
							result[b]=result[b]*(1-weight)+_vec3Buffer[b]*weight;
						}
					}
					else
					{
						for(int b=0;b<boneNum;b++)
							result[b]+=_vec3Buffer[b]*elements[a].groupWeights[groupIndices[b]];
					}
				}
				else
				{
					if(a==0)
					{
						for(int b=0;b<boneNum;b++)
							result[b]=_vec3Buffer[b]*elements[a].weight;
					}
					else if(elements[a].mode==SkeletonBlendMode.Additive)
					{
						for(int b=0;b<boneNum;b++)
						{
							result[b].X*=1+(_vec3Buffer[b].X-1)*elements[a].weight;
							result[b].Y*=1+(_vec3Buffer[b].Y-1)*elements[a].weight;
							result[b].Z*=1+(_vec3Buffer[b].Z-1)*elements[a].weight;
						}
					}
					else if(elements[a].mode==SkeletonBlendMode.Overlay)
					{
						for(int b=0;b<boneNum;b++)
							result[b]=result[b]*(1-elements[a].weight)+_vec3Buffer[b]*elements[a].weight;
					}
					else
					{
						for(int b=0;b<boneNum;b++)
							result[b]+=_vec3Buffer[b]*elements[a].weight;
					}
				}
			}
		}

		/// <summary>
		/// Both scratch buffers start empty, only grow, and are shared by every call on this
		/// instance, so calls on one instance must not overlap.
		/// </summary>
		void PrepareVector3Buffer(int num)
		{
			if(_vec3Buffer.Length<num)
				_vec3Buffer=new Vector3[num];
		}

		void PrepareQuaternionBuffer(int num)
		{
			if(_quatBuffer.Length<num)
				_quatBuffer=new Quaternion[num];
		}

		Vector3[] _vec3Buffer=new Vector3[0];
		Quaternion[] _quatBuffer=new Quaternion[0];
	}
}
