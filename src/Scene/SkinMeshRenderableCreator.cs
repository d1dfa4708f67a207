/*
 * Loads skin-animated model templates from XML descriptions and draws groups of skinned-mesh
 * render tasks. A template is parsed once per renderable type, cached in _map, and shared by every
 * renderable built for that type. Lookup tries the bare ".rdb" name first and then the
 * root-prefixed name. At draw time the pipeline passes Render a group of pooled Task objects made
 * by NewTask, and the group's first task decides material, mesh, binding and pass for the whole
 * group. Render picks software skinning, single-instance hardware skinning or multi-instance
 * hardware batching, then builds an effect cache code from fog, lighting and material flags.
 * ClearTaskCache resets the pool so that NewTask reuses Task objects from the first slot.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using com.talrerex.HurricaneXOL.Base;
using com.talrerex.HurricaneXOL.Engine;

using Engine.Base;
using Engine.Animation;
using Engine.Device;
using Engine.Scene;

using QG = com.talrerex.HurricaneXOL;

namespace Engine.Scene
{

/// <summary>
/// There is one instance, exposed through Instance. Its private constructor registers it with the
/// render pipeline as the batch renderer for SkinMesh tasks, so creating the static instance is the
/// step that connects Render to drawing.
/// </summary>
public class SkinMeshRenderableCreator : IRenderableCreator, IBatchRenderer
{
  /// <summary>
  /// This name identifies the creator as the one that handles "SkinMesh" renderables.
  /// </summary>
  public string GetCreatorName( ) { return "SkinMesh"; }

  // 骨骼驱动动画模型的创建类必须实现公开的接口
  public static SkinMeshRenderableCreator Instance { get { return _instance; } }
  /// <summary>
  /// The root is joined to the type name by plain concatenation, so it must carry its own trailing
  /// separator. For example, root "chars/" with type "hero" gives "chars/hero.rdb", but root
  /// "chars" gives "charshero.rdb".
  /// </summary>
  public void OnInitialize( DeviceManager devMgr, string root ) { _root = root; }
  /// <summary>
  /// Clearing the template cache means the next Create for any type parses its file again. With the
  /// root reset to empty, the fallback path in Create becomes the same as the first attempt.
  /// </summary>
  public void OnUninitialize( ) { _map.Clear( ); _root = ""; }
  public string Root { get { return _root; } }
  /// <summary>
  /// Resolves the description file in two steps and returns null if neither step finds it. For type
  /// "hero" and root "chars/", it checks "hero.rdb" in the small package, then "chars/hero.rdb".
  /// </summary>
  public IRenderable Create( string renderableType, ResourceManager resMgr, bool newformat )
  {
    string filename = renderableType + ".rdb";
    
    // The bare name takes precedence, so a file at the package top level shadows one under the
    // root.
    if( !QG.Engine.FileSystem.Instance.FileExist( QG.Engine.PackingOptions.SmallPackage, filename ) )
    {
      filename = _root + renderableType + ".rdb";
      if( !QG.Engine.FileSystem.Instance.FileExist( QG.Engine.PackingOptions.SmallPackage, filename ) )
        return null;
    }

    // The existence check runs before the cache lookup in CreateImpl. A type that is already
    // cached therefore still returns null when its file is found at neither path.
    return CreateImpl( renderableType, filename, resMgr );
  }
  /// <summary>
  /// This overload takes a document the caller has already parsed. When the type is already cached,
  /// the cached template is used and the document is not read.
  /// </summary>
  public IRenderable Create( XmlDocument doc, string renderableType, ResourceManager resMgr, bool newformat )
  {
    if( _map.ContainsKey( renderableType ) )
    {
      SkinMeshRenderable.TemplateData temp = _map[ renderableType ];
      return new SkinMeshRenderable( temp );
    }
    else
    {
      // LoadImpl returns null when the model or the animation element is missing, or when parsing
      // throws. That null is passed on as it is. Nothing is cached in those cases, so the next
      // call for the type parses again.
      return new SkinMeshRenderable( LoadImpl( doc, resMgr, renderableType ) );
    }
  }
  /// <summary>
  /// Forwards to the file-based overload with newformat set to false.
  /// </summary>
  public IRenderable Create( string renderableType, ResourceManager resMgr ) { return Create( renderableType, resMgr, false ); }

  /// <summary>
  /// Returns the shared template for a type only if some earlier Create has loaded it. This method
  /// never loads, and it gives null for an unknown type.
  /// </summary>
  public SkinMeshRenderable.TemplateData GetTemplateData( string renderableType )
  {
    if( _map.ContainsKey( renderableType ) )
    {
      SkinMeshRenderable.TemplateData temp = _map[ renderableType ];
      return temp;
    }
    else
      return null;
  }

  /// <summary>
  /// Runs once, during static initialization of _instance. The root starts empty, so lookups use
  /// bare names until OnInitialize sets a root.
  /// </summary>
  private SkinMeshRenderableCreator( ) { RenderPipeline.RegisterBatchRenderer( RenderTask.RenderType.SkinMesh, this ); _root = ""; }
  /// <summary>
  /// Maps a renderable type name to its parsed template. Each entry is shared by every renderable
  /// created for that type. Only LoadImpl adds entries, and only after a full successful parse.
  /// </summary>
  private Dictionary< string, SkinMeshRenderable.TemplateData > _map = new Dictionary< string, SkinMeshRenderable.TemplateData >( );
  // 骨骼动画模型动态批处理相关部分
  private const int BONE_INSTANCE_SLOT = 72;
  /// <summary>
  /// Together with BONE_INSTANCE_SLOT, this caps how many tasks share one batched draw: min(4, 72 /
  /// boneCount). With 18 bones the cap is 4, with 30 bones it is 2, and with 40 bones it is 1,
  /// which is too few for the batch path. _matrixCol3 has four slots to match this cap.
  /// </summary>
  private readonly int maxHardwareSkinBatchCount = 4;                                                 // 最大的统一顶点批处理次数
  /// <summary>
  /// Keyed by the binding info's unique id. Each binding that reaches the batch path gets one unit,
  /// and later frames reuse it.
  /// </summary>
  private FastIntMap< SkinInstanceCacheUnit > _skinInstanceCache = new FastIntMap< SkinInstanceCacheUnit >( );
  /// <summary>
  /// Per-binding state for batched drawing. mbd is a mesh binding separate from the device's
  /// DefaultMBD, so batched vertex data does not overwrite it. meshPrimtiveNum is the primitive
  /// count of one instance and is multiplied by the batch size before each draw. boneCount is
  /// recorded when the unit is created and checked by a debug assert on later uses.
  /// </summary>
  private class SkinInstanceCacheUnit : UniqueObject
  {
    public DeviceManager.MeshBindingData mbd;
    public int meshPrimtiveNum;
    public int boneCount;
  }

  #region 动态批处理的相关数据成员
  // 骨骼驱动动画模型动态批处理的临时矩阵计算集合
  private static SkinMeshRenderableCreator _instance = new SkinMeshRenderableCreator( );
  private string _root;
  /// <summary>
  /// The three column arrays are not allocated here. PrepareTempMatrix points them at arrays owned
  /// by RenderPipeline, so they alias shared storage, and their contents are rewritten on every
  /// use.
  /// </summary>
  private Vector4[] _matrixCol0;
  private Vector4[] _matrixCol1;
  private Vector4[] _matrixCol2;
  /// <summary>
  /// This class owns this array. It holds one instance-data vector per task in a batched draw, up
  /// to the four-task cap.
  /// </summary>
  private Vector4[] _matrixCol3 = new Vector4[ 4 ];

  /// <summary>
  /// A pooled render task. Per-object data lives in these fields, and material, distance, pass and
  /// context go through the base class Key.
  /// </summary>
  public class Task : RenderTask
  {
    /// <summary>
    /// Init stores the caller's array itself, not a copy, so the matrices must stay unchanged until
    /// Render has used this task.
    /// </summary>
    public Matrix[] bones;
    public ISkinMesh mesh; public BindingInfo bindingInfo;
    /// <summary>
    /// In unbatched paths this vector is uploaded per task. In the batch path it is written into a
    /// _matrixCol3 slot instead.
    /// </summary>
    public Vector4 userInstanceData;
    public void Init( Material2 mtl, float dist, int sortLayer, int renderPassType, Matrix[ ] bones_, ISkinMesh mesh_, BindingInfo bindingInfo_,
              Vector4 instanceData, Material2.ContextType contextType, Material2.ContextBase context )
    {
      bones = bones_;
      bindingInfo = bindingInfo_; mesh = mesh_;
      userInstanceData = instanceData;
      // Puts the mesh id in the high 32 bits and the binding id in the low 32 bits. For example,
      // mesh 3 and binding 5 give 0x0000000300000005. Tasks that share both ids therefore share a
      // single identifier.
      ulong uniqueid64 = (ulong) mesh.GetUniqueID( ) * 0x0000000100000000 + (ulong) bindingInfo.GetUniqueID();
      // Tagging the task as RenderType.SkinMesh is what makes the pipeline route it to the Render
      // method registered in the constructor.
      Init( mtl, dist, sortLayer, renderPassType, RenderType.SkinMesh, uniqueid64, contextType, context );
    }
    /// <summary>
    /// Drops the references so that a pooled task does not keep bones, mesh or binding alive after
    /// ClearTaskCache. The key is reset so stale material or context data does not carry into the
    /// next Init.
    /// </summary>
    public void Clear( )
    {
      bindingInfo = null;
      bones = null;
      mesh = null;
      Key.Clear( );
    }
  }
  /// <summary>
  /// The pool starts with 16 slots and doubles when full. _taskOffset counts the tasks handed out
  /// since the last ClearTaskCache, and it is also the next free slot.
  /// </summary>
  private Task[] _taskCache = new Task[ 16 ];
  private int _taskOffset = 0;
  #endregion

  /// <summary>
  /// Builds a template in a fixed order: LOD meshes with their materials, then the bounds, then the
  /// animation instance and its tracks, then the binding of every LOD's skinned submeshes to the
  /// animation's bones. The template is cached last. Any exception is logged, and null is returned
  /// with nothing cached.
  /// </summary>
  private SkinMeshRenderable.TemplateData LoadImpl( XmlDocument xmldoc, ResourceManager resMgr, string renderableType )
  {
    try
    {
      SkinMeshRenderable.TemplateData tmpData;

      // load mesh , and anim
      // ::::::::search lod
      XmlNode fileNode = xmldoc.SelectSingleNode( "root" );
      // The root model defaults force_skin_link to -1, while each extra LOD defaults it to 2 (see
      // below).
      string meshName = Utility.GetStringAttribute( fileNode, "model" );
      int forceSkin = Utility.GetIntAttribute( fileNode, "force_skin_link", -1 );
      // Without the base model there is nothing to bind, so the method returns before any template
      // exists.
      ModelData modeldata = resMgr.GetModelDataByName( meshName, forceSkin );
      if( modeldata == null )
        return null;
      
      tmpData = new SkinMeshRenderable.TemplateData( );
      XmlNodeList lods = fileNode.SelectNodes( "lods/lod" );
      // Slot 0 is the root model and each lod element adds one slot. Two lod elements give three
      // entries.
      tmpData.lods = new SkinMeshRenderable.TemplateData.LODData[ 1 + lods.Count ];
			// LOD 0 always starts at distance 0, whatever the XML says.
			tmpData.lods[ 0 ].lodDist = 0.0f;
      tmpData.lods[ 0 ].animDepth = -1;          // 第0级lod的动作深度默认为无限制
			tmpData.lods[ 0 ].meshData = modeldata;
      // Overrides for LOD 0 are read from the root element's own node children.
      LoadOverrideMaterials( ref tmpData.lods[ 0 ], fileNode, renderableType, resMgr );
      for( int i = 0; i < lods.Count; ++i )
      {
        // For each extra LOD, dist defaults to 0 and anim_depth to -1 when the attribute is
        // missing.
        forceSkin = Utility.GetIntAttribute( lods[ i ], "force_skin_link", 2 );
        tmpData.lods[ i + 1 ].meshData = resMgr.GetModelDataByName( Utility.GetStringAttribute( lods[ i ], "model" ), forceSkin );
        tmpData.lods[ i + 1 ].lodDist = Utility.GetFloatAttribute( lods[ i ], "dist", 0.0f );
        tmpData.lods[ i + 1 ].animDepth = Utility.GetIntAttribute( lods[ i ], "anim_depth", -1 );
        LoadOverrideMaterials( ref tmpData.lods[ i + 1 ], lods[ i ], renderableType, resMgr );
      }

      // ::::::::search bound
      XmlNode boundNode = fileNode.SelectSingleNode( "bound" );
      // The bound element is optional. Without it, aabb and sphere keep whatever values a new
      // TemplateData holds.
      if( boundNode != null )
      {
        XmlNode aabbNode = boundNode.SelectSingleNode( "aabb" );
        XmlNode shpereNode = boundNode.SelectSingleNode( "sphere" );
        if( aabbNode != null )
        {
          // Auto-compute measures only LOD 0, so coarser LODs share its box.
          if( Utility.GetBoolAttribute( aabbNode, "auto_compute", false ) )
          {
						// update aabb
						TNodeHelper< ModelData.Node >[] nodeArray = tmpData.lods[ 0 ].meshData.sorter.GetNodeHelpers( );
						// Builds node-to-model matrices by folding each local matrix into its
						// parent's accumulated one. This works only if every parent comes before
						// its children in the helper array, because locals[parentIndex] must
						// already be complete when a child reads it.
						Matrix[] locals = new Matrix[ nodeArray.Length ];
						// Example: node 0 is the root with parent -1 and keeps its own matrix, and
						// node 1 with parent 0 becomes local1 * locals[0]. In XNA's row-vector
						// convention, that maps node-1 space into model space.
						for( int i = 0; i < nodeArray.Length; ++i )
						{
							ModelData.Node node = nodeArray[ i ].node.GetData( );
							locals[ i ] = Math3D.MatrixFromPRS( node.position, node.rotation, node.scale );
							int parentIndex = nodeArray[ i ].parent;
							if( parentIndex >= 0 )
								locals[ i ] *= locals[ parentIndex ];
						}
						// Starting from these extreme values lets the first transformed point
						// replace both corners.
						tmpData.aabb.max = new Vector3( -1e8f, -1e8f, -1e8f );
						tmpData.aabb.min = new Vector3( 1e8f, 1e8f, 1e8f );
						// A submesh whose nodeIndex is negative is not attached to a node, so its
						// positions are measured untransformed.
						foreach( Engine.Base.ModelData.SubMesh submesh in tmpData.lods[ 0 ].meshData.subMeshes.Values )
						{
							Matrix world = Matrix.Identity;
							if( submesh.nodeIndex >= 0 )
							{
                world = locals[ submesh.nodeIndex ];
							}
							IMesh mesh = submesh.mesh;
							// Each submesh's POSITION stream is transformed by its node matrix and
							// merged into the running box.
							AABBHelper.AABBFromPointArray( ref tmpData.aabb, 
							new VertexStreamReader( mesh.GetChannelDataBySemantic( VertexDataSemantic.POSITION ) ), 
							mesh.VertsNum, true, ref world );
						}
          }
          else
          {
            // With auto_compute false or missing, the box is taken directly from the min and max
            // attributes.
            tmpData.aabb.max = Utility.GetVector3Attribute( aabbNode, "max" );
						tmpData.aabb.min = Utility.GetVector3Attribute( aabbNode, "min" );
          }

        }
        // The sphere's auto-compute reads the aabb, so it relies on the aabb branch above having
        // run first.
        if( shpereNode != null )
        {
          if( Utility.GetBoolAttribute( shpereNode, "auto_compute", false ) )
          {
            // Centre is the box midpoint and radius is half the box diagonal. With min (-1,0,-1)
            // and max (1,2,1), the centre is (0,1,0), the diagonal is (2,2,2) with length about
            // 3.464, and the radius is about 1.732.
            tmpData.sphere.center = ( tmpData.aabb.max + tmpData.aabb.min ) * 0.5f;
            Vector3 vtemp = tmpData.aabb.max - tmpData.aabb.min;
            tmpData.sphere.radius = vtemp.Length( ) * 0.5f;
          }
          else
          {
            // A manual sphere defaults its radius to 1.0 when the attribute is missing.
            tmpData.sphere.radius = Utility.GetFloatAttribute( shpereNode, "radius", 1.0f );
            tmpData.sphere.center = Utility.GetVector3Attribute( shpereNode, "center" );
          }
        }
      }

      // ::::::::build animation
      XmlNode animationNode = fileNode.SelectSingleNode( "animation" );
      // The animation element is required. Without it the method returns null, nothing is cached,
      // and the LOD and bound work above is discarded.
      if( animationNode == null )
        return null;
    
      SkeletonDefinition defSkeleton = null;
      String strdefSkel = Utility.GetStringAttribute( animationNode, "skeleton_def" );
      // An empty skeleton_def leaves defSkeleton null. This also turns off sub-group tracks below,
      // because sub requires a definition skeleton.
      if( strdefSkel != "" )
      {
        defSkeleton = resMgr.GetSkeletonDefinitionByName( strdefSkel );
      }

      // material channel
      string strChannel = Utility.GetStringAttribute( animationNode, "channel" );
      // An empty channel attribute means all three channels.
      if( strChannel == "" )
        strChannel = "SRT";
      SkeletonAnimationChannel channel = SkeletonAnimationChannel.None;
      // Each letter adds one channel flag and other characters are ignored. "RT" gives rotation
      // plus position, while "X" adds no flag and trips the assert below in debug builds.
      if( strChannel.Contains( "S" ) )
        channel |= SkeletonAnimationChannel.Scaling;
      if( strChannel.Contains( "R" ) )
        channel |= SkeletonAnimationChannel.Rotation;
      if( strChannel.Contains( "T" ) )
        channel |= SkeletonAnimationChannel.Position;

      // This check exists only in debug builds. In release builds, an instance with no channels is
      // still created.
      System.Diagnostics.Debug.Assert( channel != SkeletonAnimationChannel.None );

      // as same speedup as in animation
      float timeFactor = Utility.GetFloatAttribute( animationNode, "time_factor", 240.0f / 50.0f );
			// The time factor defaults to 240 / 50 = 4.8 when the attribute is missing.
			tmpData.animationInstance = new SkeletonAnimationInstance( defSkeleton, channel, timeFactor, resMgr );
			XmlNodeList tracks = animationNode.SelectNodes( "track" );
			// Tracks are added in document order, and each one is configured fully before the next
			// is read.
			foreach( XmlNode track in tracks )
			{
        bool dif = Utility.GetBoolAttribute( track, "difference", false );
				string skelName = Utility.GetStringAttribute( track, "skeleton" );
				// If a track's skeleton cannot be loaded, that track is skipped without a log
				// entry, and the remaining tracks still load.
				Skeleton skeleton = resMgr.GetSkeletonByName( skelName, dif );
        if( skeleton == null )
          continue;
				// The track id is stored as a hash of its string, so two different id strings that
				// hash alike would share one value.
				int skelTrackID = Utility.GetStringHash( Utility.GetStringAttribute( track, "id" ) );
				int layer = Utility.GetIntAttribute( track, "layer", 0 );
				// A track is a sub-group track only when both a definition skeleton exists and
				// sub="true".
				bool sub = ( defSkeleton != null && Utility.GetBoolAttribute( track, "sub", false ) );
				ISkeletonAnimationTrack skeletonTrack = tmpData.animationInstance.AddAnimationTrackWithID(
					skelTrackID, skeleton, sub, layer);
				// Speed defaults to 1.0. The difference flag is applied both to the skeleton
				// lookup above and to the track.
				skeletonTrack.SetSpeedFactor( Utility.GetFloatAttribute( track, "speed_factor", 1.0f ) );
        skeletonTrack.EnableDifferenceAnimation( dif );
				// Only "additive" and "overlay" are recognised. A missing or unknown value falls
				// back to Mix.
				string btype = Utility.GetStringAttribute( track, "blend_mode" );
				if( btype == "additive" )
					skeletonTrack.SetBlendMode( SkeletonBlendMode.Additive );
				else if( btype == "overlay" )
					skeletonTrack.SetBlendMode( SkeletonBlendMode.Overlay );
				else
					skeletonTrack.SetBlendMode( SkeletonBlendMode.Mix );

				// Sub-group weights default to 0 and are read only for sub tracks. On other
				// tracks, subweight children are ignored.
				if( sub == true )
				{
					XmlNodeList weights = track.SelectNodes( "subweight" );
					foreach( XmlNode weight in weights )
					{
						skeletonTrack.SetSubGroupWeight( Utility.GetStringAttribute( weight, "group" ), 
						Utility.GetFloatAttribute( weight, "value", 0 ) );
					}
				}

				// play anim
        float targetWeight = Utility.GetFloatAttribute( track, "target_weight", 1.0f );
				// The track starts at time 0 for the loop modes. "static" holds the pose at the
				// percent attribute, which defaults to 0. Any other play value makes no play call
				// here.
				string playType = Utility.GetStringAttribute( track, "play" );
				if( playType == "forward_loop" )
					skeletonTrack.PlayForwardLoop( 0, targetWeight );
				else if( playType == "backward_loop" )
					skeletonTrack.PlayBackwardLoop( 0, targetWeight );
        else if( playType == "static" )
					skeletonTrack.PlayStatic( Utility.GetFloatAttribute( track, "percent", 0 ), targetWeight );
			}
			// The bone id array is sized from the finished animation instance, so every track must
			// be added before binding.
			int[] skelIdArray = new int[ tmpData.animationInstance.GetBoneNum( ) ];
			tmpData.animationInstance.GetBoneIDArray( skelIdArray );
			int firstSkeletonID = tmpData.animationInstance.GetFirstSkeletonID( );
			// Every LOD, including slot 0, is bound against the same bone ids and relations. Only
			// the depth limit differs between LODs.
			for( int i = 0; i < tmpData.lods.Length /* sum of 'lod' plus 'no lod' */; ++i )
			{
				// animDepth -1 is the value the LODs default to. This call turns the depth into
				// the bone count that the binding uses.
				int partialNumber = tmpData.animationInstance.GetBoneNumByDepth( tmpData.lods[ i ].animDepth );
				foreach( ModelData.SubMesh submesh in tmpData.lods[ i ].meshData.subMeshes.Values )
				{
					// Submeshes without skin data get no binding. The binding is written onto the
					// submesh objects of the loaded model data.
					if( submesh.skinMesh != null )
              submesh.bindingInfo = resMgr.BindToSkeleton( submesh.skinMesh, firstSkeletonID, skelIdArray,
						   tmpData.animationInstance.BoneRelations, tmpData.lods[ i ].animDepth, partialNumber );
				}
			}

      // Add is used rather than the indexer, so a second insert for the same type would throw and
      // end in the catch below. The callers check ContainsKey before loading.
      _map.Add( renderableType, tmpData );

      return tmpData;
    }
    catch( Exception e )
    {
      // Both the message and the stack trace are logged, then null is returned, so the caller only
      // sees a null template.
      Log.Instance.Error( "LoadSkinMeshErr   message = {0}", e.Message );
      Log.Instance.Error( "stack: {0}", e.StackTrace );
      return null;
    }
  }

  /// <summary>
  /// Uses the cached template when there is one. Otherwise it opens and parses the file at path,
  /// and returns null if opening or parsing throws.
  /// </summary>
  private IRenderable CreateImpl( string renderableType, string path, ResourceManager resMgr )
  {
    SkinMeshRenderable.TemplateData tmp; 
    if( _map.ContainsKey( renderableType ) )
    {
      tmp = _map[ renderableType ];
    }
    else
    {
      try
      {
        XmlDocument xmldoc = new XmlDocument( );
        // With no resolver, the XML loader does not fetch external DTDs or entities that the
        // document refers to.
        xmldoc.XmlResolver = null;
        // The using block closes the stream as soon as Load has read it, before any template work
        // starts.
        using( Stream inputStream = QG.Engine.FileSystem.Instance.LoadStream( QG.Engine.PackingOptions.SmallPackage, path ) )
        {
          xmldoc.Load( inputStream );
        }
        // LoadImpl catches its own errors. This outer catch covers failures in LoadStream and
        // Load, and returns null without logging.
        return new SkinMeshRenderable( LoadImpl( xmldoc, resMgr, renderableType ) );
      }
      catch( Exception )
      {
        return null;
      }
    }
    return new SkinMeshRenderable( tmp );
  }

  /// <summary>
  /// Always replaces the LOD's override dictionary, mapping node name to material. If two node
  /// elements share a name, the later one wins. Alternative material sets are read from the same
  /// element afterwards.
  /// </summary>
  private void LoadOverrideMaterials( ref SkinMeshRenderable.TemplateData.LODData data, XmlNode mtlRoot, string renderableType, ResourceManager resMgr )
  {
    data.overridemtls = new Dictionary< string, Material2 >( );
    // material
    XmlNodeList materials = mtlRoot.SelectNodes( "node" );
    for( int i = 0; i < materials.Count; ++i )
    {
      string nodename = Utility.GetStringAttribute( materials[ i ], "name" );
      data.overridemtls[ nodename ] = resMgr.GetMaterialByName( Utility.GetStringAttribute( materials[ i ], "mtl" ) );
    }
    LoadAlternativeMaterials( ref data, mtlRoot, renderableType, resMgr );
  }

  /// <summary>
  /// Reads named alternative material sets for one LOD. Each set is an array with one slot per
  /// submesh of that LOD's model, filled by position.
  /// </summary>
  private void LoadAlternativeMaterials( ref SkinMeshRenderable.TemplateData.LODData data, XmlNode mtlRoot, string renderableType, ResourceManager resMgr )
  {
    XmlNodeList alternativeMtls = mtlRoot.SelectNodes( "alternativeNodes/alternative" );
    if( alternativeMtls != null && alternativeMtls.Count > 0 )
    {
      // The dictionary is created only when at least one alternative element exists. Otherwise
      // alternativeMtls is left as it was.
      data.alternativeMtls = new Dictionary< string, Material2[ ] >( );
    }
    foreach( XmlNode altMtl in alternativeMtls )
    {
      string stralt = Utility.GetStringAttribute( altMtl, "name" );
      if( !string.IsNullOrEmpty( stralt ) )
      {
        // A set with an empty or missing name is skipped. A repeated name replaces the earlier
        // set.
        data.alternativeMtls[ stralt ] = new Material2[ data.meshData.subMeshes.Count ];

        XmlNodeList materials = altMtl.SelectNodes( "node" );
        for( int i = 0; i < materials.Count; ++i )
        {
          string nodename = Utility.GetStringAttribute( materials[ i ], "name" );
          // Both branches use the entry's position in the list, so the name attribute does not
          // choose the slot.
          int nodeIndex = 0;
          
          if( nodename == "" )
          {
            nodeIndex = i;
          }
          else
          {
            nodeIndex = i;
          }
          // Entries past the submesh count are dropped. With 3 submeshes and 5 node entries,
          // entries 3 and 4 are ignored.
          if( nodeIndex >= 0 && nodeIndex < data.alternativeMtls[ stralt ].Length )
          {
            data.alternativeMtls[ stralt ][ nodeIndex ] = resMgr.GetMaterialByName( Utility.GetStringAttribute( materials[ i ], "mtl" ) );
          }
        }
      }
    }
  }

  #region 批处理渲染相关代码

  /// <summary>
  /// Draws count tasks that the pipeline grouped together. Material, mesh, binding, bone count,
  /// pass and context are read only from tasks[0], so every task is treated as sharing them. Per
  /// task, only bones, distance and instance data vary. Early returns leave the group undrawn.
  /// </summary>
  public void Render( DeviceManager devMgr, RenderTask[] tasks, int count )
  {
    Task first_task = tasks[ 0 ] as Task;
    Material2 mtl = first_task.Key.mtl;
    ISkinMesh mesh = first_task.mesh;
    BindingInfo bindingInfo = first_task.bindingInfo;
    // The bone count comes from the first task's array length, and every later task's bones are
    // uploaded with this same count.
    int boneCount = first_task.bones.Length;
    int passType = first_task.Key.renderPassType;
    Material2.ContextType contexttype = first_task.Key.contextType;
    Material2.ContextBase context = first_task.Key.context;

    Engine.Base.EffectCache.EffectWrapper pass_ew = null;
    ulong cacheCode;
    int linkNum = mesh.LinkNum;
    // Hardware skinning needs 1 to 4 bone links per vertex and no more than 72 bones. Otherwise
    // every task is skinned in software.
    bool supportHardwareSkin = ( (linkNum > 0) && (linkNum < 5) && ( boneCount <= BONE_INSTANCE_SLOT ) );
    // The column arrays are selected only when the bones fit the slot budget. The single-instance
    // hardware path relies on this selection.
    if( boneCount <= BONE_INSTANCE_SLOT )
      PrepareTempMatrix( boneCount );

    // hardware skin uniformBatch 
    int singleInstanceMaxBoneCount = BONE_INSTANCE_SLOT;
    // Integer division sets how many instances fit in the 72 bone slots. With 24 bones: 72 / 24 =
    // 3, min(4, 3) = 3.
    int maxBoneBatchCount = System.Math.Min( this.maxHardwareSkinBatchCount, singleInstanceMaxBoneCount / boneCount );

    // 透射效果是叠加的
    bool isScreenRefractionEnabled = devMgr.EffectManager.Global.screenRefractionEnable && mtl.IsScreenRefraction &&
                                  passType == (int) Engine.Scene.Node.RenderType.COLOR;
    // Extra per-light passes are needed only for translucent lit materials with extended lights.
    // Those passes force the unbatched paths.
    bool supportExtendCode = false;
    if( (contexttype == Material2.ContextType.CT_TranslucentContext) && context != null )
    {
      Material2.TranslucentLitContext translucentContext = context as Material2.TranslucentLitContext;
      supportExtendCode = ( translucentContext.extendLightCount > 0 ) && mtl.IsLitable;
    }

    // Batching is skipped when any of these holds: no hardware skinning, a non-instanced material,
    // fewer than two instances fitting, depth-info or distortion passes, or extended lights. When
    // batching is skipped, each task gets its own draw.
    if( !supportHardwareSkin || !mtl.IsInstance || maxBoneBatchCount < 2 ||
        passType == (int) Engine.Scene.Node.RenderType.DEPTH_INFO || passType == (int)Engine.Scene.Node.RenderType.DISTORTION_ENV||
        supportExtendCode )
    {
      // 由于不再支持动态分支，批处理动态骨骼动画共用一个状态开关，
      devMgr.EffectManager.Global.EnableSkinBatch = false;
      // The unbatched paths start from an empty code. Both hardware paths start from the Skin flag
      // instead, so their "nothing lit" checks compare against Skin rather than 0.
      cacheCode = 0;
      // 大气处理
      if( devMgr.EffectManager.Global.fogEnable  )
      {
        cacheCode |= EffectCacheManager.Flags[ (int)EffectCacheManager.Flag.Fog ];
      }
      // Software path: the uploader skins vertices on the CPU for each task, and the effect
      // receives no bone arrays.
      if( !supportHardwareSkin )
      {
        // 顶点动画方式	( 静态光照方式统一指定为骨骼0对应的ID,静态光的模拟一般要求物体不动 )
        if( passType == (int) Engine.Scene.Node.RenderType.COLOR ||
          passType == (int)Engine.Scene.Node.RenderType.DEPTH_INFO )
        {
          // Only colour and depth-info passes consult the lighting context. Other passes go to the
          // vertex-colour and wind branch further down.
          switch( contexttype )
          {
            case Material2.ContextType.CT_TranslucentContext:
              // Lightmap and vertex colour are exclusive, and lightmap wins when both apply.
              // Shadow is added only together with standard lights.
              Material2.TranslucentLitContext translucentContext = context as Material2.TranslucentLitContext;
              // 光照模型设置为非线性光照
              if( mtl.IsSupportLightmap && translucentContext.lightmap != null )
              {
                cacheCode |= EffectCacheManager.Flags[ (int)EffectCacheManager.Flag.Lightmap ];
              }
              else if( mtl.IsSupportVertexColor && mesh.IsContainVertexColor )
              {
                cacheCode |= EffectCacheManager.Flags[ (int)EffectCacheManager.Flag.VertexColor ];
              }
              // 最多4盏动态光或者是环境光
              if( translucentContext.ambientColors != null && mtl.IsSupportAmbient )
              {
                cacheCode |= EffectCacheManager.Flags[ (int)EffectCacheManager.Flag.AmbientCube ];
              }
              if( translucentContext.receiveSSAO && mtl.IsSSAOEnabled )
              {
                cacheCode |= EffectCacheManager.Flags[ (int)EffectCacheManager.Flag.SSAO ];
              }
              if( mtl.IsUseInstanceData )
              {
                cacheCode |= EffectCacheManager.Flags[ (int)EffectCacheManager.Flag.InstanceData ];
              }
              // 顶点tinting方式
              if( devMgr.EffectManager.Global.windEnable && mtl.IsWindBendEnabled )
              {
                cacheCode |= EffectCacheManager.Flags[ (int)EffectCacheManager.Flag.VT_WINDBEND ];
              }
              if( translucentContext.stdLightCount > 0 && mtl.IsLitable )
              {
                if( translucentContext.receiveShadow && mtl.IsReceiveShadowEnabled )
                {
                  cacheCode |= EffectCacheManager.Flags[ (int)EffectCacheManager.Flag.Shadowmap ];
                }
                cacheCode |= EffectCacheManager.Flags[ (int)EffectCacheManager.Flag.SimpleLight ];
              }

              // A coloured transmissive material gets a separate TRANSMISSIVE-pass effect, which
              // is drawn before the main pass of each task.
              Engine.Base.EffectCache.EffectWrapper transmissiveEW = null;
              if( mtl.IsColoredTransmissive )
              {
                transmissiveEW = mtl.GetEffectWrapper( (int) Engine.Scene.Node.RenderType.TRANSMISSIVE, devMgr.EffectCacheManager,
                  cacheCode, devMgr.EffectManager.Global.timeTick );
              }

              // !!!!!!!!! potential slow down current frame !!!!!!!!!!!
              if( cacheCode != 0 || 
                  mtl.IsContainEmissive || 
                  !mtl.IsColoredTransmissive ||
                  isScreenRefractionEnabled )
              {
                // The main pass is fetched only when there is some lighting, emission, a
                // non-transmissive material or refraction. Refraction adds its own flag to this
                // pass only.
                pass_ew = mtl.GetEffectWrapper( passType, devMgr.EffectCacheManager,
                                                isScreenRefractionEnabled ? cacheCode | EffectCacheManager.Flags[ (int)EffectCacheManager.Flag.ScreenRefraction ] : cacheCode,
                                                devMgr.EffectManager.Global.timeTick );
                if( pass_ew == null )
                {
                  return;
                }
              }
              // The lightmap and the ambient cube are exclusive here, matching the flag choice
              // above.
              if( mtl.IsSupportLightmap && translucentContext.lightmap != null )
              {
                pass_ew.Lightmap.SetValue( translucentContext.lightmap );
                pass_ew.LightmapConstant.SetValue( devMgr.EffectManager.Global.lightmapScale );   //! 可以系统指定,也可以分物体指定
              }
              else if( translucentContext.ambientColors != null && mtl.IsSupportAmbient )
              {
                com.talrerex.HurricaneXOL.Base.Math3D.ConvertAmbientCube( RenderPipeline.acs, translucentContext.ambientColors );
                pass_ew.AmbientCube.SetValue( RenderPipeline.acs );
              }
              // Light vectors and colours use the array set indexed by lightCount - 1, so the
              // uploaded arrays have exactly one entry per light. For 2 lights, set [1] is filled
              // at indices 0 and 1.
              if( translucentContext.stdLightCount > 0 && mtl.IsLitable )
              {
                pass_ew.LightNum.SetValue( translucentContext.stdLightCount );
                for( int i = 0; i < translucentContext.stdLightCount; ++i )
                {
                  translucentContext.lights[ i ].GetLightVector( ref RenderPipeline.lightVectors[ translucentContext.stdLightCount - 1 ][ i ] );
                  translucentContext.lights[ i ].GetLightColor( ref RenderPipeline.lightColors[ translucentContext.stdLightCount - 1 ][ i ] );
                  translucentContext.lights[ i ].GetLightRange( ref RenderPipeline.lightRanges[ i ].X, ref RenderPipeline.lightRanges[ i ].Y );
                }
                // The near and far range vectors always pack slots 0 to 3. With fewer than four
                // lights, the unused slots hold whatever earlier calls left there.
                pass_ew.LightRangeNear.SetValue( new Vector4( RenderPipeline.lightRanges[ 0 ].X, RenderPipeline.lightRanges[ 1 ].X,
                  RenderPipeline.lightRanges[ 2 ].X, RenderPipeline.lightRanges[ 3 ].X ) );
                pass_ew.LightRangeFar.SetValue( new Vector4( RenderPipeline.lightRanges[ 0 ].Y, RenderPipeline.lightRanges[ 1 ].Y,
                  RenderPipeline.lightRanges[ 2 ].Y, RenderPipeline.lightRanges[ 3 ].Y ) );
                pass_ew.LightVectors.SetValue( RenderPipeline.lightVectors[ translucentContext.stdLightCount - 1 ] );
                pass_ew.LightColors.SetValue( RenderPipeline.lightColors[ translucentContext.stdLightCount - 1 ] );
              }

              // The shader's world matrix is set to identity, so it adds no transform on top of
              // the skinned vertices.
              devMgr.EffectManager.Global.worldEP.SetValue( Matrix.Identity );
              // Dividing by 2^52 keeps the bits above bit 52 of the first task's sort key. For
              // example, 0x0030000000000005 gives 3. The stencil mask lookup below uses this
              // value.
              int maxLayer = (int) ( first_task.Key.longKey / 0x0010000000000000 );

              for( int i = 0; i < count; ++i )
              {
                Task task = tasks[ i ] as Task;

                // Set for each task, as the extra-light passes below change the blend.
                if( !mtl.IsColoredTransmissive )
                {
                  if( mtl.IsSubract )
                  {
                    devMgr.RenderStateManager.Apply( devMgr.EffectManager.Global.bsSubtract );
                  }
                  else if( mtl.IsAdd )
                  {
                    devMgr.RenderStateManager.Apply( devMgr.EffectManager.Global.bsAdd );
                  }
                  else
                  {
                    devMgr.RenderStateManager.Apply( devMgr.EffectManager.Global.bsTranslucent );
                  }
                }

                // 所有的设置的ID都没有变化,只改变骨骼矩阵( 也即 employ.EnableSkinBatch == false )
                if( passType == (int) Engine.Scene.Node.RenderType.DEPTH_INFO )
                {
                  // Depth-info passes set a per-task stencil reference from that task's own
                  // distance.
                  devMgr.GraphicsDevice.RenderState.ReferenceStencil = RenderPipeline.GetStencilMaskByDistance( task.Key.dist,
                    mtl.IsWaterTransmissive, maxLayer );
                }

                // Each task is skinned into the shared DefaultMBD and rebound before its draws, so
                // one task's vertices replace the previous task's.
                devMgr.SoftwareSkinMeshUploader.Upload( devMgr.DefaultMBD, mesh, bindingInfo, task.bones, boneCount );
                devMgr.SetMeshBindingData( devMgr.DefaultMBD );

                // Instance data goes through one shared one-element array, which is overwritten
                // for each task.
                if( mtl.IsUseInstanceData )
                {
                  RenderPipeline.instanceData1[ 0 ] = task.userInstanceData;
                  devMgr.EffectManager.Global.instanceDataEP.SetValue( RenderPipeline.instanceData1 );
                }

                // The transmissive draw uses its own blend state and then leaves additive blending
                // on for the main pass that follows.
                if( transmissiveEW != null )
                {
                  devMgr.RenderStateManager.Apply( devMgr.EffectManager.Global.bsTransmissive );
                  devMgr.SetEffect( transmissiveEW.effect );
                  devMgr.Draw( );
                  devMgr.RenderStateManager.Apply( devMgr.EffectManager.Global.bsAdd );
                }
                if( pass_ew != null )
                {
                  devMgr.SetEffect( pass_ew.effect );
                  devMgr.Draw( );
                }

                // 颜色pass支持扩展灯光
                if( translucentContext.extendLightCount > 0 && mtl.IsLitable )
                {
                  // 透射材质之间不可以叠加,不进入扩展灯光路径
                  if( isScreenRefractionEnabled )
                  {
                    devMgr.RenderStateManager.Apply( devMgr.EffectManager.Global.bsAdd );
                  }
                  // Each extended light is a further additive-style draw with an effect chosen by
                  // that light's code. A light with no effect is skipped. With refraction,
                  // blending is forced to additive for these draws and set back to opaque
                  // afterwards.
                  for( int j = 0; j < translucentContext.extendLightCount; ++j )
                  {
                    QG.Engine.ILight light = translucentContext.lights[ translucentContext.stdLightCount + j ];
                    Engine.Base.EffectCache.EffectWrapper extendEW = mtl.GetEffectWrapper( passType, devMgr.EffectCacheManager,
                                                                     light.GetLightCode( ), devMgr.EffectManager.Global.timeTick );
                    if( extendEW != null )
                    {
                      light.UploadParameters( devMgr );
                      devMgr.SetEffect( extendEW.effect );
                      devMgr.Draw( );
                    }
                  }
                  if( isScreenRefractionEnabled )
                  {
                    devMgr.RenderStateManager.Apply( devMgr.EffectManager.Global.bsOpaque );
                  }
                }
              }
              // The translucent case has already drawn every task, so it returns instead of
              // falling through to the shared draw loop.
              return;

            case Material2.ContextType.CT_ExtendContext:  // 扩展PASS处理
              Material2.ExtendContext extendContext = context as Material2.ExtendContext;
              // An extend pass adds only the context's light code to the base flags.
              cacheCode |= extendContext.lightCode;
              pass_ew = mtl.GetEffectWrapper( passType, devMgr.EffectCacheManager, cacheCode, devMgr.EffectManager.Global.timeTick );
              break;

            // The opaque case builds the same flag set as the translucent one, but uses a single
            // lightCount and has no transmissive pass.
            case Material2.ContextType.CT_OpaqueContext:          // 不透明光照PASS处理
              Material2.OpaqueStdLitContext opqStdLitContext = context as Material2.OpaqueStdLitContext;
              // 光照模型设置为非线性光照
              if( mtl.IsSupportLightmap && opqStdLitContext.lightmap != null )
              {
                cacheCode |= EffectCacheManager.Flags[ (int)EffectCacheManager.Flag.Lightmap ];
              }
              else if( mtl.IsSupportVertexColor && mesh.IsContainVertexColor )
              {
                cacheCode |= EffectCacheManager.Flags[ (int)EffectCacheManager.Flag.VertexColor ];
              }
              // 最多4盏动态光或者是环境光
              if( opqStdLitContext.ambientColors != null && mtl.IsSupportAmbient )
              {
                cacheCode |= EffectCacheManager.Flags[ (int)EffectCacheManager.Flag.AmbientCube ];
              }
              if( opqStdLitContext.receiveSSAO && mtl.IsSSAOEnabled )
              {
                cacheCode |= EffectCacheManager.Flags[ (int)EffectCacheManager.Flag.SSAO ];
              }
              if( mtl.IsUseInstanceData )
              {
                cacheCode |= EffectCacheManager.Flags[ (int)EffectCacheManager.Flag.InstanceData ];
              }
              // 顶点tinting方式
              if( devMgr.EffectManager.Global.windEnable && mtl.IsWindBendEnabled )
              {
                cacheCode |= EffectCacheManager.Flags[ (int)EffectCacheManager.Flag.VT_WINDBEND ];
              }
              if( opqStdLitContext.lightCount > 0 && mtl.IsLitable )
              {
                if( opqStdLitContext.receiveShadow && mtl.IsReceiveShadowEnabled )
                {
                  cacheCode |= EffectCacheManager.Flags[ (int)EffectCacheManager.Flag.Shadowmap ];
                }
                cacheCode |= EffectCacheManager.Flags[ (int)EffectCacheManager.Flag.SimpleLight ];
              }
              // no useful light info,discard object
              if( cacheCode == 0 && !mtl.IsContainEmissive && mtl.IsLitable )
              {
                // An opaque lit material with no flags and no emission contributes nothing, so the
                // whole group is dropped.
                return;
              }

              pass_ew = mtl.GetEffectWrapper( passType, devMgr.EffectCacheManager, cacheCode, devMgr.EffectManager.Global.timeTick );
              if( pass_ew == null )
              {
                // With no effect, pass_ew stays null and the draw loop below does nothing.
                break;
              }
              if( mtl.IsSupportLightmap && opqStdLitContext.lightmap != null )
              {
                pass_ew.Lightmap.SetValue( opqStdLitContext.lightmap );
                pass_ew.LightmapConstant.SetValue( devMgr.EffectManager.Global.lightmapScale );   //! 可以系统指定,也可以分物体指定
              }
              else if( opqStdLitContext.ambientColors != null && mtl.IsSupportAmbient )
              {
                com.talrerex.HurricaneXOL.Base.Math3D.ConvertAmbientCube( RenderPipeline.acs, opqStdLitContext.ambientColors );
                pass_ew.AmbientCube.SetValue( RenderPipeline.acs );
              }
              if( opqStdLitContext.lightCount > 0 && mtl.IsLitable )
              {
                pass_ew.LightNum.SetValue( opqStdLitContext.lightCount );
                for( int i = 0; i < opqStdLitContext.lightCount; ++i )
                {
                  opqStdLitContext.lights[ i ].GetLightVector( ref RenderPipeline.lightVectors[ opqStdLitContext.lightCount - 1 ][ i ] );
                  opqStdLitContext.lights[ i ].GetLightColor( ref RenderPipeline.lightColors[ opqStdLitContext.lightCount - 1 ][ i ] );
                  opqStdLitContext.lights[ i ].GetLightRange( ref RenderPipeline.lightRanges[ i ].X, ref RenderPipeline.lightRanges[ i ].Y );
                }
                pass_ew.LightRangeNear.SetValue( new Vector4( RenderPipeline.lightRanges[ 0 ].X, RenderPipeline.lightRanges[ 1 ].X,
                  RenderPipeline.lightRanges[ 2 ].X, RenderPipeline.lightRanges[ 3 ].X ) );
                pass_ew.LightRangeFar.SetValue( new Vector4( RenderPipeline.lightRanges[ 0 ].Y, RenderPipeline.lightRanges[ 1 ].Y,
                  RenderPipeline.lightRanges[ 2 ].Y, RenderPipeline.lightRanges[ 3 ].Y ) );
                pass_ew.LightVectors.SetValue( RenderPipeline.lightVectors[ opqStdLitContext.lightCount - 1 ] );
                pass_ew.LightColors.SetValue( RenderPipeline.lightColors[ opqStdLitContext.lightCount - 1 ] );
              }
              break;
            default:
              break;
          }
        }
        else 
        {
          // Passes other than colour and depth-info take only vertex colour and wind into account.
          if( mtl.IsSupportVertexColor && mesh.IsContainVertexColor )
          {
            cacheCode |= EffectCacheManager.Flags[ (int)EffectCacheManager.Flag.VertexColor ];
          }
          // 顶点tinting方式
          if( devMgr.EffectManager.Global.windEnable && mtl.IsWindBendEnabled )
          {
            cacheCode |= EffectCacheManager.Flags[ (int)EffectCacheManager.Flag.VT_WINDBEND ];
          }
          pass_ew = mtl.GetEffectWrapper( passType, devMgr.EffectCacheManager, cacheCode, devMgr.EffectManager.Global.timeTick );
        }

        // Shared draw loop for the non-translucent software cases. The effect is set once, and
        // only the skinned vertices and instance data change per task.
        if( pass_ew != null )
        {
          devMgr.EffectManager.Global.worldEP.SetValue( Matrix.Identity );
          devMgr.SetEffect( pass_ew.effect );
          int maxLayer = (int) ( first_task.Key.longKey / 0x0010000000000000 );

          for( int i = 0; i < count; ++i )
          {
            Task task = tasks[ i ] as Task;

            // Here only distortion passes get the per-task stencil reference, while the
            // translucent case sets it for depth-info passes.
            if( passType == (int)Node.RenderType.DISTORTION_ENV )
            {
              devMgr.GraphicsDevice.RenderState.ReferenceStencil = RenderPipeline.GetStencilMaskByDistance( task.Key.dist,
                mtl.IsWaterTransmissive, maxLayer );
            }
            
            devMgr.SoftwareSkinMeshUploader.Upload( devMgr.DefaultMBD, mesh, bindingInfo, task.bones, boneCount );
            devMgr.SetMeshBindingData( devMgr.DefaultMBD );

            // In this loop, instance data is uploaded only for colour passes.
            if( passType == (int) Engine.Scene.Node.RenderType.COLOR && mtl.IsUseInstanceData )
            {
              RenderPipeline.instanceData1[ 0 ] = task.userInstanceData;
              devMgr.EffectManager.Global.instanceDataEP.SetValue( RenderPipeline.instanceData1 );
            }
            devMgr.Draw( );
          }
        }
      }
      else      // HardwareSkinMesh
      {
        // Single-instance hardware path: the mesh is uploaded once, and each task sends its bones
        // as matrix columns before its draw.
        cacheCode = EffectCacheManager.Flags[ (int)EffectCacheManager.Flag.Skin ];
        if( devMgr.EffectManager.Global.fogEnable )
        {
          cacheCode |= EffectCacheManager.Flags[ (int)EffectCacheManager.Flag.Fog ];
        }

        if( passType == (int) Engine.Scene.Node.RenderType.COLOR ||
          passType == (int) Engine.Scene.Node.RenderType.DEPTH_INFO )
        {
          switch( contexttype )
          {
            case Material2.ContextType.CT_TranslucentContext:
              // transmissive effect
              Material2.TranslucentLitContext translucentContext = context as Material2.TranslucentLitContext;
              // 光照模型设置为非线性光照
              if( mtl.IsSupportLightmap && translucentContext.lightmap != null )
              {
                cacheCode |= EffectCacheManager.Flags[ (int)EffectCacheManager.Flag.Lightmap ];
              }
              else if( mtl.IsSupportVertexColor && mesh.IsContainVertexColor )
              {
                cacheCode |= EffectCacheManager.Flags[ (int)EffectCacheManager.Flag.VertexColor ];
              }
              // 最多4盏动态光或者是环境光
              if( translucentContext.ambientColors != null && mtl.IsSupportAmbient )
              {
                cacheCode |= EffectCacheManager.Flags[ (int)EffectCacheManager.Flag.AmbientCube ];
              }
              if( translucentContext.receiveSSAO && mtl.IsSSAOEnabled )
              {
                cacheCode |= EffectCacheManager.Flags[ (int)EffectCacheManager.Flag.SSAO ];
              }
              if( mtl.IsUseInstanceData )
              {
                cacheCode |= EffectCacheManager.Flags[ (int)EffectCacheManager.Flag.InstanceData ];
              }
              // 顶点tinting方式
              if( devMgr.EffectManager.Global.windEnable && mtl.IsWindBendEnabled )
              {
                cacheCode |= EffectCacheManager.Flags[ (int)EffectCacheManager.Flag.VT_WINDBEND ];
              }
              if( translucentContext.stdLightCount > 0 && mtl.IsLitable )
              {
                if( translucentContext.receiveShadow && mtl.IsReceiveShadowEnabled )
                {
                  cacheCode |= EffectCacheManager.Flags[ (int)EffectCacheManager.Flag.Shadowmap ];
                }
                cacheCode |= EffectCacheManager.Flags[ (int)EffectCacheManager.Flag.SimpleLight ];
              }
              Engine.Base.EffectCache.EffectWrapper transmissiveEW = null;
              if( mtl.IsColoredTransmissive )
              {
                transmissiveEW = mtl.GetEffectWrapper( (int) Engine.Scene.Node.RenderType.TRANSMISSIVE, devMgr.EffectCacheManager,
                  cacheCode, devMgr.EffectManager.Global.timeTick );
                // A coloured transmissive material without a TRANSMISSIVE effect skips the
                // transmissive draw.
                if( transmissiveEW != null )
                  transmissiveEW.SkinLinkNum.SetValue( linkNum );
              }
              // Same test as in the software path, but "no extra flags" now means the code still
              // equals the Skin flag alone.
              if( cacheCode != EffectCacheManager.Flags[ (int)EffectCacheManager.Flag.Skin ] || mtl.IsContainEmissive ||
                  !mtl.IsColoredTransmissive || isScreenRefractionEnabled )
              {
                pass_ew = mtl.GetEffectWrapper( passType, devMgr.EffectCacheManager,
                                                isScreenRefractionEnabled ? cacheCode | EffectCacheManager.Flags[ (int)EffectCacheManager.Flag.ScreenRefraction ] : cacheCode,
                                                devMgr.EffectManager.Global.timeTick );
                if( pass_ew == null )
                {
                  return;
                }
                // The link count (1 to 4) tells the effect how many bone influences to read per
                // vertex.
                pass_ew.SkinLinkNum.SetValue( linkNum );
              }
              if( mtl.IsSupportLightmap && translucentContext.lightmap != null )
              {
                pass_ew.Lightmap.SetValue( translucentContext.lightmap );
                pass_ew.LightmapConstant.SetValue( devMgr.EffectManager.Global.lightmapScale );    //! 可以系统指定,也可以分物体指定
              }
              else if( translucentContext.ambientColors != null && mtl.IsSupportAmbient )
              {
                com.talrerex.HurricaneXOL.Base.Math3D.ConvertAmbientCube( RenderPipeline.acs, translucentContext.ambientColors );
                pass_ew.AmbientCube.SetValue( RenderPipeline.acs );
              }
              if( translucentContext.stdLightCount > 0 && mtl.IsLitable )
              {
                pass_ew.LightNum.SetValue( translucentContext.stdLightCount );
                for( int i = 0; i < translucentContext.stdLightCount; ++i )
                {
                  translucentContext.lights[ i ].GetLightVector( ref RenderPipeline.lightVectors[ translucentContext.stdLightCount - 1 ][ i ] );
                  translucentContext.lights[ i ].GetLightColor( ref RenderPipeline.lightColors[ translucentContext.stdLightCount - 1 ][ i ] );
                  translucentContext.lights[ i ].GetLightRange( ref RenderPipeline.lightRanges[ i ].X, ref RenderPipeline.lightRanges[ i ].Y );
                }
                pass_ew.LightRangeNear.SetValue( new Vector4( RenderPipeline.lightRanges[ 0 ].X, RenderPipeline.lightRanges[ 1 ].X,
                  RenderPipeline.lightRanges[ 2 ].X, RenderPipeline.lightRanges[ 3 ].X ) );
                pass_ew.LightRangeFar.SetValue( new Vector4( RenderPipeline.lightRanges[ 0 ].Y, RenderPipeline.lightRanges[ 1 ].Y,
                  RenderPipeline.lightRanges[ 2 ].Y, RenderPipeline.lightRanges[ 3 ].Y ) );
                pass_ew.LightVectors.SetValue( RenderPipeline.lightVectors[ translucentContext.stdLightCount - 1 ] );
                pass_ew.LightColors.SetValue( RenderPipeline.lightColors[ translucentContext.stdLightCount - 1 ] );
              }

              // The mesh is uploaded once for the whole group, because only the bone matrices
              // differ between tasks.
              devMgr.HardwareSkinMeshUploader.Upload( devMgr.DefaultMBD, mesh, bindingInfo );
              devMgr.SetMeshBindingData( devMgr.DefaultMBD );
              // The starting value is replaced only when a mask case runs. The restore step below
              // runs only for masked materials.
              CompareFunction oldDepthFunction = CompareFunction.Never;
              int maxLayer = (int) ( first_task.Key.longKey / 0x0010000000000000 );

              // cached_bones数据总是加载到相同的位置（无重叠），因此可以简单的利用迭代器进行访问
              for( int i = 0; i < count; ++i )
              {
                Task task = tasks[ i ] as Task;

                if( passType == (int) Node.RenderType.DEPTH_INFO )
                {
                  devMgr.GraphicsDevice.RenderState.ReferenceStencil = RenderPipeline.GetStencilMaskByDistance( task.Key.dist,
                    mtl.IsWaterTransmissive, maxLayer );
                }

                // Combines each task bone with the binding's inverse indices and writes three
                // column arrays, which overwrite the previous task's values.
                mesh.SkinCalculator.ApplyInvMatrix( _matrixCol0, _matrixCol1, _matrixCol2, task.bones, boneCount, bindingInfo.inverseIndices );
                // Records whether the arrays were already set through some wrapper in this task.
                // Later wrappers skip setting them, so this step assumes the effects share these
                // parameters.
                bool applyArray = false;

                if( mtl.IsUseInstanceData )
                {
                  RenderPipeline.instanceData1[ 0 ] = task.userInstanceData;
                  devMgr.EffectManager.Global.instanceDataEP.SetValue( RenderPipeline.instanceData1 );
                }

                // 透射pass处理
                if( transmissiveEW != null )
                {
                  transmissiveEW.MatrixArrayCol0.SetValue( _matrixCol0 );
                  transmissiveEW.MatrixArrayCol1.SetValue( _matrixCol1 );
                  transmissiveEW.MatrixArrayCol2.SetValue( _matrixCol2 );
                  applyArray = true;
                  devMgr.RenderStateManager.Apply( devMgr.EffectManager.Global.bsTransmissive );
                  devMgr.SetEffect( transmissiveEW.effect );
                  devMgr.Draw( );
                  devMgr.RenderStateManager.Apply( devMgr.EffectManager.Global.bsAdd );
                }

                // bi-directional support ( 解决远近视角问题 )
                if( pass_ew != null )
                {
                  if( !applyArray )
                  {
                    pass_ew.MatrixArrayCol0.SetValue( _matrixCol0 );
                    pass_ew.MatrixArrayCol1.SetValue( _matrixCol1 );
                    pass_ew.MatrixArrayCol2.SetValue( _matrixCol2 );
                    applyArray = true;
                  }
                  devMgr.SetEffect( pass_ew.effect );
                }

                // The two special masks pair a depth test with a stencil test on the 0x80 bit. The
                // first writes that bit where depth is equal. The second draws only where depth is
                // greater and the stored bit differs.
                switch( mtl.Mask )
                {
                  case Material2.SpecialMask.DepthEqualStencilMark:
                    oldDepthFunction = devMgr.GraphicsDevice.RenderState.DepthBufferFunction;
                    devMgr.GraphicsDevice.RenderState.DepthBufferFunction = CompareFunction.Equal;
                    devMgr.GraphicsDevice.RenderState.StencilEnable = true;
                    devMgr.GraphicsDevice.RenderState.StencilFunction = CompareFunction.Always;
                    devMgr.GraphicsDevice.RenderState.StencilPass = StencilOperation.Replace;
                    devMgr.GraphicsDevice.RenderState.StencilDepthBufferFail = StencilOperation.Keep;
                    devMgr.GraphicsDevice.RenderState.StencilFail = StencilOperation.Keep;
                    devMgr.GraphicsDevice.RenderState.StencilMask = 0x080;
                    devMgr.GraphicsDevice.RenderState.StencilWriteMask = 0x080;
                    devMgr.GraphicsDevice.RenderState.ReferenceStencil = 0x080;
                    break;
                  case Material2.SpecialMask.DepthGreaterStencilNotEqual:
                    oldDepthFunction = devMgr.GraphicsDevice.RenderState.DepthBufferFunction;
                    devMgr.GraphicsDevice.RenderState.DepthBufferFunction = CompareFunction.Greater;
                    devMgr.GraphicsDevice.RenderState.StencilEnable = true;
                    devMgr.GraphicsDevice.RenderState.StencilFunction = CompareFunction.NotEqual;
                    devMgr.GraphicsDevice.RenderState.StencilPass = StencilOperation.Keep;
                    devMgr.GraphicsDevice.RenderState.StencilDepthBufferFail = StencilOperation.Keep;
                    devMgr.GraphicsDevice.RenderState.StencilFail = StencilOperation.Keep;
                    devMgr.GraphicsDevice.RenderState.StencilMask = 0x080;
                    devMgr.GraphicsDevice.RenderState.StencilWriteMask = 0x080;
                    devMgr.GraphicsDevice.RenderState.ReferenceStencil = 0x080;
                    break;
                  case Material2.SpecialMask.None:
                  default:
                    break;
                }

                if( !mtl.IsColoredTransmissive )
                {
                  // A stencil-marking material is drawn with the blend state bsNone instead of its
                  // usual translucent blend.
                  if( mtl.Mask == Material2.SpecialMask.DepthEqualStencilMark )
                  {
                    devMgr.RenderStateManager.Apply( devMgr.EffectManager.Global.bsNone );
                  }
                  else if( mtl.IsSubract )
                  {
                    devMgr.RenderStateManager.Apply( devMgr.EffectManager.Global.bsSubtract );
                  }
                  else if( mtl.IsAdd )
                  {
                    devMgr.RenderStateManager.Apply( devMgr.EffectManager.Global.bsAdd );
                  }
                  else
                  {
                    devMgr.RenderStateManager.Apply( devMgr.EffectManager.Global.bsTranslucent );
                  }
                }
                
                if( pass_ew != null )
                {
                  devMgr.Draw( );
                }

                // EXTEND Pass
                if( translucentContext.extendLightCount > 0 && mtl.IsLitable )
                {
                  if( isScreenRefractionEnabled )
                  {
                    devMgr.RenderStateManager.Apply( devMgr.EffectManager.Global.bsAdd );
                  }
                  for( int j = 0; j < translucentContext.extendLightCount; ++j )
                  {
                    QG.Engine.ILight light = translucentContext.lights[ translucentContext.stdLightCount + j ];
                    Engine.Base.EffectCache.EffectWrapper extendEW = mtl.GetEffectWrapper( passType, devMgr.EffectCacheManager,
                                                                     light.GetLightCode( ), devMgr.EffectManager.Global.timeTick );
                    if( extendEW != null )
                    {
                      if( !applyArray )
                      {
                        extendEW.MatrixArrayCol0.SetValue( _matrixCol0 );
                        extendEW.MatrixArrayCol1.SetValue( _matrixCol1 );
                        extendEW.MatrixArrayCol2.SetValue( _matrixCol2 );
                        applyArray = true;
                      }
                      extendEW.SkinLinkNum.SetValue( linkNum );
                      light.UploadParameters( devMgr );
                      devMgr.SetEffect( extendEW.effect );
                      devMgr.Draw( );
                    }
                  }
                  if( isScreenRefractionEnabled )       // depend on transmissive is not colored
                  {
                    devMgr.RenderStateManager.Apply( devMgr.EffectManager.Global.bsOpaque );
                  }
                }

                // recover rendering originalstates
                if( mtl.Mask != 0 )
                {
                  devMgr.GraphicsDevice.RenderState.DepthBufferFunction = oldDepthFunction;
                  devMgr.GraphicsDevice.RenderState.StencilEnable = false;
                }
              }
              return;

            case Material2.ContextType.CT_ExtendContext:
              Material2.ExtendContext extendContext = context as Material2.ExtendContext;
              cacheCode |= extendContext.lightCode;
              pass_ew = mtl.GetEffectWrapper( passType, devMgr.EffectCacheManager, cacheCode, devMgr.EffectManager.Global.timeTick );
              break;

            case Material2.ContextType.CT_OpaqueContext:
              Material2.OpaqueStdLitContext opqStdLitContext = context as Material2.OpaqueStdLitContext;
              // 光照模型设置为非线性光照
              if( mtl.IsSupportLightmap && opqStdLitContext.lightmap != null )
              {
                cacheCode |= EffectCacheManager.Flags[ (int)EffectCacheManager.Flag.Lightmap ];
              }
              else if( mtl.IsSupportVertexColor && mesh.IsContainVertexColor )
              {
                cacheCode |= EffectCacheManager.Flags[ (int)EffectCacheManager.Flag.VertexColor ];
              }
              // 最多4盏动态光或者是环境光
              if( opqStdLitContext.ambientColors != null && mtl.IsSupportAmbient )
              {
                cacheCode |= EffectCacheManager.Flags[ (int)EffectCacheManager.Flag.AmbientCube ];
              }
              if( opqStdLitContext.receiveSSAO && mtl.IsSSAOEnabled )
              {
                cacheCode |= EffectCacheManager.Flags[ (int)EffectCacheManager.Flag.SSAO ];
              }
              if( mtl.IsUseInstanceData )
              {
                cacheCode |= EffectCacheManager.Flags[ (int)EffectCacheManager.Flag.InstanceData ];
              }
              // 顶点tinting方式
              if( devMgr.EffectManager.Global.windEnable && mtl.IsWindBendEnabled )
              {
                cacheCode |= EffectCacheManager.Flags[ (int)EffectCacheManager.Flag.VT_WINDBEND ];
              }
              if( opqStdLitContext.lightCount > 0 && mtl.IsLitable )
              {
                if( opqStdLitContext.receiveShadow && mtl.IsReceiveShadowEnabled )
                {
                  cacheCode |= EffectCacheManager.Flags[ (int)EffectCacheManager.Flag.Shadowmap ];
                }
                cacheCode |= EffectCacheManager.Flags[ (int)EffectCacheManager.Flag.SimpleLight ];
              }
              // no useful light info,discard object
              if( cacheCode == EffectCacheManager.Flags[ (int)EffectCacheManager.Flag.Skin ] && !mtl.IsContainEmissive && mtl.IsLitable )
              {
                return;
              }

              pass_ew = mtl.GetEffectWrapper( passType, devMgr.EffectCacheManager, cacheCode, devMgr.EffectManager.Global.timeTick );
              if( pass_ew == null )
              {
                break;
              }
              if( mtl.IsSupportLightmap && opqStdLitContext.lightmap != null )
              {
                pass_ew.Lightmap.SetValue( opqStdLitContext.lightmap );
                pass_ew.LightmapConstant.SetValue( devMgr.EffectManager.Global.lightmapScale );   //! 可以系统指定,也可以分物体指定
              }
              else if( opqStdLitContext.ambientColors != null && mtl.IsSupportAmbient )
              {
                com.talrerex.HurricaneXOL.Base.Math3D.ConvertAmbientCube( RenderPipeline.acs, opqStdLitContext.ambientColors );
                pass_ew.AmbientCube.SetValue( RenderPipeline.acs );
              }
              if( opqStdLitContext.lightCount > 0 && mtl.IsLitable )
              {
                pass_ew.LightNum.SetValue( opqStdLitContext.lightCount );
                for( int i = 0; i < opqStdLitContext.lightCount; ++i )
                {
                  opqStdLitContext.lights[ i ].GetLightVector( ref RenderPipeline.lightVectors[ opqStdLitContext.lightCount - 1 ][ i ] );
                  opqStdLitContext.lights[ i ].GetLightColor( ref RenderPipeline.lightColors[ opqStdLitContext.lightCount - 1 ][ i ] );
                  opqStdLitContext.lights[ i ].GetLightRange( ref RenderPipeline.lightRanges[ i ].X, ref RenderPipeline.lightRanges[ i ].Y );
                }
                pass_ew.LightRangeNear.SetValue( new Vector4( RenderPipeline.lightRanges[ 0 ].X, RenderPipeline.lightRanges[ 1 ].X,
                  RenderPipeline.lightRanges[ 2 ].X, RenderPipeline.lightRanges[ 3 ].X ) );
                pass_ew.LightRangeFar.SetValue( new Vector4( RenderPipeline.lightRanges[ 0 ].Y, RenderPipeline.lightRanges[ 1 ].Y,
                  RenderPipeline.lightRanges[ 2 ].Y, RenderPipeline.lightRanges[ 3 ].Y ) );
                pass_ew.LightVectors.SetValue( RenderPipeline.lightVectors[ opqStdLitContext.lightCount - 1 ] );
                pass_ew.LightColors.SetValue( RenderPipeline.lightColors[ opqStdLitContext.lightCount - 1 ] );
              }
              break;
            default:
              break;
          }
        }
        else
        {
          if( mtl.IsSupportVertexColor && mesh.IsContainVertexColor )
          {
            cacheCode |= EffectCacheManager.Flags[ (int)EffectCacheManager.Flag.VertexColor ];
          }
          // 顶点tinting方式
          if( devMgr.EffectManager.Global.windEnable && mtl.IsWindBendEnabled )
          {
            cacheCode |= EffectCacheManager.Flags[ (int)EffectCacheManager.Flag.VT_WINDBEND ];
          }
          pass_ew = mtl.GetEffectWrapper( passType, devMgr.EffectCacheManager, cacheCode, devMgr.EffectManager.Global.timeTick );
        }

        if( pass_ew != null )
        {
          // Generic hardware loop: the effect and mesh are set once, and each task then uploads
          // its bone columns and draws.
          pass_ew.SkinLinkNum.SetValue( linkNum );
          devMgr.SetEffect( pass_ew.effect );
          devMgr.HardwareSkinMeshUploader.Upload( devMgr.DefaultMBD, mesh, bindingInfo );
          devMgr.SetMeshBindingData( devMgr.DefaultMBD );
          int maxLayer = (int) ( first_task.Key.longKey / 0x0010000000000000 );

          for( int i = 0; i < count; ++i )
          {
            Task task = tasks[ i ] as Task;

            if( passType == (int) Engine.Scene.Node.RenderType.DISTORTION_ENV )
            {
              devMgr.GraphicsDevice.RenderState.ReferenceStencil = RenderPipeline.GetStencilMaskByDistance( task.Key.dist,
                mtl.IsWaterTransmissive, maxLayer );
            }

            // The columns are rebuilt and re-sent for every task, since all tasks share one bone
            // slot range.
            mesh.SkinCalculator.ApplyInvMatrix( _matrixCol0, _matrixCol1, _matrixCol2, task.bones, boneCount, bindingInfo.inverseIndices );
            pass_ew.MatrixArrayCol0.SetValue( _matrixCol0 );
            pass_ew.MatrixArrayCol1.SetValue( _matrixCol1 );
            pass_ew.MatrixArrayCol2.SetValue( _matrixCol2 );

            if( passType == (int) Engine.Scene.Node.RenderType.COLOR && mtl.IsUseInstanceData )
            {
              RenderPipeline.instanceData1[ 0 ] = task.userInstanceData;
              devMgr.EffectManager.Global.instanceDataEP.SetValue( RenderPipeline.instanceData1 );
            }
            devMgr.Draw( );
          }
        }
      }
    }

    else
    {
      #region 申请统一骨骼批处理的动态顶点流数据
      // 对索引、顶点数据以及附加的顶点数据流,从相应的管理器分配或者生成必要的数据,两个原因
      // 1.区分不同动画状态下骨骼动画批处理的临时数据 
      // 2.分离顶点动画、软件蒙皮和硬件蒙皮缓冲区,避免和VertexTinting的顶点数据竞争同一显存缓冲区
      // 批处理动态顶点数据缓冲区的申请管理 (顶点动画的批处理详见Scene.RenderQueue)
      // 首先检查是否有，如果没有则创建，然后对比请求和原始是否匹配，如果匹配则直接用，否则需要更新再用( 创建单独的软件蒙皮批处理参数缓存 )
      SkinInstanceCacheUnit classdata = null;
      // Looks up this binding's batch unit and creates one on first use. Its own mesh binding
      // keeps batched data apart from DefaultMBD.
      if( !_skinInstanceCache.Find( bindingInfo.GetUniqueID( ), ref classdata ) )
      {
        // 加入查询统管理器,这里和顶点动画的类型管理器不同, 顶点动画的缓冲由mesh管理而索引由渲染管理器管理,
        classdata = new SkinInstanceCacheUnit( ); //索引
        classdata.mbd = new DeviceManager.MeshBindingData( );

        classdata.meshPrimtiveNum = mesh.PrimitiveNum;

        _skinInstanceCache.Add( bindingInfo.GetUniqueID( ), classdata );
        classdata.boneCount = boneCount;
      }
      else
      {
        // A binding is expected to keep the bone count it had when its unit was first created.
        // Only debug builds check this.
        System.Diagnostics.Debug.Assert( classdata.boneCount == boneCount );
      }

      // Uploads the batched mesh data into the unit's binding, sized for maxBoneBatchCount
      // instances of boneCount bones.
      devMgr.HardwareSkinMeshBatchUploader.Upload( classdata.mbd, mesh, bindingInfo, maxBoneBatchCount, boneCount, classdata.GetUniqueID( ), false );
      devMgr.SetMeshBindingData( classdata.mbd );
      // remainEntry counts the tasks still to draw, and startOffset is the index of the next
      // batch's first task.
      int remainEntry = count;
      int startOffset = 0;
      #endregion

      // 首先分批次计算并且分别批处理骨骼绘制数据
      cacheCode = EffectCacheManager.Flags[ (int)EffectCacheManager.Flag.Skin ];
      // 大气处理
      if( devMgr.EffectManager.Global.fogEnable )
      {
        cacheCode |= EffectCacheManager.Flags[ (int)EffectCacheManager.Flag.Fog ];
      }

      // Coloured transmissive materials are not expected here. Only debug builds check this, and
      // this path has no transmissive draw.
      System.Diagnostics.Debug.Assert( !mtl.IsColoredTransmissive );

      // Only colour passes read the lighting context. Depth and other passes use vertex colour and
      // wind flags only.
      if( passType == (int) Engine.Scene.Node.RenderType.COLOR )
      {
        switch( contexttype )
        {
          case Material2.ContextType.CT_ExtendContext:
            {
              Material2.ExtendContext extendContext = context as Material2.ExtendContext;
              cacheCode |= extendContext.lightCode;
            }
            break;
          case Material2.ContextType.CT_OpaqueContext:
            Material2.OpaqueStdLitContext opqStdLitContext = context as Material2.OpaqueStdLitContext;
            // 光照模型设置为非线性光照
            if( mtl.IsSupportLightmap && opqStdLitContext.lightmap != null )
            {
              cacheCode |= EffectCacheManager.Flags[ (int)EffectCacheManager.Flag.Lightmap ];
            }
            else if( mtl.IsSupportVertexColor && mesh.IsContainVertexColor )
            {
              cacheCode |= EffectCacheManager.Flags[ (int)EffectCacheManager.Flag.VertexColor ];
            }
            // 最多4盏动态光或者是环境光
            if( opqStdLitContext.ambientColors != null && mtl.IsSupportAmbient )
            {
              cacheCode |= EffectCacheManager.Flags[ (int)EffectCacheManager.Flag.AmbientCube ];
            }
            if( opqStdLitContext.receiveSSAO && mtl.IsSSAOEnabled )
            {
              cacheCode |= EffectCacheManager.Flags[ (int)EffectCacheManager.Flag.SSAO ];
            }
            if( mtl.IsUseInstanceData )
            {
              cacheCode |= EffectCacheManager.Flags[ (int)EffectCacheManager.Flag.InstanceData ];
            }
            // 顶点tinting方式
            if( devMgr.EffectManager.Global.windEnable && mtl.IsWindBendEnabled )
            {
              cacheCode |= EffectCacheManager.Flags[ (int)EffectCacheManager.Flag.VT_WINDBEND ];
            }
            if( opqStdLitContext.lightCount > 0 && mtl.IsLitable )
            {
              if( opqStdLitContext.receiveShadow && mtl.IsReceiveShadowEnabled )
              {
                cacheCode |= EffectCacheManager.Flags[ (int)EffectCacheManager.Flag.Shadowmap ];
              }
              cacheCode |= EffectCacheManager.Flags[ (int)EffectCacheManager.Flag.SimpleLight ];
            }
            // no useful light info,discard object
            if( cacheCode == EffectCacheManager.Flags[ (int)EffectCacheManager.Flag.Skin ] && !mtl.IsContainEmissive && mtl.IsLitable )
            {
              // As in the single-instance path, a lit opaque material with nothing but the Skin
              // flag is dropped before any draw.
              return;
            }
            break;
          case Material2.ContextType.CT_TranslucentContext:
            Material2.TranslucentLitContext tsStdLitContext = context as Material2.TranslucentLitContext;
            // 光照模型设置为非线性光照
            if( mtl.IsSupportLightmap && tsStdLitContext.lightmap != null )
            {
              cacheCode |= EffectCacheManager.Flags[ (int)EffectCacheManager.Flag.Lightmap ];
            }
            else if( mtl.IsSupportVertexColor && mesh.IsContainVertexColor )
            {
              cacheCode |= EffectCacheManager.Flags[ (int)EffectCacheManager.Flag.VertexColor ];
            }
            // 最多4盏动态光或者是环境光
            if( tsStdLitContext.ambientColors != null && mtl.IsSupportAmbient )
            {
              cacheCode |= EffectCacheManager.Flags[ (int)EffectCacheManager.Flag.AmbientCube ];
            }
            if( tsStdLitContext.receiveSSAO && mtl.IsSSAOEnabled )
            {
              cacheCode |= EffectCacheManager.Flags[ (int)EffectCacheManager.Flag.SSAO ];
            }
            if( mtl.IsUseInstanceData )
            {
              cacheCode |= EffectCacheManager.Flags[ (int)EffectCacheManager.Flag.InstanceData ];
            }
            // 顶点tinting方式
            if( devMgr.EffectManager.Global.windEnable && mtl.IsWindBendEnabled )
            {
              cacheCode |= EffectCacheManager.Flags[ (int)EffectCacheManager.Flag.VT_WINDBEND ];
            }
            if( tsStdLitContext.stdLightCount > 0 && mtl.IsLitable )
            {
              if( tsStdLitContext.receiveShadow && mtl.IsReceiveShadowEnabled )
              {
                cacheCode |= EffectCacheManager.Flags[ (int)EffectCacheManager.Flag.Shadowmap ];
              }
              cacheCode |= EffectCacheManager.Flags[ (int)EffectCacheManager.Flag.SimpleLight ];
            }
            break;
        }
      }
      else
      {
        if( mtl.IsSupportVertexColor && mesh.IsContainVertexColor )
        {
          cacheCode |= EffectCacheManager.Flags[ (int)EffectCacheManager.Flag.VertexColor ];
        }
        // 顶点tinting方式
        if( devMgr.EffectManager.Global.windEnable && mtl.IsWindBendEnabled )
        {
          cacheCode |= EffectCacheManager.Flags[ (int)EffectCacheManager.Flag.VT_WINDBEND ];
        }
      }
      pass_ew = mtl.GetEffectWrapper( passType, devMgr.EffectCacheManager,
                                      isScreenRefractionEnabled ? cacheCode | EffectCacheManager.Flags[ (int)EffectCacheManager.Flag.ScreenRefraction ] : cacheCode,
                                      devMgr.EffectManager.Global.timeTick );
      // Returning here leaves the global skin-batch switch as it was, and the unit's binding has
      // already been uploaded.
      if( pass_ew == null )
      {
        return;
      }

      // cache  now active
      devMgr.EffectManager.Global.EnableSkinBatch = true;
      // 硬件蒙皮的设置流程的优化不能保证通用的batch算法,由于最多四个骨骼idx,这里只能硬编码申请宏定义
      pass_ew.SkinLinkNum.SetValue( linkNum );
      // The lighting parameters are set once for the whole group, because every batch shares the
      // first task's context.
      if( passType == (int) Engine.Scene.Node.RenderType.COLOR )
      {
        switch( contexttype )
        {
          case Material2.ContextType.CT_OpaqueContext:
            Material2.OpaqueStdLitContext opqStdLitContext = context as Material2.OpaqueStdLitContext;
            // 光照模型设置为非线性光照
            if( mtl.IsSupportLightmap && opqStdLitContext.lightmap != null )
            {
              pass_ew.Lightmap.SetValue( opqStdLitContext.lightmap );
              pass_ew.LightmapConstant.SetValue( devMgr.EffectManager.Global.lightmapScale );   //! 可以系统指定,也可以分物体指定
            }
            else if( opqStdLitContext.ambientColors != null && mtl.IsSupportAmbient )
            {
              com.talrerex.HurricaneXOL.Base.Math3D.ConvertAmbientCube( RenderPipeline.acs, opqStdLitContext.ambientColors );
              pass_ew.AmbientCube.SetValue( RenderPipeline.acs );
            }
            if( opqStdLitContext.lightCount > 0 && mtl.IsLitable )
            {
              pass_ew.LightNum.SetValue( opqStdLitContext.lightCount );
              for( int i = 0; i < opqStdLitContext.lightCount; ++i )
              {
                opqStdLitContext.lights[ i ].GetLightVector( ref RenderPipeline.lightVectors[ opqStdLitContext.lightCount - 1 ][ i ] );
                opqStdLitContext.lights[ i ].GetLightColor( ref RenderPipeline.lightColors[ opqStdLitContext.lightCount - 1 ][ i ] );
                opqStdLitContext.lights[ i ].GetLightRange( ref RenderPipeline.lightRanges[ i ].X, ref RenderPipeline.lightRanges[ i ].Y );
              }
              pass_ew.LightRangeNear.SetValue( new Vector4( RenderPipeline.lightRanges[ 0 ].X, RenderPipeline.lightRanges[ 1 ].X,
                RenderPipeline.lightRanges[ 2 ].X, RenderPipeline.lightRanges[ 3 ].X ) );
              pass_ew.LightRangeFar.SetValue( new Vector4( RenderPipeline.lightRanges[ 0 ].Y, RenderPipeline.lightRanges[ 1 ].Y,
                RenderPipeline.lightRanges[ 2 ].Y, RenderPipeline.lightRanges[ 3 ].Y ) );
              pass_ew.LightVectors.SetValue( RenderPipeline.lightVectors[ opqStdLitContext.lightCount - 1 ] );
              pass_ew.LightColors.SetValue( RenderPipeline.lightColors[ opqStdLitContext.lightCount - 1 ] );
            }
            break;
          case Material2.ContextType.CT_TranslucentContext:
            Material2.TranslucentLitContext tsStdLitContext = context as Material2.TranslucentLitContext;
            // 光照模型设置为非线性光照
            if( mtl.IsSupportLightmap && tsStdLitContext.lightmap != null )
            {
              pass_ew.Lightmap.SetValue( tsStdLitContext.lightmap );
              pass_ew.LightmapConstant.SetValue( devMgr.EffectManager.Global.lightmapScale );   //! 可以系统指定,也可以分物体指定
            }
            else if( tsStdLitContext.ambientColors != null && mtl.IsSupportAmbient )
            {
              com.talrerex.HurricaneXOL.Base.Math3D.ConvertAmbientCube( RenderPipeline.acs, tsStdLitContext.ambientColors );
              pass_ew.AmbientCube.SetValue( RenderPipeline.acs );
            }
            if( tsStdLitContext.stdLightCount > 0 && mtl.IsLitable )
            {
              pass_ew.LightNum.SetValue( tsStdLitContext.stdLightCount );
              for( int i = 0; i < tsStdLitContext.stdLightCount; ++i )
              {
                tsStdLitContext.lights[ i ].GetLightVector( ref RenderPipeline.lightVectors[ tsStdLitContext.stdLightCount - 1 ][ i ] );
                tsStdLitContext.lights[ i ].GetLightColor( ref RenderPipeline.lightColors[ tsStdLitContext.stdLightCount - 1 ][ i ] );
                tsStdLitContext.lights[ i ].GetLightRange( ref RenderPipeline.lightRanges[ i ].X, ref RenderPipeline.lightRanges[ i ].Y );
              }
              pass_ew.LightRangeNear.SetValue( new Vector4( RenderPipeline.lightRanges[ 0 ].X, RenderPipeline.lightRanges[ 1 ].X,
                RenderPipeline.lightRanges[ 2 ].X, RenderPipeline.lightRanges[ 3 ].X ) );
              pass_ew.LightRangeFar.SetValue( new Vector4( RenderPipeline.lightRanges[ 0 ].Y, RenderPipeline.lightRanges[ 1 ].Y,
                RenderPipeline.lightRanges[ 2 ].Y, RenderPipeline.lightRanges[ 3 ].Y ) );
              pass_ew.LightVectors.SetValue( RenderPipeline.lightVectors[ tsStdLitContext.stdLightCount - 1 ] );
              pass_ew.LightColors.SetValue( RenderPipeline.lightColors[ tsStdLitContext.stdLightCount - 1 ] );
            }
            break;
        }
      }
      // The effect is bound once. The loop below changes only its matrix arrays and instance data
      // between draws.
      devMgr.SetEffect( pass_ew.effect );
      // Blend state is applied only for translucent colour passes. Other passes keep the current
      // state.
      if( passType == (int) Engine.Scene.Node.RenderType.COLOR && contexttype == Material2.ContextType.CT_TranslucentContext )
      {
        if( mtl.IsSubract )
        {
          devMgr.RenderStateManager.Apply( devMgr.EffectManager.Global.bsSubtract );
        }
        else if( mtl.IsAdd )
        {
          devMgr.RenderStateManager.Apply( devMgr.EffectManager.Global.bsAdd );
        }
        else
        {
          devMgr.RenderStateManager.Apply( devMgr.EffectManager.Global.bsTranslucent );
        }
      }

      // Draws the group in chunks. With 10 tasks and a cap of 4, the chunks hold 4, 4 and 2 tasks.
      while( remainEntry > 0 )
      {
        // The slot bucket is chosen for each chunk, since a short last chunk needs fewer bone
        // slots.
        int currentBatchCount = System.Math.Min( remainEntry, maxBoneBatchCount );

        // Calculate current batch bones
        // 代码位置：软件模拟整体静态矩阵
        PrepareTempMatrix( boneCount * currentBatchCount );

        // Each task's bones go into their own run of slots. With 18 bones, task k starts at slot
        // 18 * k.
        int batchCacheBoneOffset = 0;
        for( int batchOffset = 0; batchOffset < currentBatchCount; ++batchOffset )
        {
          Task task = tasks[ batchOffset + startOffset ] as Task;

          mesh.SkinCalculator.ApplyInvMatrix( _matrixCol0, _matrixCol1, _matrixCol2, batchCacheBoneOffset, task.bones, boneCount, bindingInfo.inverseIndices );
          batchCacheBoneOffset += boneCount;
          if( mtl.IsUseInstanceData )
          {
            // Instance-data slot k belongs to task k of the chunk. Slots beyond the chunk size
            // keep values from an earlier chunk.
            _matrixCol3[ batchOffset ] = task.userInstanceData;
          }
        }

        pass_ew.MatrixArrayCol0.SetValue( _matrixCol0 );
        pass_ew.MatrixArrayCol1.SetValue( _matrixCol1 );
        pass_ew.MatrixArrayCol2.SetValue( _matrixCol2 );

        if( ( passType == (int)Engine.Scene.Node.RenderType.COLOR || 
              passType == (int)Engine.Scene.Node.RenderType.DEPTH_INFO ) && mtl.IsUseInstanceData )
        {
          devMgr.EffectManager.Global.instanceDataEP.SetValue( _matrixCol3 );
        }

        // 更新rdb自动生成的影子矩阵,这里使用mesh类
        classdata.mbd.vertsNum = mesh.VertsNum * currentBatchCount;
        // Vertex and primitive counts are scaled to the chunk size. A chunk of 2 tasks draws twice
        // the single-instance counts.
        classdata.mbd.primitiveNum = classdata.meshPrimtiveNum * currentBatchCount;

        devMgr.SetMeshBindingData( classdata.mbd );
        devMgr.Draw( );
        // Advancing both counters moves the next chunk onto the first task not yet drawn.
        remainEntry -= currentBatchCount;
        startOffset += currentBatchCount;
      }
    }
  }

  /// <summary>
  /// Points the three column fields at RenderPipeline's shared arrays for the bucket that holds
  /// count bones. Callers must keep count between 1 and 72.
  /// </summary>
  private void PrepareTempMatrix( int count )
  {
    System.Diagnostics.Debug.Assert( count <= BONE_INSTANCE_SLOT && count > 0 );
    // Buckets go in steps of 8 bones: counts 1 to 8 use bucket 0, 9 to 16 use bucket 1, and 72
    // uses bucket 8.
    int curBatchCol3Index = ( count - 1 ) / 8;
    _matrixCol0 = RenderPipeline.skinInstances[ curBatchCol3Index ].boneArray0;
    _matrixCol1 = RenderPipeline.skinInstances[ curBatchCol3Index ].boneArray1;
    _matrixCol2 = RenderPipeline.skinInstances[ curBatchCol3Index ].boneArray2;
  }

  /// <summary>
  /// Hands out a pooled task initialized with the given data. The returned object is reused after
  /// ClearTaskCache, so callers must not keep it past that call.
  /// </summary>
  public RenderTask NewTask( Material2 mtl, float dist, int sortLayer, int renderPassType, Matrix[] bones, ISkinMesh mesh, BindingInfo bindingInfo,
           Vector4 userInstanceData, Material2.ContextType contextType, Material2.ContextBase context )
  {
    // 每帧清除taskCache里面的所有busyTask,所以taskOffset为总是从第一个开始分配，除非taskCache不足,需要动态扩展
    if( _taskOffset >= _taskCache.Length )
    {
      // When the pool is full it doubles, for example from 16 to 32 slots. Existing tasks are kept
      // at the same indices.
      Task[ ] tasks = new Task[ _taskCache.Length * 2 ];
      _taskCache.CopyTo( tasks, 0 );
      _taskCache = tasks;
    }

    // Task objects are created lazily and then kept in the pool, so slots that have been used once
    // are reused without allocation.
    if( _taskCache[ _taskOffset ] == null )
    {
      _taskCache[ _taskOffset ] = new Task( );
    }
    _taskCache[ _taskOffset ].Init( mtl, dist, sortLayer, renderPassType, bones, mesh, bindingInfo, userInstanceData, contextType, context );
    ++_taskOffset;

    return _taskCache[ _taskOffset - 1 ];
  }

  /// <summary>
  /// Clears only the tasks handed out since the last reset and sets the offset back to 0, so
  /// NewTask starts again from slot 0.
  /// </summary>
  public void ClearTaskCache( )
  {
    for( int i = 0; i < _taskOffset; ++i )
    {
      _taskCache[ i ].Clear( );
    }
    _taskOffset = 0;
  }

  #endregion
}

}
