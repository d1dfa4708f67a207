/*
 * Runs a fixed-capacity particle system: registered actions update a shared pool each frame,
 * `Update` then picks each live particle's texture-animation frame, and `SetVertices` turns the
 * live particles into billboard vertex data. Live particles are reached through the `_particles`
 * index array, whose first `_currentParticleCount` entries name pool slots. Those slots index both
 * `_particlePool` and `_aVertices`. `CreateParticleSystem` builds a system from a descriptor,
 * mapping hashed type IDs to named domains and actions through static name tables.
 */
using System;
using Microsoft.Xna.Framework;
using System.Collections.Generic;
using System.Reflection;

namespace Engine.Scene
{
	public class ParticleSystem
	{
		/// <summary>
		/// Holds the settings shared by every particle: transform, animation parameters, default
		/// domains and the stretch and orientation flags; actions receive it by reference.
		/// </summary>
		private ParticleSystemState			_uniformState = new ParticleSystemState();

		private Particle[]					_particlePool;

		private VertexParticle[]			_aVertices;

		private ParticlePoolTemplateData _templateData;

		/// <summary>
		/// Indirection from live order to pool slot; entries past `_currentParticleCount` are free
		/// slots that actions can take when they grow the count.
		/// </summary>
		private int[]						_particles;

		private int							_currentParticleCount;

		/// <summary>
		/// Run in insertion order each `Update`, so an action sees the pool as changed by the ones
		/// before it.
		/// </summary>
		private List<ParticleActionBase> _actions = new List<ParticleActionBase>();

		public ParticleSystem(int maxParticleCount)
		{
			_particlePool		= new Particle[maxParticleCount];
			_aVertices			= new VertexParticle[maxParticleCount];

			// Gives every vertex an unscaled unit basis before `SetVertices` first overwrites it.
			for (int ii = 0; ii < maxParticleCount; ++ii)
			{
				_aVertices[ii].xAxis = Vector2.UnitX;
				_aVertices[ii].yAxis = Vector2.UnitY;
			}

			_particles			= new int[maxParticleCount];

			// Starts as the identity mapping, so live position i initially uses pool slot i.
			for (int ii = 0; ii < maxParticleCount; ++ii)
			{
				_particles[ii] = ii;
			}

			_currentParticleCount = 0;

			_uniformState.transform = Matrix.Identity;
			_uniformState.viewState = null;
			_uniformState.preRunFrames = 0;
			_uniformState.animStart = 0;
			// A duration and interval of -1 mean no texture animation until `SetTexAnimationData`
			// is called; an interval at or below zero keeps a fixed frame in `Update`.
			_uniformState.animDuration = -1;
			_uniformState.animInterval = -1;
			_uniformState.playMode = 0;
			_uniformState.maxParticleCount = maxParticleCount;
			_uniformState.colorD = _defaultDomain;
			_uniformState.alphaD = _defaultDomain;
			_uniformState.sizeD = _defaultDomain;
			_uniformState.velD = _defaultDomain;
			_uniformState.angleD = _defaultDomain;
			_uniformState.rotVelD = _defaultDomain;
			_uniformState.local = false;
			_uniformState.bOrientToVelocity = false;
			_uniformState.stretch.fStretch = 0.0f;
			_uniformState.stretch.fOffsetRatio = 0.0f;
			_uniformState.inheritVel = 0.0f;
		}

		public bool OrientToVelocity
		{
			get
			{
				return _uniformState.bOrientToVelocity;
			}

			set
			{
				_uniformState.bOrientToVelocity = value;
			}
		}

		public ParticleStretch Stretch
		{
			get
			{
				return _uniformState.stretch;
			}

			set
			{
				_uniformState.stretch = value;
			}
		}

		public bool Local
		{
			get
			{
				return _uniformState.local;
			}

			set
			{
				_uniformState.local = value;
			}
		}

		/// <summary>
		/// Only drops the live count; pool contents and the index order stay as they were and are
		/// reused by later actions.
		/// </summary>
		public void Reset()
		{
			_currentParticleCount = 0;
		}

		public int GetMaxParticleCount()
		{
			return _particles.Length;
		}

		public void UpdateRenderData(ref com.talrerex.HurricaneXOL.Engine.ViewState viewState)
		{
			SetVertices(_templateData, ref _uniformState, _particlePool, _aVertices,
				_particles, ref _currentParticleCount, ref viewState);
		}

		/// <summary>
		/// The actions get the count by reference, so they can add or remove particles before
		/// frames are assigned to the survivors.
		/// </summary>
		public void Update(int frame, SFXDataTable dataTable)
		{
			for (int ii = 0; ii < _actions.Count; ++ii)
			{
				_actions[ii].Update(frame, dataTable, ref _uniformState,
					_particlePool, _particles, ref _currentParticleCount);
			}

			for (int ii = 0; ii < _currentParticleCount; ++ii)
			{
				// A negative `animStart` picks a random start per particle: with -3, a seed of 10
				// gives 10 % 4 = 2. Zero or more is used as the fixed start frame.
				int iAni = _uniformState.animStart < 0 ?
						_particlePool[_particles[ii]].randomSeed % (1 - _uniformState.animStart)
					: _uniformState.animStart;

				if (_uniformState.animInterval <= 0)
				{
					_particlePool[_particles[ii]].aniFrame = iAni;
				}
				else
				{
					int iAge = _particlePool[_particles[ii]].age;

					// Each `animInterval` frames of age advance one animation step; for example,
					// age 9 with interval 3 gives step 3.
					int iInterval = iAge / _uniformState.animInterval;

					int iFrame = 0;
					// With duration 8, start 2 and step 3, modes 0 to 3 give 5, 6, 5 and 6. At
					// step 10, mode 0 clamps to 7, while mode 2 wraps to 2 + 2 = 4.
					switch (_uniformState.playMode)
					{
						case 0:
							iFrame = Math.Min(_uniformState.animDuration - 1
									, iAni + Math.Min(_uniformState.animDuration - 1, iInterval));
							break;

						case 1:
							iFrame = Math.Min(_uniformState.animDuration - 1,
								iAni + (_uniformState.animDuration - 1 - Math.Min(_uniformState.animDuration - 1, iInterval)));
							break;

						case 2:
							iFrame = iAni + iInterval % _uniformState.animDuration;
							break;

						case 3:
							iFrame = iAni + (_uniformState.animDuration - 1 - iInterval % _uniformState.animDuration);
							break;
					}

					_particlePool[_particles[ii]].aniFrame = iFrame;
				}
			}
		}

		/// <summary>
		/// Walks only live particles and writes into the vertex slot sharing the pool index. It
		/// copies position and color, builds a world-space billboard basis from the facing type,
		/// and then builds a 2D in-plane basis from orientation, angle, size and stretch.
		/// </summary>
		public	void	SetVertices(ParticlePoolTemplateData templateData, ref ParticleSystemState uniformState, Particle[ ] pool, VertexParticle[ ] aVerts, int[ ] particles, ref int currentParticleCount, ref com.talrerex.HurricaneXOL.Engine.ViewState viewState)
		{
			for (int ii = 0; ii < currentParticleCount; ++ii)
			{
				int iIndex = particles[ii];

				aVerts[iIndex].pos = pool[iIndex].pos;
				aVerts[iIndex].color = pool[iIndex].color;
				// Resets the 2D axes to unit length each call, because they are scaled in place
				// further down.
				aVerts[iIndex].xAxis = Vector2.UnitX;
				aVerts[iIndex].yAxis = Vector2.UnitY;

				Vector3 up = new Vector3();
				Vector3 right = new Vector3();
				Vector3 eyeDir = new Vector3();

				switch (templateData.facingType)
				{
					case ParticlePoolTemplateData.EBillboardFacing.BillboardFacing_Camera:
						// Accurate facing aims each particle at the eye. Otherwise every particle
						// shares the camera's view direction, which is cheaper but skews near the
						// screen edges.
						if (templateData.accurateFacing)
						{

							eyeDir = viewState.eye - pool[iIndex].pos;

							eyeDir.Normalize();

							right = Vector3.Cross(viewState.up, eyeDir);
							right.Normalize();

							up = Vector3.Cross(eyeDir, right);
						}
						else
						{
							right = Vector3.Cross(viewState.up, -viewState.dir);
							right.Normalize();
							up = viewState.up;
						}

						break;

					case ParticlePoolTemplateData.EBillboardFacing.BillboardFacing_Free:
						// Free facing uses the system transform's own axes, so the quads turn with
						// the emitter, not the camera.
						up = uniformState.transform.Up;
						right = uniformState.transform.Right;
						break;

					case ParticlePoolTemplateData.EBillboardFacing.BillboardFacing_Velocity:
						eyeDir = pool[iIndex].vel;
						eyeDir.Normalize();

						right = Vector3.Cross(viewState.up, eyeDir);
						right.Normalize();

						up = Vector3.Cross(eyeDir, right);
						break;

					case ParticlePoolTemplateData.EBillboardFacing.BillboardFacing_OrientAxis:
						// Keeps the template's fixed up axis and turns only around it toward the
						// viewer.
						up = templateData.upAxis;

						if (templateData.accurateFacing)
						{
							eyeDir = viewState.eye - pool[iIndex].pos;
							eyeDir.Normalize();

							right = Vector3.Cross(up, eyeDir);
							right.Normalize();
						}
						else
						{
							right = Vector3.Cross(up, -viewState.dir);
							right.Normalize();
						}
						break;
				}

				aVerts[iIndex].up = up;
				aVerts[iIndex].right = right;

				Vector2 uvStep = new Vector2(1.0f / templateData.animCols, 1.0f / templateData.animRows);

				// For an integer frame and column count, frame 5 on a 4-column, 2-row sheet is
				// column 1, row 1, giving (0.25, 0.5).
				aVerts[iIndex].texcoord.X = pool[iIndex].aniFrame % templateData.animCols * uvStep.X;
				aVerts[iIndex].texcoord.Y = pool[iIndex].aniFrame / templateData.animCols * uvStep.Y;

				Vector3 screenParticleVel = new Vector3(0.0f, 0.0f, 0.0f);
				Vector3[ ] screenAxes;
				Matrix screenMatrix;
				// Screen-space velocity is needed only for orientation or stretch; it stays zero
				// otherwise, and the later checks on it then do nothing.
				if (uniformState.bOrientToVelocity || uniformState.stretch.fStretch != 0.0f)
				{
					screenAxes = new Vector3[3];
					ParticleHelper.GetScreenAxes(ref screenAxes, ref pool[iIndex].pos, ref uniformState.viewState);

					screenMatrix = Matrix.Identity;

					screenMatrix = ParticleHelper.GetScreenMatrix(ref screenAxes[0], ref screenAxes[1], ref screenAxes[2]);

					// Uses the sum of velocity and `velExtend`, so both take part in orientation
					// and stretch.
					screenParticleVel = Vector3.Transform(pool[iIndex].vel + pool[iIndex].velExtend, screenMatrix);

				}

				if (uniformState.bOrientToVelocity && screenParticleVel.Y != 0.0f)
				{
					// Sets the x axis perpendicular to the screen velocity, so the quad's y axis
					// then runs along the motion.
					aVerts[iIndex].xAxis = new Vector2(screenParticleVel.Y, -screenParticleVel.X);

					aVerts[iIndex].xAxis.Normalize();
				}

				// A nonzero angle replaces any velocity-based orientation; the angle is taken as
				// radians by `Math.Cos`/`Math.Sin`.
				if (pool[iIndex].angle != 0.0f)
				{
					Vector2 xAxis = new Vector2();
					xAxis.X = (float)Math.Cos(pool[iIndex].angle);
					xAxis.Y = (float)Math.Sin(pool[iIndex].angle);

					aVerts[iIndex].xAxis = xAxis;
				}

				// Rotates the x axis by 90 degrees so the two axes stay perpendicular.
				aVerts[iIndex].yAxis.X = -aVerts[iIndex].xAxis.Y;
				aVerts[iIndex].yAxis.Y = aVerts[iIndex].xAxis.X;

				
				Vector3 MatrixScale = new Vector3();
				// Pulls scale out of the system transform so quads grow with a scaled emitter;
				// size (2, 1) under scale 3 gives axes of length 6 and 3.
				com.talrerex.HurricaneXOL.Base.Math3D.MatrixDecomposeToScale(ref _uniformState.transform, ref MatrixScale);

				ref VertexParticle refAVerts_ii = ref aVerts[iIndex];
				refAVerts_ii.xAxis = refAVerts_ii.xAxis * (pool[iIndex].size.X * MatrixScale.X);

				ref VertexParticle refAVerts_ii2 = ref aVerts[iIndex];
				refAVerts_ii2.yAxis = refAVerts_ii2.yAxis * (pool[iIndex].size.Y * MatrixScale.Y);

				float fStretchFactor = uniformState.stretch.fStretch == 0.0f ? 0.0f
						: uniformState.stretch.fStretch;

				if (fStretchFactor != 0.0f)
				{
					// Flips Y when building the stretch direction on screen.
					Vector2 stretchDir = new Vector2(screenParticleVel.X, -screenParticleVel.Y);

					float fLength = stretchDir.Length();
					if (fLength != 0.0f)
					{
						Vector2 stretchNor = stretchDir / fLength;

						if (fStretchFactor != 0.0f)
						{
							stretchDir = stretchDir * fStretchFactor;

							ref VertexParticle refStretchX = ref aVerts[iIndex];
							// These products are component-wise on `Vector2`; dividing by the
							// scaled size turns the added stretch into a share of the axis instead
							// of a world length.
							refStretchX.xAxis = refStretchX.xAxis + stretchDir * (aVerts[iIndex].xAxis * stretchNor)
							  / (pool[iIndex].size.X * MatrixScale.X);

							ref VertexParticle refStretchY = ref aVerts[iIndex];
							refStretchY.yAxis = refStretchY.yAxis + stretchDir * (aVerts[iIndex].yAxis * stretchNor) / (pool[iIndex].size.Y * MatrixScale.Y);

							ref VertexParticle refStretchPos = ref aVerts[iIndex];
							// Shifts the quad centre along the world velocity by stretch times
							// offset ratio, so a ratio of 0 stretches about the particle position.
							refStretchPos.pos = refStretchPos.pos + pool[iIndex].vel * fStretchFactor * uniformState.stretch.fOffsetRatio;
						}
					}
				}
			}
		}

		/// <summary>
		/// Returns the live array, not a copy; callers that change it change this system's state.
		/// </summary>
		public int[] GetParticles()
		{
			return _particles;
		}

		public Particle[] GetPool()
		{
			return _particlePool;
		}

		public VertexParticle[ ] GetVertices( )
		{
			return _aVertices;
		}

		public ParticleSystemState GetUniformState()
		{
			return _uniformState;
		}

		public int GetCurrentParticleCount()
		{
			return _currentParticleCount;
		}

		public void AddAction(ParticleActionBase action)
		{
			_actions.Add(action);
		}

		public void SetTransform(ref Matrix transform)
		{
			_uniformState.transform = transform;
		}

		public void SetViewState( com.talrerex.HurricaneXOL.Engine.ViewState viewState )
		{
			_uniformState.viewState = viewState;
		}

		public void SetTemplateData(ParticlePoolTemplateData templateData)
		{
			_templateData = templateData;
		}

		public void SetPreRun(int preRunFrames)
		{
			_uniformState.preRunFrames = preRunFrames;
		}

		public void SetTexAnimationData(int animStart, int animDuration, int animInterval, int playMode)
		{
			_uniformState.animStart = animStart;
			_uniformState.animDuration = animDuration;
			_uniformState.animInterval = animInterval;
			_uniformState.playMode = playMode;
		}

		/// <summary>
		/// Actions are added in descriptor order, which sets their run order in `Update`. Actions
		/// that fail to build are left out, and the rest still load.
		/// </summary>
		public static ParticleSystem CreateParticleSystem(SFXDataTable dataTable, ref ParticleSystemDesc desc)
		{
			ParticleSystem particleSystem = new ParticleSystem(desc.maxParticleNum);

			particleSystem.SetPreRun(desc.preRunFrames);
			particleSystem.SetTexAnimationData(desc.animStart, desc.animDuration, desc.animInterval, desc.playMode);

			foreach (ParticleSystemDesc.ActionDesc pad in desc.actions)
			{
				ParticleActionBase action = CreateParticleAction(dataTable, pad.start, pad.duration, pad.interval, pad.typeID, pad.parameters);

				if (action != null)
				{
					particleSystem.AddAction(action);
				}
			}

			particleSystem.SetTemplateData(desc.templateData);

			return particleSystem;
		}

		public static IParticleDomain CreateDomain(int typeID, string parameters)
		{
			// Builds the ID table on first use by hashing the short names at even positions;
			// `_domainNames` alternates short name and type name.
			if (_domainIDs == null)
			{
				_domainIDs = new int[_domainNames.Length / 2];
				for (int ii = 0; ii < _domainIDs.Length; ++ii)
				{
					_domainIDs[ii] = Engine.Base.Utility.GetStringHash(
						_domainNames[ii * 2]);
				}
			}

			for (int ii = 0; ii < _domainIDs.Length; ++ii)
			{
				if (_domainIDs[ii] == typeID)
				{
					// The factory gets the short name, not the type name stored next to it.
					IParticleDomain domain = PAFactory.Instance.CreateDomain(_domainNames[ii * 2], parameters);

					if (domain == null)
					{
						// A null from the factory ends the search and falls through to the error
						// log.
						break;
					}
					else
					{
						return domain;
					}
				}
			}

			Engine.Base.Log.Instance.Error("failed to create particle domain, unknown type = {0}, params = {1}",
				typeID, parameters);

			return null;
		}

		public static ParticleActionBase CreateParticleAction(SFXDataTable dataTable, int start, int duration, int interval, int typeID, string parameters)
		{
			if (_actionIDs == null)
			{
				_actionIDs = new int[_actionNames.Length / 2];
				for (int ii = 0; ii < _actionIDs.Length; ++ii)
				{
					_actionIDs[ii] = Engine.Base.Utility.GetStringHash(
						_actionNames[ii * 2]);
				}
			}

			for (int ii = 0; ii < _actionIDs.Length; ++ii)
			{
				if (_actionIDs[ii] == typeID)
				{
					// Unlike `CreateDomain`, a null from the factory is returned as it is, with no
					// log line.
					ParticleActionBase action = PAFactory.Instance.GeneratePA(_actionNames[ii * 2], dataTable, start, duration, interval, parameters);

					return action;
				}
			}

			Engine.Base.Log.Instance.Error("failed to create particle action, unknown type = {0}, params = {1}",
				typeID, parameters);

			return null;
		}


		private static System.Type[] _domainConstructorParams = new System.Type[] { typeof(string) };

		private static System.Type[] _actionConstructorParams = new System.Type[] { typeof(SFXDataTable), typeof(int), typeof(int), typeof(int), typeof(string) };

		private static System.Reflection.Assembly _currentAssembly = System.Reflection.Assembly.GetExecutingAssembly();

		private static object[] _domainArgs = new object[1];

		private static int[] _domainIDs = null;

		/// <summary>
		/// Pairs of short name and type name; only the even entries are hashed and matched against
		/// type IDs.
		/// </summary>
		private static string[] _domainNames = new string[]
		{ "point", "Engine.Scene.PDPoint", "line", "Engine.Scene.PDLine", "triangle", "Engine.Scene.PDTriangle", "rectangle", "Engine.Scene.PDRectangle", "plane", "Engine.Scene.PDPlane", "box", "Engine.Scene.PDBox", "cylinder", "Engine.Scene.PDCylinder", "cone", "Engine.Scene.PDCone", "sphere", "Engine.Scene.PDSphere", "blob", "Engine.Scene.PDBlob", "disc", "Engine.Scene.PDDisc" };

		private static object[] _actionArgs = new object[5];

		private static int[] _actionIDs = null;

		private static string[] _actionNames = new string[]
		{ "Source", "Engine.Scene.PASource", "KillOld", "Engine.Scene.PAKillOld", "Sink", "Engine.Scene.PASink", "Move", "Engine.Scene.PAMove", "ColorD", "Engine.Scene.PAColorD", "VelocityD", "Engine.Scene.PAVelocityD", "RotationD", "Engine.Scene.PARotationD", "AlphaD", "Engine.Scene.PAAlphaD", "SizeD", "Engine.Scene.PASizeD", "AngleD", "Engine.Scene.PAAngleD", "ColorTarget", "Engine.Scene.PAColorTarget", "ColorRandom", "Engine.Scene.PAColorRandom", "AlphaTarget", "Engine.Scene.PAAlphaTarget", "AlphaRandom", "Engine.Scene.PAAlphaRandom", "SizeTarget", "Engine.Scene.PASizeTarget", "VelocityTarget", "Engine.Scene.PAVelocityTarget", "RotationTarget", "Engine.Scene.PARotationTarget", "Gravity", "Engine.Scene.PAGravity", "MoveToTarget", "Engine.Scene.PAMoveToTarget", "Damping", "Engine.Scene.PADamping", "Drag", "Engine.Scene.PADrag", "Turbulence", "Engine.Scene.PATurbulence", "Turbulence3D", "Engine.Scene.PATurbulence3D", "SourceV", "Engine.Scene.PASourceV", "VelocityDiscDV", "Engine.Scene.PAVelocityDiscDV", "VelocityChange", "Engine.Scene.PAVelocityChange", "SizeChange", "Engine.Scene.PASizeChange", "ColorChange", "Engine.Scene.PAColorChange", "AlphaChange", "Engine.Scene.PAAlphaChange", "AngleChange", "Engine.Scene.PAAngleChange" };
		#region Default Domain
		/// <summary>
		/// One point domain at the origin, shared by every new system for all six domain slots
		/// until they are replaced.
		/// </summary>
		private static IParticleDomain _defaultDomain = new PDPoint("(0, 0, 0)");
		#endregion

	}
}
