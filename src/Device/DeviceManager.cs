/*
 * Owns the XNA graphics device and the modules built on it: buffer, render-target, render-state
 * and effect managers, a vertex-declaration cache and the geometry uploaders. The constructor only
 * configures the device request. Every module is created in the device-created handler, so the
 * module properties return null until the device exists. Before and after a device reset the
 * handlers make each module drop and rebuild its device resources, then notify outside
 * subscribers. Drawing is stateful: SetEffect and SetMeshBindingData store the effect, primitive
 * counts and start offsets in fields, and Draw or DrawScreenQuad then issues one draw call per
 * effect pass using them.
 */
namespace Engine.Device
{
	using System;
	using System.Collections.Generic;
	using Microsoft.Xna.Framework;
	using Microsoft.Xna.Framework.Graphics;
	using Microsoft.Xna.Framework.Content;
	using Engine.Scene;
	using System.Diagnostics;
	using Engine.Base;

	public class DeviceManager : IDisposable
	{
		/// <summary>
		/// Built from Vector4.Zero, so alpha is also zero and this is transparent black.
		/// </summary>
		public static readonly Microsoft.Xna.Framework.Graphics.Color ColorBlack = new Microsoft.Xna.Framework.Graphics.Color(Vector4.Zero);
		public static ColorWriteChannels ColorWriteChannelsNone = ColorWriteChannels.None;
		public static ColorWriteChannels ColorWriteChannelsAll = ColorWriteChannels.All;

		public static VertexElementArray VertexPositionNormalTextureArray = new VertexElementArray(VertexPositionNormalTexture.VertexElements);
		public static VertexElementArray VertexPositionColorTextureArray = new VertexElementArray(VertexPositionColorTexture.VertexElements);

		private ContentManager _contentManager;
		/// <summary>
		/// Raised at the end of the device-reset handler, after every module has rebuilt its
		/// resources.
		/// </summary>
		public System.EventHandler ResetHandlers;

		#region ---screen effect data---
		/// <summary>
		/// Vertex layout for the full-screen quad: a 12-byte position followed by an 8-byte texture
		/// coordinate, matching the element offsets set in InitScreenVerts.
		/// </summary>
		private struct ScreenVertex
		{
			public Vector3 position;
			public Vector2 uv;
		}
		private ScreenVertex[] _screenVerts = new ScreenVertex[4];
		private VertexElementArray _screenVertElements = new VertexElementArray();
		#endregion

		#region ---private member---
		private Settings _settings;

		private GraphicsDeviceManager _graphics;
		private SpriteBatch _spriteBatch;

		/* modules */
		private RenderStateManager _renderStateMgr;
		private VertexBufferManager _vertexBufferManager;
		private IndexBufferManager _indexBufferManager;
		private EffectManager _effectManager;
		private EffectCacheManager _effectCacheManager;
		private RenderTargetManager _renderTargetManager;

		/* device data */
		private Engine.Base.FastIntMap<VertexDeclaration> _decls = new FastIntMap<VertexDeclaration>();
		private MeshBindingData _mbd = new MeshBindingData();

		#region public class MeshBindingData
		/// <summary>
		/// Describes one draw: the declaration, the primitive counts, an optional index segment and
		/// one or more vertex streams, which SetMeshBindingData uploads and copies into the draw
		/// fields.
		/// </summary>
		public class MeshBindingData
		{
			public PrimitiveType primitiveType;
			public int primitiveNum;
			public int vertsNum;
			public VertexDeclaration decl;
			public IIndexSegment indices = null;
			public IVertexSegment[] vertStreams = null;
			public int vertStreamCount = 0;

			public MeshBindingData()
			{
				vertStreamCount = 0;
				vertStreams = new IVertexSegment[1];
			}

			/// <summary>
			/// Only the first vertStreamCount slots are nulled; the array keeps its grown size for
			/// reuse.
			/// </summary>
			public void Clear()
			{
				indices = null;
				decl = null;

				primitiveNum = 0;
				vertsNum = 0;
				for (int i = 0; i < vertStreamCount; i++)
				{
					vertStreams[i] = null;
				}
				vertStreamCount = 0;
			}

			/// <summary>
			/// The array doubles until the index fits, e.g. length 1 and index 2 grows to 2, then
			/// 4. The count becomes the highest index set plus one, so skipped slots stay null.
			/// </summary>
			public void SetStream(int index, IVertexSegment segment)
			{
				while (index >= vertStreams.Length)
				{
					IVertexSegment[] t = new IVertexSegment[vertStreams.Length * 2];
					vertStreams.CopyTo(t, 0);
					vertStreams = t;
				}
				vertStreams[index] = segment;
				if (vertStreamCount <= index)
					vertStreamCount = index + 1;
			}
		}
		#endregion

		/* current useful data */
		private int _startIndex = -1;
		/// <summary>
		/// Mirrors the device point-sprite render state so EnablePointSprite only writes it when
		/// the value changes.
		/// </summary>
		private bool _pointSprite = false;

		/* effect */
		private StdEffect _currentEffect = null;


		/* for draw */
		private PrimitiveType _primitiveType;
		private int _primitiveNum;
		private int _vertsNum;
		private int _startVertex;

		/* geometry uploader*/
		private BillboardTailUploader _billboardTailUploader = null;
		private BillboardsUploader _billboardUploader = null;
		private ParticlePoolUploader _particlePoolUploader = null;
		private HardwareSkinMeshBatchUploader _hardwareSkinBatchUploader = null;
		private ShaderSimpleMeshBatchUploader _shaderSimpleMeshBatchUploader = null;
		private StaticMeshUploader _staticMeshUploader = null;
		private HardwareSkinMeshUploader _hardwareSkinMeshUploader = null;
		private SoftwareSkinMeshUploader _softwareSkinMeshUploader = null;
        #endregion

        /// <summary>
        /// Device creation is deferred to the game, so this only sets the requested shader
        /// profiles, window mode, back buffer and depth format, and hooks the device lifecycle
        /// events.
        /// </summary>
        public DeviceManager(Microsoft.Xna.Framework.Game xnaGame, Settings settings, ContentManager cm)
        {
            _settings = settings;

            _graphics = new GraphicsDeviceManager(xnaGame);

			_graphics.MinimumPixelShaderProfile = ShaderProfile.PS_3_0;
			_graphics.MinimumVertexShaderProfile = ShaderProfile.VS_3_0;

			_graphics.IsFullScreen = !settings.Windowed;
			_graphics.PreferMultiSampling = true;
            _graphics.SynchronizeWithVerticalRetrace = settings.VerticalSync;

			_graphics.PreferredBackBufferWidth = settings.BackBufferWidth;
			_graphics.PreferredBackBufferHeight = settings.BackBufferHeight;
			_graphics.PreferredBackBufferFormat = SurfaceFormat.Color;
			_graphics.PreferredDepthStencilFormat = DepthFormat.Depth24Stencil8;

			_graphics.PreparingDeviceSettings +=
				new EventHandler<PreparingDeviceSettingsEventArgs>(PreparingDeviceSettings);
			_graphics.DeviceCreated +=
				new EventHandler(OnDeviceCreated);
			_graphics.DeviceResetting += new EventHandler(_graphics_DeviceResetting);
			_graphics.DeviceReset += new EventHandler(_graphics_DeviceReset);

			_contentManager = cm;
        }

		public Settings Settings
		{
			get
			{
				return _settings;
			}
		}

		/// <summary>
		/// Selects a reference device on an adapter whose description matches the fixed string.
		/// Multisampling is then switched off once per listed adapter, so the constructor's
		/// multisampling request does not take effect whenever any adapter exists.
		/// </summary>
		private void PreparingDeviceSettings(object sender, Microsoft.Xna.Framework.PreparingDeviceSettingsEventArgs e)
		{
			e.GraphicsDeviceInformation.PresentationParameters.EnableAutoDepthStencil = true;

			foreach (GraphicsAdapter a in GraphicsAdapter.Adapters)
			{
				if (a.Description == "NVIDIA PerfHUD")
				{
					e.GraphicsDeviceInformation.Adapter = a;
					e.GraphicsDeviceInformation.DeviceType = DeviceType.Reference;
				}

				e.GraphicsDeviceInformation.PresentationParameters.MultiSampleQuality = 0;
				e.GraphicsDeviceInformation.PresentationParameters.MultiSampleType = MultiSampleType.None;
			}
		}

		private void OnDeviceCreated(object sender, System.EventArgs e)
		{
			// Declarations belong to a device, so the cache is rebuilt whenever a device is
			// created.
			_decls = new FastIntMap<VertexDeclaration>();

			_vertexBufferManager = new VertexBufferManager(
				_graphics.GraphicsDevice,
				_settings.StaticVertexBufferManager,
				_settings.DynamicVertexBufferManager);

			_indexBufferManager = new IndexBufferManager(
				_graphics.GraphicsDevice,
				_settings.StaticIndexBufferManager);

			_renderTargetManager = new RenderTargetManager(_graphics.GraphicsDevice);

			_renderStateMgr = new RenderStateManager(_graphics.GraphicsDevice);

			_effectManager = new EffectManager(
				_graphics.GraphicsDevice,
				_settings.StdEffectManager,
				_contentManager);

			// The number passed to each uploader is a size given at construction; the billboard
			// tail uploader takes none.
			_staticMeshUploader = new StaticMeshUploader(this, 32);
			_hardwareSkinMeshUploader = new HardwareSkinMeshUploader(this, 32);
			_softwareSkinMeshUploader = new SoftwareSkinMeshUploader(this, 32);
			_shaderSimpleMeshBatchUploader = new ShaderSimpleMeshBatchUploader(this, 32);
			_hardwareSkinBatchUploader = new HardwareSkinMeshBatchUploader(this, 32);
			_billboardUploader = new BillboardsUploader(this, 64);
			_billboardTailUploader = new BillboardTailUploader(this);
			_particlePoolUploader = new ParticlePoolUploader(this, 256);

			_spriteBatch = new SpriteBatch(_graphics.GraphicsDevice);

			GraphicsDevice.RenderState.CullMode = CullMode.CullClockwiseFace;

			InitScreenVerts();

			// Built last because it depends on the effect manager created above.
			_effectCacheManager = new EffectCacheManager(_effectManager);
		}

		#region public IDisposable Members
		public void Dispose()
		{
			_spriteBatch.Dispose();

			_renderTargetManager.Dispose();
			_vertexBufferManager.Dispose();
			_indexBufferManager.Dispose();
			_effectManager.Dispose();
			_graphics.GraphicsDevice.Dispose();
        }
        #endregion

        #region public method
        /// <summary>
        /// With restoreContent, the target's current texture is read before the switch and drawn
        /// back at the origin with blending off. SaveState makes SpriteBatch put the device render
        /// states back afterwards.
        /// </summary>
        public void SetRenderTarget(int index, RenderTarget2D target, bool restoreContent)
		{
			Texture2D content = null;

			if (restoreContent && target != null)
			{
				content = target.GetTexture();
			}

			GraphicsDevice.SetRenderTarget(index, target);

			if (restoreContent && target != null)
			{
				this.SpriteBatch.Begin(SpriteBlendMode.None, SpriteSortMode.Deferred, SaveStateMode.SaveState);
				this.SpriteBatch.Draw(content, Vector2.Zero, Color.White);
				this.SpriteBatch.End();
			}

			// Unbinds the device streams after the switch, so the next SetMeshBindingData binds
			// its buffers again.
			ResetGraphicStreamState();
		}

		public void SetRenderTarget(int index, RenderTarget2D target)
		{
			SetRenderTarget(index, target, false);
		}

		/// <summary>
		/// Fixed quad corners in clip space at depth 0.5, ordered top-left, bottom-left, top-right,
		/// bottom-right so that a two-triangle strip covers the screen.
		/// </summary>
		private void InitScreenVerts()
		{
			_screenVerts[0].position = new Vector3(-1, 1, .5f);
			_screenVerts[1].position = new Vector3(-1, -1, .5f);
			_screenVerts[2].position = new Vector3(1, 1, .5f);
			_screenVerts[3].position = new Vector3(1, -1, .5f);

			_screenVerts[0].uv = new Vector2(0, 0);
			_screenVerts[1].uv = new Vector2(0, 1);
			_screenVerts[2].uv = new Vector2(1, 0);
			_screenVerts[3].uv = new Vector2(1, 1);
			
			// The second element starts at byte 12 because the position is three four-byte floats.
			_screenVertElements.data = new VertexElement[2] { 
				new VertexElement(0, 0, VertexElementFormat.Vector3, VertexElementMethod.Default, VertexElementUsage.Position, 0),
				new VertexElement(0, 12, VertexElementFormat.Vector2, VertexElementMethod.Default, VertexElementUsage.TextureCoordinate, 0)
			};
		}

		public void DrawScreenQuad()
		{
			DrawScreenQuad(1.0f, 1.0f);
        }

        /// <summary>
        /// Draws nothing when no effect is set. The texture coordinates span from 0 up to maxU and
        /// maxV, so 0.5 and 0.5 sample only the upper-left quarter of the texture.
        /// </summary>
        public void DrawScreenQuad(float maxU, float maxV)
		{
			if (_currentEffect == null)
			{
				return;
			}

			GraphicsDevice.VertexDeclaration = GetVertexDeclaration(_screenVertElements);

			// Shifts the quad by a small offset in clip space so texels line up with pixels under
			// Direct3D 9 sampling rules; for an 800 pixel wide viewport xo is -1 / 800 =
			// -0.00125.
			float xo = -1.0f / (float)GraphicsDevice.Viewport.Width;
			float yo = 1.0f / (float)GraphicsDevice.Viewport.Height;

			float l = -1.0f + xo;
			float r = 1.0f + xo;
			float t = 1.0f + yo;
			float b = -1.0f + yo;

			_screenVerts[0].position.X = _screenVerts[1].position.X = l;
			_screenVerts[2].position.X = _screenVerts[3].position.X = r;
			_screenVerts[0].position.Y = _screenVerts[2].position.Y = t;
			_screenVerts[1].position.Y = _screenVerts[3].position.Y = b;

			// Vertex 0 keeps its (0, 0) coordinate; only the corners that reach the right or
			// bottom edge take the maxima.
			_screenVerts[1].uv.Y = maxV;
			_screenVerts[3].uv.X = maxU;
			_screenVerts[3].uv.Y = maxV;
			_screenVerts[2].uv.X = maxU;

			_currentEffect.Begin();

			int np = _currentEffect.Effect.CurrentTechnique.Passes.Count;
			for (int i = 0; i < np; ++i)
			{
				EffectPass pass = _currentEffect.Effect.CurrentTechnique.Passes[i];
				pass.Begin();

				// Drawn from the user array, not from a managed vertex buffer, so the streams are
				// reset below to keep the managers' cached bindings in step with the device.
				GraphicsDevice.DrawUserPrimitives(PrimitiveType.TriangleStrip, _screenVerts, 0, 2);
				pass.End();
			}

			_currentEffect.End();

			ResetGraphicStreamState();
		}

		/// <summary>
		/// Each stream is only cleared when its manager reports a current buffer; the manager's
		/// cache is reset together with the device binding so the two agree.
		/// </summary>
		public void ResetGraphicStreamState()
		{
			if (VertexBufferManager.CurrentVertexBuffer != null)
			{
				VertexBufferManager.ResetStreamCache();
				GraphicsDevice.Vertices[0].SetSource(null, 0, 0);
			}

			if (IndexBufferManager.CurrentIndexBuffer != null)
			{
				IndexBufferManager.ResetStreamCache();
				GraphicsDevice.Indices = null;
			}
		}
		#endregion public method

		#region Device Interface
		public SpriteBatch SpriteBatch
		{
			get
			{
				return _spriteBatch;
			}
		}

		public GraphicsDevice GraphicsDevice
		{
			get
			{
				return _graphics.GraphicsDevice;
			}
		}

		public RenderStateManager RenderStateManager
		{
			get
			{
				return _renderStateMgr;
			}
		}

		public VertexBufferManager VertexBufferManager
		{
			get
			{
				return _vertexBufferManager;
			}
		}

		public IndexBufferManager IndexBufferManager
		{
			get
			{
				return _indexBufferManager;
			}
		}

		public EffectManager EffectManager
		{
			get
			{
				return _effectManager;
			}
		}

		public EffectCacheManager EffectCacheManager
		{
			get
			{
				return _effectCacheManager;
			}
		}

		public RenderTargetManager RenderTargetManager
		{
			get
			{
				return _renderTargetManager;
			}
		}

		/// <summary>
		/// Modules rebuild first, then ResetHandlers runs, so subscribers see restored managers.
		/// </summary>
		private void _graphics_DeviceReset(object sender, System.EventArgs e)
		{
			_renderTargetManager.OnReset();
			_vertexBufferManager.OnReset();
			_indexBufferManager.OnReset();
			_effectManager.OnReset();

			if (ResetHandlers != null)
			{
				ResetHandlers(sender, e);
			}
		}

		/// <summary>
		/// Drops the current effect, the device declaration and the default binding data so nothing
		/// refers to resources the modules are about to release.
		/// </summary>
		private void _graphics_DeviceResetting(object sender, System.EventArgs e)
		{
			_currentEffect = null;
			GraphicsDevice.VertexDeclaration = null;
			_mbd.Clear();

			_renderTargetManager.OnResetting();
			_vertexBufferManager.OnResetting();
            _indexBufferManager.OnResetting();
            _effectManager.OnResetting();
        }

		/// <summary>
		/// Declarations are cached by the element array's unique ID, so equal IDs share one
		/// declaration. A miss creates a declaration on the current device and stores it.
		/// </summary>
		public VertexDeclaration GetVertexDeclaration(VertexElementArray elements)
		{
			VertexDeclaration result = null;
			if (_decls.Find(elements.GetUniqueID(), ref result) == false)
			{
				result = new VertexDeclaration(GraphicsDevice, elements.data);
				_decls.Add(elements.GetUniqueID(), result);
			}

			return result;
		}

		/// <summary>
		/// Writes each cached declaration's elements to the trace output.
		/// </summary>
		public void Dump()
		{
			for (int i = 0; i < _decls.Count; ++i)
			{
				VertexDeclaration decl = _decls.GetData(i);

				Trace.WriteLine("Dump VertexDeclaration:");
				foreach (VertexElement ve in decl.GetVertexElements())
				{
					Trace.WriteLine(
						string.Format(
							"\tUsageIndex - {0} : VertexElementFormat - {1} : VertexElementMethod - {2} : VertexElementUsage - {3}",
							ve.UsageIndex,
							ve.VertexElementFormat,
							ve.VertexElementMethod,
							ve.VertexElementUsage
						)
					);
				}
			}
		}

		/// <summary>
		/// A shared binding object that is cleared when the device is resetting.
		/// </summary>
		public MeshBindingData DefaultMBD
		{
			get
			{
				return _mbd;
			}
		}

		public void SetEffect(StdEffect effect)
		{
			_currentEffect = effect;
		}

		/// <summary>
		/// Uploads the index segment first and keeps the start index it returns. A single vertex
		/// stream is uploaded to stream 0 and its return value becomes the start vertex. Several
		/// streams are each uploaded to their own stream index and the start vertex stays 0.
		/// </summary>
		public void SetMeshBindingData(MeshBindingData mbd)
		{
			GraphicsDevice.VertexDeclaration = mbd.decl;

			_primitiveType = mbd.primitiveType;
			_primitiveNum = mbd.primitiveNum;
			_vertsNum = mbd.vertsNum;

			if (mbd.indices == null)
			{
				_startIndex = -1;
			}
			else
			{
				_startIndex = mbd.indices.Upload();
			}

			if (mbd.vertStreamCount == 1)
			{
				_startVertex = mbd.vertStreams[0].Upload(0, true);
			}
			else
			{
				_startVertex = 0;
				for (int i = 0; i < mbd.vertStreamCount; i++)
				{
					mbd.vertStreams[i].Upload(i, false);
				}
			}
		}

		/// <summary>
		/// Skips the device write when the requested state equals the cached one.
		/// </summary>
		public void EnablePointSprite(bool enabled)
		{
			if (_pointSprite == enabled)
			{
				return;
			}

			_pointSprite = enabled;
			GraphicsDevice.RenderState.PointSpriteEnable = enabled;
		}

		/// <summary>
		/// Uses the fields set by the latest SetMeshBindingData and draws nothing when no effect is
		/// set. Point sprites are on only for point lists.
		/// </summary>
		public void Draw()
		{
			if (_currentEffect == null)
			{
				return;
			}

			EnablePointSprite(_primitiveType == PrimitiveType.PointList);

			_currentEffect.Begin();

			int np = _currentEffect.Effect.CurrentTechnique.Passes.Count;
			for (int i = 0; i < np; ++i)
			{
				EffectPass pass = _currentEffect.Effect.CurrentTechnique.Passes[i];

				pass.Begin();
				// A negative start index marks a binding without indices.
				if (_startIndex < 0)
				{
					GraphicsDevice.DrawPrimitives(_primitiveType, _startVertex, _primitiveNum);
				}
				else
				{
					// The minimum vertex index is always 0 and the vertex range is the binding's
					// vertsNum.
					GraphicsDevice.DrawIndexedPrimitives(
						_primitiveType,
						_startVertex,
						0,
						_vertsNum,
						_startIndex,
						_primitiveNum);
				}
				pass.End();
			}

			_currentEffect.End();
		}

		public StdEffect CurrentEffect
		{
			get
			{
				return _currentEffect;
			}
		}

		public BillboardTailUploader BillboardTailUploader
		{
			get
			{
				return _billboardTailUploader;
			}
		}
		public BillboardsUploader BillboardUploader
		{
			get
			{
				return _billboardUploader;
			}
		}
		public ParticlePoolUploader ParticlePoolUploader
		{
			get
			{
				return _particlePoolUploader;
			}
		}
		public HardwareSkinMeshBatchUploader HardwareSkinMeshBatchUploader
		{
			get
			{
				return _hardwareSkinBatchUploader;
			}
		}
		public ShaderSimpleMeshBatchUploader ShaderSimpleMeshBatchUploader
		{
			get
			{
				return _shaderSimpleMeshBatchUploader;
			}
		}
		public StaticMeshUploader StaticMeshUploader
		{
			get
			{
				return _staticMeshUploader;
			}
		}
		public HardwareSkinMeshUploader HardwareSkinMeshUploader
		{
			get
			{
				return _hardwareSkinMeshUploader;
			}
		}
		public SoftwareSkinMeshUploader SoftwareSkinMeshUploader
		{
			get
			{
				return _softwareSkinMeshUploader;
			}
		}
		#endregion

		/// <summary>
		/// Unbinds indices, declaration and stream 0 at the start of a scene.
		/// </summary>
		public void BeginScene()
		{
			_graphics.GraphicsDevice.Indices = null;
			_graphics.GraphicsDevice.VertexDeclaration = null;
			_graphics.GraphicsDevice.Vertices[0].SetSource(null, 0, 0);
		}

		/// <summary>
		/// Lets both buffer managers handle the end of the frame.
		/// </summary>
		public void EndScene()
		{
			VertexBufferManager.OnEndScene();
			IndexBufferManager.OnEndScene();
		}
	}
}
