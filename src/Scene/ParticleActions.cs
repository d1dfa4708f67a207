/*
 * Defines the actions that make up a particle effect. Each action is built from a parameter string
 * and run through Execute over a shared pool. Particles live in pool, and the first
 * currentParticleCount entries of particles hold the pool indices that are alive; AddParticle and
 * RemoveParticle change that list. The domain actions only swap a generator stored in the shared
 * ParticleSystemState, which PASource samples when it creates particles. The other actions emit,
 * age and move particles, remove them by age or region, or ease colour, alpha, size, velocity and
 * spin toward targets inside an age window.
 */
namespace Engine.Scene
{
	using System;

	using Microsoft.Xna.Framework;

	using com.talrerex.HurricaneXOL.Base;

	using Engine.Base;

	/// <summary>
	/// Emits new particles on each run. Position comes from its own domain, and every other
	/// attribute comes from the generators currently held in the shared state.
	/// </summary>
	internal class PASource : ParticleActionBase
	{
		/// <summary>
		/// Built from the first parameter group. Points are generated before the emitter transform
		/// is applied, and stay untransformed for local systems.
		/// </summary>
		public IParticleDomain positionD;
		/// <summary>
		/// Particles per run; a fractional part becomes a chance of one extra particle, as traced
		/// in Execute.
		/// </summary>
		public float particle_rate;
		public float age;
		public float age_sigma;
		public bool smoothGen;
		/// <summary>
		/// When set, each new position is passed through the inverse view matrix, taking it from
		/// view space into world space.
		/// </summary>
		public bool bindToCamera;
		/// <summary>
		/// Share of the emitter's movement since the previous run that is added to each new
		/// particle's velocity; zero or below turns it off.
		/// </summary>
		public float inheritVelocity;

		/// <summary>
		/// Emitter transform saved at the end of the previous Execute. Smooth generation and
		/// velocity inheritance read it, so it only holds a real value once one run has finished.
		/// </summary>
		public Matrix lastTransform;

		/// <summary>
		/// Entry 0 is a nested group: its first item is hashed to choose the domain type and its
		/// second holds that domain's arguments. Entries 1 to 4 give rate, starting age, age spread
		/// and smooth generation; entries 5 and 6 are optional. A failed split or a domain that
		/// CreateDomain cannot build throws.
		/// </summary>
		public PASource(SFXDataTable dataTable, int start, int duration, int interval, string parameters)
			: base(start, duration, interval)
		{
			string[] array;
			if (!Utility.SplitStringGroup(parameters, out array))
			{
				throw new Exception("invalid paramters for PASource");
			}

			string[] array2;
			if (!Utility.SplitStringGroup(array[0], out array2))
			{
				throw new Exception("invalid paramters for PASource");
			}

			int hashKey = Utility.GetStringHash(array2[0]);
			positionD = ParticleSystem.CreateDomain(hashKey, array2[1]);
			if (positionD == null)
			{
				throw new Exception("invalid paramters for PASource");
			}

			particle_rate = Convert.ToSingle(array[1]);
			age = Convert.ToSingle(array[2]);
			age_sigma = Convert.ToSingle(array[3]);
			// Only "true", "TRUE" or "1" count as true; "True" or "yes" read as false.
			smoothGen = array[4] == "true" || array[4] == "TRUE" || array[4] == "1";
			if (array.Length > 5)
			{
				bindToCamera = array[5] == "true" || array[5] == "TRUE" || array[5] == "1";
			}

			if (array.Length > 6)
			{
				inheritVelocity = Convert.ToSingle(array[6]);
			}
		}

		/// <summary>
		/// The inverse view matrix maps a view-space point into world space, so the generated
		/// offset is taken relative to the camera.
		/// </summary>
		public void BindToCamera(com.talrerex.HurricaneXOL.Engine.ViewState viewState, ref Vector3 position)
		{
			position = Vector3.Transform(position, viewState.invView);
		}

		protected override void Execute(
			SFXDataTable dataTable,
			ref ParticleSystemState uniformState,
			Particle[] pool,
			int[] particles,
			ref int currentParticleCount,
			bool atBeginning)
		{
			// If this run's rate would pass maxParticleCount, only the remaining room is filled:
			// with max 100, count 98 and rate 5, two particles are made and the fraction is
			// ignored. Otherwise rate 2.3 gives b = 2 and p = 0.3, and a third particle is added
			// when FastRand returns no more than 0.3.
			int particleNum;
			if (currentParticleCount + particle_rate > uniformState.maxParticleCount)
			{
				particleNum = uniformState.maxParticleCount - currentParticleCount;
			}
			else
			{
				int b = (int)particle_rate;
				float p = particle_rate - b;
				if (p > 0)
				{
					particleNum = b + (FastFunctions.Instance.FastRand() > p ? 0 : 1);
				}
				else
				{
					particleNum = b;
				}
			}

			for (int i = 0; i < particleNum; ++i)
			{
				Vector3 temPos, temVel;
				Vector3 temColor;
				Vector3 temSize;
				Vector3 temAngle;

				// generate particle attributes
				int index = AddParticle(particles, ref currentParticleCount);
				// Smooth generation spreads this run's particles along the emitter's path from the
				// previous transform to the current one. fac is (i+1)/n, so with 4 particles it
				// runs 0.25, 0.5, 0.75, 1.0 and the last particle lands exactly on the current
				// transform. The branch is skipped when atBeginning is set, because lastTransform
				// is only written at the end of a run, and for local systems.
				if (smoothGen && !uniformState.local && !atBeginning)
				{
					float fac = (i + 1) / (float)particleNum;
					positionD.Generate(out temPos);
					Vector3 po = Vector3.Zero, pn = Vector3.Zero;
					// One generated point is put through both transforms, so the blend moves along
					// the emitter's motion rather than between two random points.
					Math3D.Vector3TransformCoord(ref temPos, ref lastTransform, ref po);
					Math3D.Vector3TransformCoord(ref temPos, ref uniformState.transform, ref pn);
					pool[index].pos = po * (1 - fac) + pn * fac;
				}
				else if (!uniformState.local)
				{
					// World-space systems transform each generated point by the current emitter
					// transform.
					positionD.Generate(out temPos);
					Math3D.Vector3TransformCoord(ref temPos, ref uniformState.transform,
						ref pool[index].pos);
				}
				else
				{
					// Local systems store the raw domain point and leave placement to the emitter
					// space.
					positionD.Generate(out pool[index].pos);
				}

				// Applied after any emitter transform, so the inverse view acts on the point as
				// stored. It is skipped when the state carries no view.
				if (bindToCamera && (object)uniformState.viewState != null)
				{
					BindToCamera(uniformState.viewState, ref pool[index].pos);
				}

				// Both world-space branches use only the current transform for velocity.
				// TransformNormal applies rotation and scale but no translation, so the emitter's
				// position does not bend the direction.
				if (smoothGen && !uniformState.local && !atBeginning)
				{
					uniformState.velD.Generate(out temVel);
					Vector3.TransformNormal(ref temVel, ref uniformState.transform,
						out pool[index].vel);
				}
				else if (!uniformState.local)
				{
					uniformState.velD.Generate(out temVel);
					Vector3.TransformNormal(ref temVel, ref uniformState.transform,
						out pool[index].vel);
				}
				else
				{
					uniformState.velD.Generate(out pool[index].vel);
				}

				// Adds the emitter's translation since the last run. If it moved by (0,0,2) with
				// inheritVelocity 0.5, each new particle gains (0,0,1). Skipped at the beginning,
				// before lastTransform has been written.
				if (inheritVelocity > 0 && !atBeginning)
				{
					Vector3 dir = uniformState.transform.Translation -
						lastTransform.Translation;
					pool[index].vel += dir * inheritVelocity;
				}

				// PAMove adds velExtend to the position on every run, so a new particle starts
				// with none.
				pool[index].velExtend = Vector3.Zero;

				// RGB comes from colorD and alpha from the X component of alphaD; temVel is reused
				// here as scratch for the colour.
				uniformState.alphaD.Generate(out temColor);
				uniformState.colorD.Generate(out temVel);
				pool[index].color = new Vector4(temVel, temColor.X);

				// Only the X and Y components of the size domain are kept.
				uniformState.sizeD.Generate(out temSize);
				pool[index].size = new Vector2(temSize.X, temSize.Y);

				// Starting age is age plus NRandf noise scaled by age_sigma, rounded by adding 0.5
				// and truncating: 30 with noise 1.2 gives 31, and with noise -1.2 gives 29. PAMove
				// counts up from here, so a higher start reaches PAKillOld's limit sooner.
				pool[index].age = (int)(age + FastFunctions.Instance.NRandf(age_sigma) + 0.5f);

				// Starting angle and spin each take the X component of their domain; temPos is
				// reused as scratch for the spin.
				uniformState.angleD.Generate(out temAngle);
				pool[index].angle = temAngle.X;
				uniformState.rotVelD.Generate(out temPos);
				pool[index].rotVel = temPos.X;

				pool[index].randomSeed = FastFunctions.Instance.Rand.Next();
			}

			// Saved even when no particle was emitted, so the next run interpolates and inherits
			// from this run's transform.
			lastTransform = uniformState.transform;
		}
	}

	/// <summary>
	/// Removes particles whose age has reached a limit. PAMove adds one to age on each run, so a
	/// particle that starts at 30 with a limit of 100 survives 70 moves.
	/// </summary>
	internal class PAKillOld : ParticleActionBase
	{
		public int age_limit;
		public PAKillOld(SFXDataTable dataTable, int start, int duration, int interval, string parameters)
			: base(start, duration, interval)
		{
			// The whole parameter string is one number, rounded to the nearest whole age: "12.6"
			// gives 13.
			float t = Convert.ToSingle(parameters);
			age_limit = (int)(t + 0.5f);
		}

		protected override void Execute(
			SFXDataTable dataTable,
			ref ParticleSystemState uniformState,
			Particle[] pool,
			int[] particles,
			ref int currentParticleCount,
			bool atBeginning)
		{
			int counter = 0;
			// counter is not advanced after a removal, so whatever entry then sits at this
			// position is tested next, against the count as RemoveParticle leaves it.
			while (counter < currentParticleCount)
			{
				int index = particles[counter];
				if (pool[index].age >= age_limit)
				{
					RemoveParticle(particles, ref currentParticleCount, counter);
				}
				else
				{
					++counter;
				}
			}
		}
	}

	/// <summary>
	/// Removes particles according to whether they lie inside its domain. Positions are tested as
	/// stored, which is world space unless the system is local.
	/// </summary>
	internal class PASink : ParticleActionBase
	{
		/// <summary>
		/// True removes particles inside the domain; false removes those outside.
		/// </summary>
		public bool kill_inside;
		public IParticleDomain positionD;

		public PASink(SFXDataTable dataTable, int start, int duration, int interval, string parameters)
			:
			base(start, duration, interval)
		{
			string[] array;
			// Parameters are a nested domain group (type name, then arguments) followed by the
			// kill_inside flag. Fewer than two entries at either level throws.
			if (!Utility.SplitStringGroup(parameters, out array) || array.Length < 2)
			{
				throw new Exception("invalid paramters for PASink");
			}

			string[] array2;
			if (!Utility.SplitStringGroup(array[0], out array2) || array2.Length < 2)
			{
				throw new Exception("invalid paramters for PASink");
			}

			int hashKey = Utility.GetStringHash(array2[0]);
			positionD = ParticleSystem.CreateDomain(hashKey, array2[1]);
			if (positionD == null)
			{
				throw new Exception("invalid paramters for PASink");
			}

			kill_inside = array[1] == "true" || array[1] == "TRUE" || array[1] == "1";
		}

		protected override void Execute(
			SFXDataTable dataTable,
			ref ParticleSystemState uniformState,
			Particle[] pool,
			int[] particles,
			ref int currentParticleCount,
			bool atBeginning)
		{
			int counter = 0;
			while (counter < currentParticleCount)
			{
				int index = particles[counter];
				// A particle is removed when Within equals kill_inside. A particle inside with
				// kill_inside true gives !(true ^ true), so it is removed. A particle inside with
				// kill_inside false gives !(true ^ false), so it is kept. As in PAKillOld, counter
				// only advances past kept entries.
				if (!(positionD.Within(ref pool[index].pos) ^ kill_inside))
				{
					RemoveParticle(particles, ref currentParticleCount, counter);
				}
				else
				{
					++counter;
				}
			}
		}
	}

	/// <summary>
	/// Advances every live particle one step. Age grows by one, and velocity, extended velocity and
	/// spin are added with no time factor, so they are amounts per run.
	/// </summary>
	internal class PAMove : ParticleActionBase
	{
		public PAMove(SFXDataTable dataTable, int start, int duration, int interval, string parameters)
			: base(start, duration, interval)
		{
		}

		protected override void Execute(
			SFXDataTable dataTable,
			ref ParticleSystemState uniformState,
			Particle[] pool,
			int[] particles,
			ref int currentParticleCount,
			bool atBeginning)
		{
			for (int i = 0; i < currentParticleCount; ++i)
			{
				int index = particles[i];
				++pool[index].age;
				pool[index].pos += pool[index].vel;
				pool[index].pos += pool[index].velExtend;
				pool[index].angle += pool[index].rotVel;
			}
		}
	}

	/// <summary>
	/// Replaces the colour generator in the shared state each time it runs. PASource samples that
	/// generator only when creating particles, so particles that already exist keep their colour.
	/// Unlike the other domain actions, it passes the given duration to the base.
	/// </summary>
	internal class PAColorD : ParticleActionBase
	{
		public IParticleDomain domain;

		public PAColorD(SFXDataTable dataTable, int start, int duration, int interval, string parameters)
			: base(start, duration, interval)
		{
			string[] array;
			if (!Utility.SplitStringGroup(parameters, out array) || array.Length < 2)
			{
				throw new Exception("invalid paramters for PAColorD");
			}

			int hashKey = Utility.GetStringHash(array[0]);
			IParticleDomain d = ParticleSystem.CreateDomain(hashKey, array[1]);
			if (d == null)
			{
				throw new Exception("invalid paramters for PAColorD");
			}

			domain = d;
		}

		protected override void Execute(
			SFXDataTable dataTable,
			ref ParticleSystemState uniformState,
			Particle[] pool,
			int[] particles,
			ref int currentParticleCount,
			bool atBeginning)
		{
			uniformState.colorD = domain;
		}
	}

	/// <summary>
	/// Same pattern as PAColorD, for the velocity generator, except that the base receives 1 in
	/// place of the given duration.
	/// </summary>
	internal class PAVelocityD : ParticleActionBase
	{
		public IParticleDomain domain;

		public PAVelocityD(SFXDataTable dataTable, int start, int duration, int interval, string parameters)
			: base(start, 1, interval)
		{
			// Parameters are a domain type name and its arguments, at one level rather than the
			// nested group that PASource and PASink use. Fewer than two entries, or a domain that
			// cannot be built, throws.
			string[] array;
			if (!Utility.SplitStringGroup(parameters, out array) || array.Length < 2)
			{
				throw new Exception("invalid paramters for PAVelocityD");
			}

			int hashKey = Utility.GetStringHash(array[0]);
			IParticleDomain d = ParticleSystem.CreateDomain(hashKey, array[1]);
			if (d == null)
			{
				throw new Exception("invalid paramters for PAVelocityD");
			}

			domain = d;
		}

		protected override void Execute(
			SFXDataTable dataTable,
			ref ParticleSystemState uniformState,
			Particle[] pool,
			int[] particles,
			ref int currentParticleCount,
			bool atBeginning)
		{
			uniformState.velD = domain;
		}
	}

	/// <summary>
	/// Sets rotVelD, the generator PASource reads for each new particle's spin rate; the starting
	/// angle comes from PAAngleD instead. The base receives 1 in place of the given duration.
	/// </summary>
	internal class PARotationD : ParticleActionBase
	{
		public IParticleDomain domain;

		public PARotationD(SFXDataTable dataTable, int start, int duration, int interval, string parameters)
			: base(start, 1, interval)
		{
			string[] array;
			if (!Utility.SplitStringGroup(parameters, out array) || array.Length < 2)
			{
				throw new Exception("invalid paramters for PAVelocityD");
			}

			int hashKey = Utility.GetStringHash(array[0]);
			IParticleDomain d = ParticleSystem.CreateDomain(hashKey, array[1]);
			if (d == null)
			{
				throw new Exception("invalid paramters for PAVelocityD");
			}

			domain = d;
		}

		protected override void Execute(
			SFXDataTable dataTable,
			ref ParticleSystemState uniformState,
			Particle[] pool,
			int[] particles,
			ref int currentParticleCount,
			bool atBeginning)
		{
			uniformState.rotVelD = domain;
		}
	}

	/// <summary>
	/// Sets alphaD, whose X component becomes each new particle's alpha. The base receives 1 in
	/// place of the duration.
	/// </summary>
	internal class PAAlphaD : ParticleActionBase
	{
		public IParticleDomain domain;

		public PAAlphaD(SFXDataTable dataTable, int start, int duration, int interval, string parameters)
			: base(start, 1, interval)
		{
			string[] array;
			if (!Utility.SplitStringGroup(parameters, out array) || array.Length < 2)
			{
				throw new Exception("invalid paramters for PAAlphaD");
			}

			int hashKey = Utility.GetStringHash(array[0]);
			IParticleDomain d = ParticleSystem.CreateDomain(hashKey, array[1]);
			if (d == null)
			{
				throw new Exception("invalid paramters for PAAlphaD");
			}

			domain = d;
		}

		protected override void Execute(
			SFXDataTable dataTable,
			ref ParticleSystemState uniformState,
			Particle[] pool,
			int[] particles,
			ref int currentParticleCount,
			bool atBeginning)
		{
			uniformState.alphaD = domain;
		}
	}

	/// <summary>
	/// Sets sizeD; PASource keeps its X and Y as the particle's two size components. The base
	/// receives 1 in place of the duration.
	/// </summary>
	internal class PASizeD : ParticleActionBase
	{
		public IParticleDomain domain;

		public PASizeD(SFXDataTable dataTable, int start, int duration, int interval, string parameters)
			: base(start, 1, interval)
		{
			string[] array;
			if (!Utility.SplitStringGroup(parameters, out array) || array.Length < 2)
			{
				throw new Exception("invalid paramters for PASizeD");
			}

			int hashKey = Utility.GetStringHash(array[0]);
			IParticleDomain d = ParticleSystem.CreateDomain(hashKey, array[1]);
			if (d == null)
			{
				throw new Exception("invalid paramters for PASizeD");
			}

			domain = d;
		}

		protected override void Execute(
			SFXDataTable dataTable,
			ref ParticleSystemState uniformState,
			Particle[] pool,
			int[] particles,
			ref int currentParticleCount,
			bool atBeginning)
		{
			uniformState.sizeD = domain;
		}
	}

	/// <summary>
	/// Sets angleD, whose X component gives each new particle's starting angle. The base receives 1
	/// in place of the duration.
	/// </summary>
	internal class PAAngleD : ParticleActionBase
	{
		public IParticleDomain domain;

		public PAAngleD(SFXDataTable dataTable, int start, int duration, int interval, string parameters)
			: base(start, 1, interval)
		{
			string[] array;
			if (!Utility.SplitStringGroup(parameters, out array) || array.Length < 2)
			{
				throw new Exception("invalid paramters for PAAngleD");
			}

			int hashKey = Utility.GetStringHash(array[0]);
			IParticleDomain d = ParticleSystem.CreateDomain(hashKey, array[1]);
			if (d == null)
			{
				throw new Exception("invalid paramters for PAAngleD");
			}

			domain = d;
		}

		protected override void Execute(
			SFXDataTable dataTable,
			ref ParticleSystemState uniformState,
			Particle[] pool,
			int[] particles,
			ref int currentParticleCount,
			bool atBeginning)
		{
			uniformState.angleD = domain;
		}
	}

	/// <summary>
	/// Eases the RGB of particles inside an age window toward a fixed colour, leaving alpha
	/// unchanged.
	/// </summary>
	internal class PAColorTarget : ParticleActionBase
	{
		public Vector3 color;
		/// <summary>
		/// Share of the remaining gap closed on each run. Easing red from 0 toward 1 with 0.1 gives
		/// 0.1, then 0.19, then 0.271. A factor of 1 snaps straight to the target, and a factor
		/// above 1 passes beyond it.
		/// </summary>
		public float scaleFac;
		/// <summary>
		/// Age window bounds: the lower bound is inclusive, the upper exclusive, and a bound of
		/// zero or below is ignored.
		/// </summary>
		public int age_limitMin;
		public int age_limitMax;

		public PAColorTarget(SFXDataTable dataTable, int start, int duration, int interval, string parameters)
			:
			base(start, duration, interval)
		{
			string[] array;
			if (!Utility.SplitStringGroup(parameters, out array) || array.Length < 2)
			{
				throw new Exception("invalid paramters for PAColorTarget");
			}

			color = Utility.GetVector3FromString(array[0]);
			scaleFac = Convert.ToSingle(array[1]);

			Vector2 v = Vector2.Zero;
			// An optional third entry "min max" sets the window; without it both bounds are zero
			// and every particle matches. Values round to the nearest whole age: "9.6 20" selects
			// ages 10 to 19. A bound such as -3 rounds to -2 and is ignored.
			if (array.Length > 2)
			{
				v = Utility.GetVector2FromString(array[2]);
			}

			age_limitMin = (int)(v.X + 0.5f);
			age_limitMax = (int)(v.Y + 0.5f);
		}

		protected override void Execute(
			SFXDataTable dataTable,
			ref ParticleSystemState uniformState,
			Particle[] pool,
			int[] particles,
			ref int currentParticleCount,
			bool atBeginning)
		{
			// The bound checks pick one of four loops: both bounds, lower only, upper only, or
			// none. The same layout repeats in every target and random action below.
			if (age_limitMin > 0)
			{
				if (age_limitMax > 0)
				{
					for (int i = 0; i < currentParticleCount; ++i)
					{
						int index = particles[i];
						if (pool[index].age >= age_limitMin && pool[index].age < age_limitMax)
						{
							Vector3 d = new Vector3(
								color.X - pool[index].color.X,
								color.Y - pool[index].color.Y,
								color.Z - pool[index].color.Z);
							// W of the added vector is 0, so alpha stays as it was.
							pool[index].color += new Vector4(d * scaleFac, 0);
						}
					}
				}
				else
				{
					for (int i = 0; i < currentParticleCount; ++i)
					{
						int index = particles[i];
						if (pool[index].age >= age_limitMin)
						{
							Vector3 d = new Vector3(
								color.X - pool[index].color.X,
								color.Y - pool[index].color.Y,
								color.Z - pool[index].color.Z);
							pool[index].color += new Vector4(d * scaleFac, 0);
						}
					}
				}
			}
			else
			{
				if (age_limitMax > 0)
				{
					for (int i = 0; i < currentParticleCount; ++i)
					{
						int index = particles[i];
						if (pool[index].age < age_limitMax)
						{
							Vector3 d = new Vector3(
								color.X - pool[index].color.X,
								color.Y - pool[index].color.Y,
								color.Z - pool[index].color.Z);
							pool[index].color += new Vector4(d * scaleFac, 0);
						}
					}
				}
				else
				{
					for (int i = 0; i < currentParticleCount; ++i)
					{
						int index = particles[i];
						Vector3 d = new Vector3(
							color.X - pool[index].color.X,
							color.Y - pool[index].color.Y,
							color.Z - pool[index].color.Z);
						pool[index].color += new Vector4(d * scaleFac, 0);
					}
				}
			}
		}
	}

	/// <summary>
	/// Sets the RGB of particles in the age window to a colour blended between color0 and color1,
	/// keeping each particle's alpha.
	/// </summary>
	internal class PAColorRandom : ParticleActionBase
	{
		public Vector3 color0;
		public Vector3 color1;
		public int age_limitMin;
		public int age_limitMax;

		public PAColorRandom(SFXDataTable dataTable, int start, int duration, int interval, string parameters)
			:
			base(start, duration, interval)
		{
			string[] array;
			if (!Utility.SplitStringGroup(parameters, out array) || array.Length < 2)
			{
				throw new Exception("invalid paramters for PAColorTarget");
			}

			color0 = Utility.GetVector3FromString(array[0]);
			color1 = Utility.GetVector3FromString(array[1]);

			Vector2 v = Vector2.Zero;
			if (array.Length > 2)
			{
				v = Utility.GetVector2FromString(array[2]);
			}

			age_limitMin = (int)(v.X + 0.5f);
			age_limitMax = (int)(v.Y + 0.5f);
		}

		protected override void Execute(
			SFXDataTable dataTable,
			ref ParticleSystemState uniformState,
			Particle[] pool,
			int[] particles,
			ref int currentParticleCount,
			bool atBeginning)
		{
			// One t is drawn per run, not per particle, so every matching particle gets the same
			// colour on this run. t = 0.25 gives 0.75 of color0 plus 0.25 of color1.
			float t = FastFunctions.Instance.FastRand();
			Vector3 v = color0 * (1 - t) + color1 * t;

			if (age_limitMin > 0)
			{
				if (age_limitMax > 0)
				{
					for (int i = 0; i < currentParticleCount; ++i)
					{
						int index = particles[i];
						if (pool[index].age >= age_limitMin && pool[index].age < age_limitMax)
						{
							pool[index].color = new Vector4(v.X, v.Y, v.Z, pool[index].color.W);
						}
					}
				}
				else
				{
					for (int i = 0; i < currentParticleCount; ++i)
					{
						int index = particles[i];
						if (pool[index].age >= age_limitMin)
						{
							pool[index].color = new Vector4(v.X, v.Y, v.Z, pool[index].color.W);
						}
					}
				}
			}
			else
			{
				if (age_limitMax > 0)
				{
					for (int i = 0; i < currentParticleCount; ++i)
					{
						int index = particles[i];
						if (pool[index].age < age_limitMax)
						{
							pool[index].color = new Vector4(v.X, v.Y, v.Z, pool[index].color.W);
						}
					}
				}
				else
				{
					for (int i = 0; i < currentParticleCount; ++i)
					{
						int index = particles[i];
						pool[index].color = new Vector4(v.X, v.Y, v.Z, pool[index].color.W);
					}
				}
			}
		}
	}

	/// <summary>
	/// Eases alpha (color.W) toward alpha by scaleFac per run inside the age window. Going from 1
	/// toward 0 with 0.5 gives 0.5, 0.25, then 0.125.
	/// </summary>
	internal class PAAlphaTarget : ParticleActionBase
	{
		public float alpha;
		public float scaleFac;
		public int age_limitMin;
		public int age_limitMax;

		public PAAlphaTarget(SFXDataTable dataTable, int start, int duration, int interval, string parameters)
			:
			base(start, duration, interval)
		{
			string[] array;
			if (!Utility.SplitStringGroup(parameters, out array) || array.Length < 2)
			{
				throw new Exception("invalid paramters for PAAlphaTarget");
			}

			alpha = Convert.ToSingle(array[0]);
			scaleFac = Convert.ToSingle(array[1]);

			Vector2 v = Vector2.Zero;
			if (array.Length > 2)
			{
				v = Utility.GetVector2FromString(array[2]);
			}

			age_limitMin = (int)(v.X + 0.5f);
			age_limitMax = (int)(v.Y + 0.5f);
		}

		protected override void Execute(
			SFXDataTable dataTable,
			ref ParticleSystemState uniformState,
			Particle[] pool,
			int[] particles,
			ref int currentParticleCount,
			bool atBeginning)
		{
			if (age_limitMin > 0)
			{
				if (age_limitMax > 0)
				{
					for (int i = 0; i < currentParticleCount; ++i)
					{
						int index = particles[i];
						if (pool[index].age >= age_limitMin && pool[index].age < age_limitMax)
						{
							pool[index].color.W += (alpha - pool[index].color.W) * scaleFac;
						}
					}
				}
				else
				{
					for (int i = 0; i < currentParticleCount; ++i)
					{
						int index = particles[i];
						if (pool[index].age >= age_limitMin)
						{
							pool[index].color.W += (alpha - pool[index].color.W) * scaleFac;
						}
					}
				}
			}
			else
			{
				if (age_limitMax > 0)
				{
					for (int i = 0; i < currentParticleCount; ++i)
					{
						int index = particles[i];
						if (pool[index].age < age_limitMax)
						{
							pool[index].color.W += (alpha - pool[index].color.W) * scaleFac;
						}
					}
				}
				else
				{
					for (int i = 0; i < currentParticleCount; ++i)
					{
						int index = particles[i];
						pool[index].color.W += (alpha - pool[index].color.W) * scaleFac;
					}
				}
			}
		}
	}

	/// <summary>
	/// Sets the alpha of particles in the window to a blend of alpha0 and alpha1. There is one
	/// random draw per run, shared by all matching particles.
	/// </summary>
	internal class PAAlphaRandom : ParticleActionBase
	{
		public float alpha0;
		public float alpha1;
		public int age_limitMin;
		public int age_limitMax;

		public PAAlphaRandom(SFXDataTable dataTable, int start, int duration, int interval, string parameters)
			:
			base(start, duration, interval)
		{
			string[] array;
			if (!Utility.SplitStringGroup(parameters, out array) || array.Length < 2)
			{
				throw new Exception("invalid paramters for PAAlphaTarget");
			}

			alpha0 = Convert.ToSingle(array[0]);
			alpha1 = Convert.ToSingle(array[1]);

			Vector2 v = Vector2.Zero;
			if (array.Length > 2)
			{
				v = Utility.GetVector2FromString(array[2]);
			}

			age_limitMin = (int)(v.X + 0.5f);
			age_limitMax = (int)(v.Y + 0.5f);
		}

		protected override void Execute(
			SFXDataTable dataTable,
			ref ParticleSystemState uniformState,
			Particle[] pool,
			int[] particles,
			ref int currentParticleCount,
			bool atBeginning)
		{
			// For example, t = 0.5 with alpha0 0.2 and alpha1 0.8 gives 0.5 for every matching
			// particle on this run.
			float t = FastFunctions.Instance.FastRand();
			float v = alpha0 * (1 - t) + alpha1 * t;

			if (age_limitMin > 0)
			{
				if (age_limitMax > 0)
				{
					for (int i = 0; i < currentParticleCount; ++i)
					{
						int index = particles[i];
						if (pool[index].age >= age_limitMin && pool[index].age < age_limitMax)
						{
							pool[index].color.W = v;
						}
					}
				}
				else
				{
					for (int i = 0; i < currentParticleCount; ++i)
					{
						int index = particles[i];
						if (pool[index].age >= age_limitMin)
						{
							pool[index].color.W = v;
						}
					}
				}
			}
			else
			{
				if (age_limitMax > 0)
				{
					for (int i = 0; i < currentParticleCount; ++i)
					{
						int index = particles[i];
						if (pool[index].age < age_limitMax)
						{
							pool[index].color.W = v;
						}
					}
				}
				else
				{
					for (int i = 0; i < currentParticleCount; ++i)
					{
						int index = particles[i];
						pool[index].color.W = v;
					}
				}
			}
		}
	}

	/// <summary>
	/// Eases size toward a target, with a separate easing factor for each axis.
	/// </summary>
	internal class PASizeTarget : ParticleActionBase
	{
		public Vector2 size;
		/// <summary>
		/// The X and Y factors apply independently: size (4,4) eased toward (8,0) with factors
		/// (0.5,0) becomes (6,4), because the Y gap of -4 is scaled by zero.
		/// </summary>
		public Vector2 scaleFac;
		public int age_limitMin;
		public int age_limitMax;

		public PASizeTarget(SFXDataTable dataTable, int start, int duration, int interval, string parameters)
			: base(start, duration, interval)
		{
			string[] array;
			if (!Utility.SplitStringGroup(parameters, out array) || array.Length < 2)
			{
				throw new Exception("invalid paramters for PASizeTarget");
			}

			size = Utility.GetVector2FromString(array[0]);
			scaleFac = Utility.GetVector2FromString(array[1]);

			Vector2 v = Vector2.Zero;
			if (array.Length > 2)
			{
				v = Utility.GetVector2FromString(array[2]);
			}

			age_limitMin = (int)(v.X + 0.5f);
			age_limitMax = (int)(v.Y + 0.5f);
		}

		protected override void Execute(
			SFXDataTable dataTable,
			ref ParticleSystemState uniformState,
			Particle[] pool,
			int[] particles,
			ref int currentParticleCount,
			bool atBeginning)
		{
			if (age_limitMin > 0)
			{
				if (age_limitMax > 0)
				{
					for (int i = 0; i < currentParticleCount; ++i)
					{
						int index = particles[i];
						if (pool[index].age >= age_limitMin && pool[index].age < age_limitMax)
						{
							Vector2 s = size - pool[index].size;
							pool[index].size += new Vector2(s.X * scaleFac.X, s.Y * scaleFac.Y);
						}
					}
				}
				else
				{
					for (int i = 0; i < currentParticleCount; ++i)
					{
						int index = particles[i];
						if (pool[index].age >= age_limitMin)
						{
							Vector2 s = size - pool[index].size;
							pool[index].size += new Vector2(s.X * scaleFac.X, s.Y * scaleFac.Y);
						}
					}
				}
			}
			else
			{
				if (age_limitMax > 0)
				{
					for (int i = 0; i < currentParticleCount; ++i)
					{
						int index = particles[i];
						if (pool[index].age < age_limitMax)
						{
							Vector2 s = size - pool[index].size;
							pool[index].size += new Vector2(s.X * scaleFac.X, s.Y * scaleFac.Y);
						}
					}
				}
				else
				{
					for (int i = 0; i < currentParticleCount; ++i)
					{
						int index = particles[i];
						Vector2 s = size - pool[index].size;
						pool[index].size += new Vector2(s.X * scaleFac.X, s.Y * scaleFac.Y);
					}
				}
			}
		}
	}

	/// <summary>
	/// Eases velocity toward vel by scaleFac per run within the age window; PAMove then adds the
	/// result to position. velExtend is left untouched.
	/// </summary>
	internal class PAVelocityTarget : ParticleActionBase
	{
		public Vector3 vel;
		public float scaleFac;
		public int age_limitMin;
		public int age_limitMax;

		public PAVelocityTarget(
			SFXDataTable dataTable,
			int start,
			int duration,
			int interval,
			string parameters)
			:
			base(start, duration, interval)
		{
			string[] array;
			if (!Utility.SplitStringGroup(parameters, out array) || array.Length < 2)
			{
				throw new Exception("invalid paramters for PAVelocityTarget");
			}

			vel = Utility.GetVector3FromString(array[0]);
			scaleFac = Convert.ToSingle(array[1]);

			Vector2 v = Vector2.Zero;
			if (array.Length > 2)
			{
				v = Utility.GetVector2FromString(array[2]);
			}

			age_limitMin = (int)(v.X + 0.5f);
			age_limitMax = (int)(v.Y + 0.5f);
		}

		protected override void Execute(
			SFXDataTable dataTable,
			ref ParticleSystemState uniformState,
			Particle[] pool,
			int[] particles,
			ref int currentParticleCount,
			bool atBeginning)
		{
			if (age_limitMin > 0)
			{
				if (age_limitMax > 0)
				{
					for (int i = 0; i < currentParticleCount; ++i)
					{
						int index = particles[i];
						if (pool[index].age >= age_limitMin && pool[index].age < age_limitMax)
						{
							// A velocity of (0,0,0) eased toward (2,0,0) with 0.5 becomes (1,0,0),
							// then (1.5,0,0).
							pool[index].vel += (vel - pool[index].vel) * scaleFac;
						}
					}
				}
				else
				{
					for (int i = 0; i < currentParticleCount; ++i)
					{
						int index = particles[i];
						if (pool[index].age >= age_limitMin)
						{
							pool[index].vel += (vel - pool[index].vel) * scaleFac;
						}
					}
				}
			}
			else
			{
				if (age_limitMax > 0)
				{
					for (int i = 0; i < currentParticleCount; ++i)
					{
						int index = particles[i];
						if (pool[index].age < age_limitMax)
						{
							pool[index].vel += (vel - pool[index].vel) * scaleFac;
						}
					}
				}
				else
				{
					for (int i = 0; i < currentParticleCount; ++i)
					{
						int index = particles[i];
						pool[index].vel += (vel - pool[index].vel) * scaleFac;
					}
				}
			}
		}
	}

	/// <summary>
	/// Eases the spin rate rotVel toward rot within the age window, leaving the angle itself alone;
	/// PAMove adds rotVel to angle on each run.
	/// </summary>
	internal class PARotationTarget : ParticleActionBase
	{
		public float rot;
		public float scaleFac;
		public int age_limitMin;
		public int age_limitMax;

		public PARotationTarget(
			SFXDataTable dataTable,
			int start,
			int duration,
			int interval,
			string parameters)
			:
			base(start, duration, interval)
		{
			string[] array;
			if (!Utility.SplitStringGroup(parameters, out array) || array.Length < 2)
			{
				throw new Exception("invalid paramters for PARotationTarget");
			}

			rot = Convert.ToSingle(array[0]);
			scaleFac = Convert.ToSingle(array[1]);

			Vector2 v = Vector2.Zero;
			if (array.Length > 2)
			{
				v = Utility.GetVector2FromString(array[2]);
			}

			age_limitMin = (int)(v.X + 0.5f);
			age_limitMax = (int)(v.Y + 0.5f);
		}

		protected override void Execute(
			SFXDataTable dataTable,
			ref ParticleSystemState uniformState,
			Particle[] pool,
			int[] particles,
			ref int currentParticleCount,
			bool atBeginning)
		{
			if (age_limitMin > 0)
			{
				if (age_limitMax > 0)
				{
					for (int i = 0; i < currentParticleCount; ++i)
					{
						int index = particles[i];
						if (pool[index].age >= age_limitMin && pool[index].age < age_limitMax)
						{
							// A spin of 0.2 eased toward 0 with 0.5 becomes 0.1, then 0.05, so the
							// rotation slows but never quite stops.
							pool[index].rotVel += (rot - pool[index].rotVel) * scaleFac;
						}
					}
				}
				else
				{
					for (int i = 0; i < currentParticleCount; ++i)
					{
						int index = particles[i];
						if (pool[index].age >= age_limitMin)
						{
							pool[index].rotVel += (rot - pool[index].rotVel) * scaleFac;
						}
					}
				}
			}
			else
			{
				if (age_limitMax > 0)
				{
					for (int i = 0; i < currentParticleCount; ++i)
					{
						int index = particles[i];
						if (pool[index].age < age_limitMax)
						{
							pool[index].rotVel += (rot - pool[index].rotVel) * scaleFac;
						}
					}
				}
				else
				{
					for (int i = 0; i < currentParticleCount; ++i)
					{
						int index = particles[i];
						pool[index].rotVel += (rot - pool[index].rotVel) * scaleFac;
					}
				}
			}
		}
	}
}
