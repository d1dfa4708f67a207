/*
 * Turns parsed A3D model data into a node hierarchy, a set of named sub-meshes and
 * position/rotation/scale animations. TBreathSorter flattens a forest of TNode trees into
 * breadth-first order. It walks the trees once to count nodes and depth, then once per depth level
 * to append that level's nodes. Each node's parent is stored as an index into the same flat array.
 * FromA3DFile links the file's nodes, builds the sorter, then assigns meshes to nodes by counting
 * across that flat order, and the name and index lookups search the same order.
 */
namespace Engine.Base
{
	using System.Collections.Generic;
	using Microsoft.Xna.Framework;
	using Engine.Animation;
	using com.talrerex.HurricaneXOL.Engine;

	/// <summary>
	/// Roots come first, then every depth-1 node, then every depth-2 node, and so on; within a
	/// level, nodes keep the order a depth-first walk of the roots meets them. Example: roots A and
	/// B, where A has children C and D, B has child E and C has child F, give A, B, C, D, E, F with
	/// parents -1, -1, 0, 0, 1, 2.
	/// </summary>
	public class TBreathSorter<T>
	{
		private int _maxDepth = 0;
		private int _depthTraverseCount = 0;
		/// <summary>
		/// Next free slot in _nodeHelpers while building; once Initialize returns it equals the
		/// total node count.
		/// </summary>
		private int _breadthTraverseCount = 0;
		private TNodeHelper<T>[] _nodeHelpers = null;

		public TBreathSorter(List<TNode<T>> rootList)
		{
			Initialize(rootList);
		}

		public TNodeHelper<T>[] GetNodeHelpers()
		{
			return _nodeHelpers;
		}

		public int GetNodeNum()
		{
			return _breadthTraverseCount;
		}

		/// <summary>
		/// Roots give -1, so relations must hold at least GetNodeNum() entries.
		/// </summary>
		public void GetNodeRelations(int[] relations)
		{
			for (int i = 0; i < _breadthTraverseCount; i++)
			{
				relations[i] = _nodeHelpers[i].parent;
			}
		}

		public int GetMaxDepth()
		{
			return _maxDepth;
		}

		/// <summary>
		/// Fills depthTable[d] with the exclusive end index of depth d, so the array needs
		/// GetMaxDepth()+1 entries. Entry 0 is the first node that has a parent, which equals the
		/// root count. Each later entry is the first node whose parent lies at or past the previous
		/// boundary, or the array length if there is none. For the class example this gives 2, 5,
		/// 6.
		/// </summary>
		public void BuildDepthTable(int[] depthTable)
		{
			depthTable[0] = _nodeHelpers.Length;
			for (int i = 0; i < _nodeHelpers.Length; i++)
			{
				if (_nodeHelpers[i].parent != -1)
				{
					depthTable[0] = i;
					break;
				}
			}

			for (int depth = 1; depth <= _maxDepth; depth++)
			{
				int lastDepth = depthTable[depth - 1];
				depthTable[depth] = _nodeHelpers.Length;
				for (int i = lastDepth; i < _nodeHelpers.Length; i++)
				{
					if (_nodeHelpers[i].parent >= lastDepth)
					{
						depthTable[depth] = i;
						break;
					}
				}
			}
		}

		/// <summary>
		/// A depth-first count first sizes the array and finds the deepest level. Then the roots
		/// are placed, and one pass per depth appends the children of every node one level up.
		/// </summary>
		private void Initialize(List<TNode<T>> rootList)
		{
			int totalNodeCount = 0;
			int maxDepth = 0;
			for (int i = 0; i < rootList.Count; i++)
			{
				int depth = 0;
				totalNodeCount += GetNodeCount(rootList[i], ref depth);
				if (maxDepth < depth)
				{
					maxDepth = depth;
				}
			}

			_maxDepth = maxDepth;
			int[] encountForEachDepth = new int[maxDepth + 1];
			_nodeHelpers = new TNodeHelper<T>[totalNodeCount];
			_breadthTraverseCount = 0;
			for (int i = 0; i < rootList.Count; i++)
			{
				_nodeHelpers[_breadthTraverseCount].node = rootList[i];
				_nodeHelpers[_breadthTraverseCount].parent = -1;
				_breadthTraverseCount++;
			}

			// encountForEachDepth[d] is the length reached after depth d, which is also the first
			// index of depth d+1. BreathTraverse_r uses it to turn a parent's position within its
			// level into an array index.
			encountForEachDepth[0] = _breadthTraverseCount;
			for (int depth = 1; depth <= maxDepth; depth++)
			{
				int parentEncount = 0;
				for (int i = 0; i < rootList.Count; i++)
				{
					BreathTraverse_r(rootList[i], 0, depth, ref parentEncount, encountForEachDepth);
				}

				encountForEachDepth[depth] = _breadthTraverseCount;
			}
		}

		/// <summary>
		/// Roots count as depth 0; maxDepth is only raised, never lowered.
		/// </summary>
		private int GetNodeCount(TNode<T> root, ref int maxDepth)
		{
			_depthTraverseCount = 0;
			DepthTraverse_r(root, 0, ref maxDepth);
			return _depthTraverseCount;
		}

		private void DepthTraverse_r(TNode<T> node, int currentDepth, ref int maxDepth)
		{
			_depthTraverseCount++;
			int childCount = node.GetChildNum();
			if (maxDepth < currentDepth)
			{
				maxDepth = currentDepth;
			}

			for (int i = 0; i < childCount; i++)
			{
				DepthTraverse_r(node.GetChild(i), currentDepth + 1, ref maxDepth);
			}
		}

		/// <summary>
		/// Descends to depth-1 and appends the children of each node found there. Every pass walks
		/// the trees in the same order, so the n-th node met at depth-1 is the n-th node stored for
		/// that level.
		/// </summary>
		private void BreathTraverse_r(TNode<T> node, int currentDepth, int depth, ref int parentEncount, int[] _depths)
		{
			int childCount = node.GetChildNum();
			if (currentDepth < depth - 1)
			{
				for (int i = 0; i < childCount; i++)
				{
					BreathTraverse_r(node.GetChild(i), currentDepth + 1, depth, ref parentEncount, _depths);
				}
			}
			else
			{
				for (int i = 0; i < childCount; i++)
				{
					TNode<T> child = node.GetChild(i);
					_nodeHelpers[_breadthTraverseCount].node = child;
					// The parent index is the start of the parent's level plus the parent's
					// position in it; the roots start at 0. Example: F's parent C is the first
					// depth-1 node met, so its index is 2 + 0 = 2.
					_nodeHelpers[_breadthTraverseCount].parent = (depth > 1 ? _depths[depth - 2] : 0) + parentEncount;
					_breadthTraverseCount++;
				}
				// Childless nodes at depth-1 are counted too, which keeps later parents at their
				// right positions.
				parentEncount++;
			}
		}
	}

	public class ModelData
	{
		/// <summary>
		/// 代表ModelData中的一个子网格
		/// </summary>
		public class SubMesh
		{
			public IMesh mesh;
			public ISkinMesh skinMesh;
			public int nodeIndex;
			public string mtlName;
			public Material2 mtl;
			public string meshname;	//mesh name in the max scene
			public BindingInfo bindingInfo;

			/// <summary>
			/// Note: mesh, skinMesh, bindingInfo are shared
			/// </summary>
			/// <returns></returns>
			public SubMesh Clone()
			{
				SubMesh newSM = new SubMesh();
				newSM.mesh = this.mesh;
				newSM.skinMesh = this.skinMesh;
				newSM.nodeIndex = this.nodeIndex;
				newSM.mtlName = this.mtlName;
				newSM.mtl = this.mtl;
				newSM.meshname = this.meshname;
				newSM.bindingInfo = this.bindingInfo;
				return newSM;
			}
		}

		//在场景图中的节点
		public struct Node
		{
			public int ID;
			public string name;
			public Vector3 position;
			public Quaternion rotation;
			public Vector3 scale;
			public int firstMesh;		//对应的第一个网格
			public int meshNum;		//对应的网格个数
			public int animIndex;
		}

		public Dictionary<string, SubMesh> subMeshes;
		public TBreathSorter<Node> sorter;
		public PRSAnimation[] anims;
		/// <summary>
		/// Matches the names FromA3DFile gives meshes. A node with several meshes matches
		/// name-&lt;j&gt; and returns firstMesh + j. A node with one mesh matches its plain name
		/// and returns firstMesh. Nodes without meshes are skipped.
		/// </summary>
		public int GetMeshIndexByNodeName(string nodeName)
		{
			TNodeHelper<Node>[] helpers = this.sorter.GetNodeHelpers();
			for (int i = 0; i < helpers.Length; ++i)
			{
				Node n = helpers[i].node.GetData();
				int startIndex = n.firstMesh;
				if (n.meshNum > 1)
				{
					for (int j = 0; j < n.meshNum; j++)
					{
						if (n.name + "-<" + j + ">" == nodeName)
						{
							return startIndex;
						}
						startIndex++;
					}
				}
				else if (n.meshNum == 1)
				{
					if (n.name == nodeName)
					{
						return startIndex;
					}
				}
			}
			return -1;
		}

		public int GetNodeIndexByName(string nodeName)
		{
			TNodeHelper<Node>[] helpers = this.sorter.GetNodeHelpers();
			for (int i = 0; i < helpers.Length; ++i)
			{
				Node n = helpers[i].node.GetData();
				if (n.name == nodeName)
				{
					return i;
				}
			}
			return -1;
		}

		/// <summary>
		/// 获取场景图中的节点数
		/// </summary>
		/// <returns></returns>
		public int GetNodeNum()
		{
			return sorter.GetNodeNum();
		}

		public Node GetNode(int index)
		{
			return sorter.GetNodeHelpers()[index].node.GetData();
		}

		public ModelData(List<TNode<Node>> rootList)
		{
			sorter = new TBreathSorter<Node>(rootList);
		}

		/// <summary>
		/// path is used only for its directory, which prefixes material names. A forceSkinLinkNum
		/// above 0 makes every skinned vertex carry exactly that many bone links.
		/// </summary>
		public static ModelData FromA3DFile(A3DFile a3dfiledata, string path, int forceSkinLinkNum, IMaterialProvider2 mtlProvider)
		{
			List<TNode<Node>> rootnodes = new List<TNode<Node>>();
			//构造node
			TNode<Node>[] nodes = new TNode<Node>[a3dfiledata.nodeDatas.Length];
			for (int i = 0; i < nodes.Length; i++)
			{
				A3DFile.NodeData nodedata = a3dfiledata.nodeDatas[i];
				
				ModelData.Node node;
				node.animIndex = nodedata.animIndex;
				node.firstMesh = nodedata.firstMesh;
				node.meshNum = nodedata.meshNum;
				node.position = nodedata.position;
				node.rotation = nodedata.rotation;
				node.scale = nodedata.scale;
				node.ID = nodedata.ID;
				node.name = a3dfiledata.nodeNames[i];

				nodes[i] = new TNode<Node>(node);
			}
			//构造树结构
			for (int i = 0; i < nodes.Length; i++)
			{
				A3DFile.NodeData nodedata = a3dfiledata.nodeDatas[i];
				// A negative parentIndex marks a root. Roots and children both keep file order,
				// which fixes the breadth-first layout.
				if (nodedata.parentIndex < 0)
				{
					rootnodes.Add(nodes[i]);
				}
				else
				{
					nodes[i].SetParent(nodes[nodedata.parentIndex]);
					nodes[nodedata.parentIndex].AddChild(nodes[i]);
				}
			}

			ModelData md = new ModelData(rootnodes);
			md.subMeshes = new Dictionary<string, SubMesh>();
			//从A3D获取二进制数据填充子网格
			TNodeHelper<Node>[] nodeHelpers = md.sorter.GetNodeHelpers();
			for (int i = 0; i < a3dfiledata.meshDatas.Length; i++)
			{
				int nodeIndex = -1;
				int subMeshIndex = 0;
				string name = "";
				// Mesh i goes to the node reached after counting i meshes across nodes in breadth
				// order; the node's firstMesh is not consulted. Example: mesh counts 1, 0, 2 put
				// mesh 0 on node 0, and meshes 1 and 2 on node 2 as name-<0> and name-<1>.
				for (int j = 0; j < nodeHelpers.Length; j++)
				{
					for (int m = 0; m < nodeHelpers[j].node.GetData().meshNum; m++)
					{
						if (subMeshIndex == i)
						{
							nodeIndex = j;
							if (nodeHelpers[j].node.GetData().meshNum == 1)
							{
								// j is a breadth-order index, so the name comes from the node itself.
								name = nodeHelpers[j].node.GetData().name;
							}
							else
							{
								string a3dName = nodeHelpers[j].node.GetData().name;
								name = string.Format("{0}-<{1}>", a3dName, m);
							}
							break;
						}
						subMeshIndex++;
					}
					if (nodeIndex != -1)
					{
						// already found
						break;
					}
				}

				SubMesh submesh = new SubMesh();
				// Dictionary.Add throws on a repeated name. If no node claims mesh i, the key is
				// the empty string and nodeIndex stays -1.
				md.subMeshes.Add(name, submesh);

				submesh.meshname = name;
				submesh.nodeIndex = nodeIndex;

				IMesh mesh = null;
				ISkinMesh skinMesh = null;

				string mtlName = "";
				// The directory is the path up to and including its last '/' or backslash, or
				// empty if it has neither. For example, models/hero.a3d with material skin gives
				// models/skin, and submesh.mtl is set only when models/skin.mtl exists in the
				// packed file system.
				int lastDirIndex = path.LastIndexOf("/");
				int lastDirIndex2 = path.LastIndexOf("\\");
				int InputmtlPrefix = lastDirIndex > lastDirIndex2 ? lastDirIndex : lastDirIndex2;
				string dir = path.Substring(0, InputmtlPrefix + 1);
				if (a3dfiledata.meshDatas[i].mtlIndex != -1)
				{
					mtlName = dir + a3dfiledata.mtls[a3dfiledata.meshDatas[i].mtlIndex];

					if (FileSystem.Instance.FileExist(PackingOptions.Packed , mtlName + ".mtl"))
					{
						submesh.mtl = mtlProvider.GetMaterialByName(mtlName);
					}
				}

				A3DFile.MeshData smmd = a3dfiledata.meshDatas[i];
				VertexDesc[] vertexdescs = new VertexDesc[smmd.channels.Length];
				for (int j = 0; j < vertexdescs.Length; j++)
				{
					vertexdescs[j] = new VertexDesc(smmd.channels[j].semantic, smmd.channels[j].dataType);
				}

				if (smmd.skinLinks.Length > 0)
				{
					//是蒙皮网格
					int linkNumPerVert = forceSkinLinkNum > 0 ? forceSkinLinkNum : smmd.linkNum;
					skinMesh = new SkinMesh(smmd.primitiveType, VertexDesc.GetVertexDescs(vertexdescs), smmd.vertsNum, smmd.indices.Length, smmd.skinBones.Length, linkNumPerVert);

					mesh = skinMesh;
					smmd.skinBones.CopyTo(skinMesh.SkinBones, 0);
					// Repacks the links so each vertex has exactly forceSkinLinkNum slots. Extra
					// file links are dropped, and missing ones are filled with bone index 0 and
					// weight 0.
					if (forceSkinLinkNum > 0 && forceSkinLinkNum != smmd.linkNum)
					{
						SkinLink[] skinLinks = new SkinLink[smmd.vertsNum * forceSkinLinkNum];
						int skinMeshLinkEncount = 0;
						int fileLinkEncount = 0;
						for (int j = 0; j < smmd.vertsNum; j++)
						{
							int numLink;
							if (smmd.linkNum < 0)
							{
								numLink = smmd.skinVertsLinkNums[j];
							}
							else
							{
								numLink = smmd.linkNum;
							}
							for (int k = 0; k < forceSkinLinkNum; k++)
							{
								if (k < numLink)
								{
									skinLinks[skinMeshLinkEncount + k] = smmd.skinLinks[fileLinkEncount + k];
								}
								else
								{
									skinLinks[skinMeshLinkEncount + k].index = 0;
									skinLinks[skinMeshLinkEncount + k].weight = 0f;
								}
							}
							if (forceSkinLinkNum > 0)
							{
								//标准化权重
								float weightSum = 0f;

								// The first weight becomes 1 minus the sum of the others, clamped
								// at 0. Example: weights 0.5, 0.3, 0.2 forced to 2 links keep 0.5
								// and 0.3, then the first becomes 0.7.
								for (int k = 1; k < forceSkinLinkNum; k++)
								{
									weightSum += skinLinks[skinMeshLinkEncount + k].weight;
								}
								//保证权重和为1
								skinLinks[skinMeshLinkEncount].weight = System.Math.Max(0f, 1f - weightSum);
							}
							skinMeshLinkEncount += forceSkinLinkNum;
							// Advances by the vertex's full file count, so the dropped links are
							// skipped as well.
							fileLinkEncount += numLink;
						}
						skinLinks.CopyTo(skinMesh.SkinLinks, 0);
					}
					else
					{
						if (smmd.linkNum < 0)
						{
							// Variable layout: each vertex's links follow the previous vertex's.
							((SkinMesh)skinMesh).SkinLinks = new SkinLink[smmd.skinLinks.Length];
							// firstLink is a running sum of the per-vertex counts; counts 2, 1, 3
							// give first links 0, 2, 3.
							for (int j = 0, firstLink = 0; j < smmd.vertsNum; firstLink += smmd.skinVertsLinkNums[j], j++)
							{
								skinMesh.SkinVerts[j].firstLink = firstLink;
								skinMesh.SkinVerts[j].linkNum = smmd.skinVertsLinkNums[j];
							}
						}
						smmd.skinLinks.CopyTo(skinMesh.SkinLinks, 0);
					}
				}
				else
				{
					mesh = new SimpleMesh(smmd.primitiveType, VertexDesc.GetVertexDescs(vertexdescs), smmd.vertsNum, smmd.indices.Length);
				}

				// Channels are copied by position, so the mesh's channels must follow the order of
				// the vertex descriptors built from the file.
				for (int j = 0; j < smmd.channels.Length; j++)
				{
					smmd.channels[j].data.CopyTo(mesh.Channels[j].data, 0);
				}

				if (smmd.indices.Length > 0)
				{
					smmd.indices.CopyTo(mesh.Indices, 0);
				}

				submesh.mesh = mesh;
				submesh.skinMesh = skinMesh;
			}

			//构造动画
			md.anims = new PRSAnimation[a3dfiledata.animDatas.Length];

			for (int i = 0; i < a3dfiledata.animDatas.Length; i++)
			{
				A3DFile.PRSAnimData a3danim = a3dfiledata.animDatas[i];
				PRSAnimation primAnim = new PRSAnimation(a3danim.samples, a3danim.uniformTicksPerSample, a3danim.startTick, a3danim.posKeys.Length, a3danim.rotKeys.Length, a3danim.scaleKeys.Length, false);
				for (int j = 0; j < a3danim.posKeys.Length; j++)
				{
					primAnim.SetPositionKey(j, a3danim.posKeys[j]);
				}
				for (int j = 0; j < a3danim.rotKeys.Length; j++)
				{
					primAnim.SetRotationKey(j, a3danim.rotKeys[j]);
				}
				for (int j = 0; j < a3danim.scaleKeys.Length; j++)
				{
					primAnim.SetScaleKey(j, a3danim.scaleKeys[j]);
				}

				// Times are read only when uniformTicksPerSample is zero or negative; otherwise
				// the times array is not used.
				if (a3danim.uniformTicksPerSample <= 0)
				{
					//非均匀采样，读取关键帧索引
					int encount = 0;
					for (int j = 0; j < a3danim.posKeys.Length; j++)
					{
						primAnim.SetPositionKeyTime(j, a3danim.times[j]);
					}
					encount = 0;
					for (int j = 0; j < a3danim.rotKeys.Length; j++)
					{
						primAnim.SetRotationKeyTime(j, a3danim.times[j + encount]);
					}
					encount = 0;
					for (int j = 0; j < a3danim.scaleKeys.Length; j++)
					{
						primAnim.SetScaleKeyTime(j, a3danim.times[j + encount]);
					}
				}
				primAnim.CalcCoefficients();
				md.anims[i] = primAnim;
			}
			return md;
		}
	}
}
