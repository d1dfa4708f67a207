/*
 * Holds particle actions that either emit particles or change live ones. Each constructor splits
 * its parameter string with Utility.SplitStringGroup and throws an Exception when the split fails
 * or too few groups come back. Each Execute override walks the first currentParticleCount entries
 * of particles, uses each entry as an index into pool, and edits that Particle in place; most
 * actions skip particles whose age falls outside a configured window. PASourceV adds particles and
 * fills them from the domains held on ParticleSystemState, and PAVelocityDiscDV puts its cone into
 * that state's velD, which PASourceV reads. Handles into SFXDataTable are resolved once at
 * construction, and the values behind them are read again on every execution.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using com.talrerex.HurricaneXOL.Engine;
using com.talrerex.HurricaneXOL.Base;
using Engine.Base;

namespace Engine.Scene
{
    /// <summary>
    /// Adds a fixed vector to the velocity of each particle in an optional age window, once per
    /// execution and with no time scaling.
    /// </summary>
    internal class PAGravity : ParticleActionBase
    {
        /// <summary>
        /// Lower age bound, inclusive; a value of zero or less turns the bound off.
        /// </summary>
        public int age_limitMin;
        /// <summary>
        /// Upper age bound, exclusive; a value of zero or less turns the bound off.
        /// </summary>
        public int age_limitMax;
        public Vector3 gravity;
        /// <summary>
        /// Expects two groups: the gravity vector, then a two-component age window.
        /// </summary>
        public PAGravity(SFXDataTable dataTable, int start, int duration, int interval, string parameters)
            : base(start, duration, interval)
        {
            Vector2 age_limit = Vector2.Zero;
            string[] strGroup;
            bool allSuccess = Utility.SplitStringGroup(parameters, out strGroup);
            if (!allSuccess || strGroup.Length < 2)
            {
                throw new Exception("invalid paramters for PAGravity");
            }
            gravity = Utility.GetVector3FromString(strGroup[0]);
            age_limit = Utility.GetVector2FromString(strGroup[1]);
            // Adding 0.5 before the int cast rounds non-negative values to the nearest integer, so
            // a bound of 2.6 becomes 3 and 2.4 becomes 2.
            age_limitMin = (int)(age_limit.X + 0.5f);
            age_limitMax = (int)(age_limit.Y + 0.5f);
        }
        protected override void Execute(SFXDataTable dataTable, ref ParticleSystemState uniformState, Particle[] pool, int[] particles, ref int currentParticleCount, bool atBeginning)
        {
            // The four branches choose the age test once per call, not once per particle, so the
            // loop with both bounds off has no test at all.
            if (age_limitMin > 0)
            {
                if (age_limitMax > 0)
                {
                    for (int i = 0; i < currentParticleCount; ++i)
                    {
                        int handle = particles[i];
                        if (pool[handle].age >= age_limitMin && pool[handle].age < age_limitMax)
                        {
                            pool[handle].vel += gravity;
                        }
                    }
                }
                else
                {
                    for (int i = 0; i < currentParticleCount; ++i)
                    {
                        int handle = particles[i];
                        if (pool[handle].age >= age_limitMin)
                        {
                            pool[handle].vel += gravity;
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
                        int handle = particles[i];
                        if (pool[handle].age < age_limitMax)
                        {
                            pool[handle].vel += gravity;
                        }
                    }
                }
                else
                {
                    for (int i = 0; i < currentParticleCount; ++i)
                    {
                        int handle = particles[i];
                        pool[handle].vel += gravity;
                    }
                }
            }
        }
    }
    /// <summary>
    /// Moves each particle in an optional age window a fixed distance per execution toward a point
    /// read from the data table, and lands it on the point once it is close enough.
    /// </summary>
    internal class PAMoveToTarget : ParticleActionBase
    {
        public int age_limitMin;
        public int age_limitMax;
        /// <summary>
        /// Step length per execution.
        /// </summary>
        public float sp;
        /// <summary>
        /// Square of sp, so the distance check needs no square root.
        /// </summary>
        public float sp2;
        /// <summary>
        /// Data table handle for the target position.
        /// </summary>
        public int _targetID;
        /// <summary>
        /// Expects three groups: the name of the target data entry, the step length, and a
        /// two-component age window.
        /// </summary>
        public PAMoveToTarget(SFXDataTable dataTable, int start, int duration, int interval, string parameters)
            : base(start, duration, interval)
        {
            Vector2 age_limit = Vector2.Zero;
            string[] strGroup;
            bool allSuccess = Utility.SplitStringGroup(parameters, out strGroup);
            if (!allSuccess || strGroup.Length < 3)
            {
                throw new Exception("invalid paramters for PAMoveToTarget");
            }
            // The name is hashed and looked up in the data table, and a negative handle rejects
            // the whole action.
            _targetID = dataTable.GetDataHandleByID(Utility.GetStringHash(strGroup[0]));
            if (_targetID < 0)
            {
                throw new Exception("invalid paramters for PAMoveToTarget");
            }
            sp = Convert.ToSingle(strGroup[1]);
            age_limit = Utility.GetVector2FromString(strGroup[2]);
            // Rounded the same way as in PAGravity, and zero or less turns a bound off.
            age_limitMin = (int)(age_limit.X + 0.5f);
            age_limitMax = (int)(age_limit.Y + 0.5f);
            sp2 = sp * sp;
        }
        protected override void Execute(SFXDataTable dataTable, ref ParticleSystemState uniformState, Particle[] pool, int[] particles, ref int currentParticleCount, bool atBeginning)
        {
            Vector3 v = Vector3.Zero;
            // The target is read again on each call, so a target that moves in the data table is
            // followed.
            dataTable.GetData(_targetID, ref v);
            Vector3 disP;
            if (age_limitMin > 0)
            {
                if (age_limitMax > 0)
                {
                    for (int i = 0; i < currentParticleCount; ++i)
                    {
                        int handle = particles[i];
                        if (pool[handle].age >= age_limitMin && pool[handle].age < age_limitMax)
                        {
                            disP = v - pool[handle].pos;
                            // Comparing squared lengths means a particle 1.5 from the target with
                            // sp 2 snaps onto it, while one 5 away moves 2 units and ends 3 away.
                            // A particle already on the target gets a zero distance, takes this
                            // branch, and so never reaches Normalize with a zero vector.
                            if (Vector3.Dot(disP, disP) <= sp2)
                            {
                                pool[handle].pos = v;
                                continue;
                            }
                            disP.Normalize();
                            pool[handle].pos += disP * sp ;
                        }
                    }
                }
                else
                {
                    for (int i = 0; i < currentParticleCount; ++i)
                    {
                        int handle = particles[i];
                        if (pool[handle].age >= age_limitMin)
                        {
                            disP = v - pool[handle].pos;
                            if (Vector3.Dot(disP, disP) <= sp2)
                            {
                                pool[handle].pos = v;
                                continue;
                            }
                            disP.Normalize();
                            pool[handle].pos += disP * sp ;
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
                        int handle = particles[i];
                        if (pool[handle].age < age_limitMax)
                        {
                            disP = v - pool[handle].pos;
                            if (Vector3.Dot(disP, disP) <= sp2)
                            {
                                pool[handle].pos = v;
                                continue;
                            }
                            disP.Normalize();
                            pool[handle].pos += disP * sp ;
                        }
                    }
                }
                else
                {
                    for (int i = 0; i < currentParticleCount; ++i)
                    {
                        int handle = particles[i];
                        disP = v - pool[handle].pos;
                        if (Vector3.Dot(disP, disP) <= sp2)
                        {
                            pool[handle].pos = v;
                            continue;
                        }
                        disP.Normalize();
                        pool[handle].pos += disP * sp ;
                    }
                }
            }

        }
    }
    /// <summary>
    /// Scales velocity and the extra velocity component by a per-axis factor, only for particles
    /// whose squared speed lies inside a configured band.
    /// </summary>
    internal class PADamping : ParticleActionBase
    {

        /// <summary>
        /// Compared against squared speed, so a lower speed limit of 3 is written as 9.
        /// </summary>
        public float lowSqr;
        /// <summary>
        /// Upper limit of the band, also a squared speed.
        /// </summary>
        public float highSqr;
        public Vector3 damping;
        /// <summary>
        /// Expects three groups: the per-axis damping vector, then the low and high squared-speed
        /// limits.
        /// </summary>
        public PADamping(SFXDataTable dataTable, int start, int duration, int interval, string parameters)
            : base(start, duration, interval)
        {

            string[] strGroup;
            bool allSuccess = Utility.SplitStringGroup(parameters, out strGroup);
            if (!allSuccess || strGroup.Length < 3)
            {
                throw new Exception("invalid paramters for PADamping");
            }
            damping = Utility.GetVector3FromString(strGroup[0]);
            lowSqr = Convert.ToSingle(strGroup[1]);
            highSqr = Convert.ToSingle(strGroup[2]);

        }
        protected override void Execute(SFXDataTable dataTable, ref ParticleSystemState uniformState, Particle[] pool, int[] particles, ref int currentParticleCount, bool atBeginning)
        {
            for (int i = 0; i < currentParticleCount; ++i)
            {
                int handle = particles[i];
                float squaredVelocity;
                Vector3.Dot(ref pool[handle].vel, ref pool[handle].vel, out squaredVelocity);
                // Both limits are inclusive, so a particle whose squared speed equals either limit
                // is still damped.
                if (squaredVelocity < lowSqr || squaredVelocity > highSqr)
                    continue;
                // The multiplication is component by component, so a damping of (1, 0.5, 1) halves
                // only the Y component.
                Vector3.Multiply(ref pool[handle].vel, ref damping, out pool[handle].vel);
                Vector3.Multiply(ref pool[handle].velExtend, ref damping, out pool[handle].velExtend);
            }
        }
    }
    /// <summary>
    /// Pulls velocity and the extra velocity component toward a wind vector by a fixed fraction per
    /// execution, for particles in an age window.
    /// </summary>
    internal class PADrag : ParticleActionBase
    {
        public int age_limitMin;
        public int age_limitMax;
        public Vector3 vWind;
        /// <summary>
        /// Fraction of the gap to the wind that is closed per execution.
        /// </summary>
        public float fDrag;
        /// <summary>
        /// Expects three groups: the wind vector, the drag fraction, and a two-component age window
        /// whose values are truncated, not rounded.
        /// </summary>
        public PADrag(SFXDataTable dataTable, int start, int duration, int interval, string parameters)
            : base(start, duration, interval)
        {

            string[] strGroup;
            bool allSuccess = Utility.SplitStringGroup(parameters, out strGroup);
            if (!allSuccess || strGroup.Length < 3)
            {
                throw new Exception("invalid paramters for PADamping");
            }
            vWind = Utility.GetVector3FromString(strGroup[0]);
            fDrag = Convert.ToSingle(strGroup[1]);
            Vector2 age_limit = Utility.GetVector2FromString(strGroup[2]);
            age_limitMin = (int)age_limit.X;
            age_limitMax = (int)age_limit.Y;
        }
        protected override void Execute(SFXDataTable dataTable, ref ParticleSystemState uniformState, Particle[] pool, int[] particles, ref int currentParticleCount, bool atBeginning)
        {
            // An upper bound of exactly -1 means no upper limit; any other value is an exclusive
            // upper bound.
            if (age_limitMax == -1)
            {
                for (int i = 0; i < currentParticleCount; ++i)
                {
                    int handle = particles[i];
                    if (pool[handle].age >= age_limitMin)
                    {
                        // With fDrag 0.1, a wind of 0 and a velocity of 10, velocity becomes 9,
                        // then 8.1 on the next call, approaching the wind value geometrically.
                        pool[handle].vel += (vWind - pool[handle].vel) * fDrag;
                        pool[handle].velExtend += (vWind - pool[handle].velExtend) * fDrag;
                    }
                }
            }
            else
            {

                for (int i = 0; i < currentParticleCount; ++i)
                {
                    int handle = particles[i];
                    if (pool[handle].age >= age_limitMin && pool[handle].age < age_limitMax)
                    {
                        pool[handle].vel += (vWind - pool[handle].vel) * fDrag;
                        pool[handle].velExtend += (vWind - pool[handle].velExtend) * fDrag;
                    }
                }
            }
        }

    }
    /// <summary>
    /// Makes each particle in an age window spiral by setting its extra velocity component to the
    /// step along a circle, turned to match the particle's direction of travel.
    /// </summary>
    internal class PATurbulence : ParticleActionBase
    {
        public int age_limitMin;
        public int age_limitMax;
        /// <summary>
        /// Radius of the circle the offset traces.
        /// </summary>
        public float fTurbulenceSize;
        /// <summary>
        /// Rotation rate in degrees per unit of particle age.
        /// </summary>
        public float fTurbulenceSpeed;//angle
        /// <summary>
        /// Expects three groups: circle radius, rotation rate in degrees, and a two-component age
        /// window that is truncated.
        /// </summary>
        public PATurbulence(SFXDataTable dataTable, int start, int duration, int interval, string parameters)
            : base(start, duration, interval)
        {
            string[] strGroup;
            bool allSuccess = Utility.SplitStringGroup(parameters, out strGroup);
            if (!allSuccess || strGroup.Length < 3)
            {
                throw new Exception("invalid paramters for PATurbulence");
            }
            fTurbulenceSize = Convert.ToSingle(strGroup[0]);
            fTurbulenceSpeed = Convert.ToSingle(strGroup[1]);
            Vector2 age_limit = Utility.GetVector2FromString(strGroup[2]);
            age_limitMin = (int)age_limit.X;
            age_limitMax = (int)age_limit.Y;
        }

        /// <summary>
        /// Returns the point on a circle of radius fTurbulenceSize at angle fTurbulenceSpeed times
        /// the age, with the angle converted from degrees to radians.
        /// </summary>
        private Vector2 VortexRotation(float fCurrentAge)
        {
            float fAngularRate = MathHelper.ToRadians(fTurbulenceSpeed);
            float RotationRadius = fTurbulenceSize;
            Vector2 v2Ret;
            Vector2 v2S = Vector2.Zero;
            v2S.X = (float)Math.Cos(fAngularRate*fCurrentAge);
            v2S.Y = (float)Math.Sin(fAngularRate*fCurrentAge);
            v2S *= RotationRadius;
            v2Ret = v2S;
            return v2Ret;
        }

        // compute the extra velocity offset based on the age
        private void TurbulencePosition(ref Particle p)
        {

            // The difference between the circle points at age+1 and at age is the chord covered in
            // one unit of age. With a rate of 90 and a radius of 1 at age 0, that gives (0, 1) -
            // (1, 0) = (-1, 1).
            Vector2 v = VortexRotation(p.age + 1);
            v -= VortexRotation(p.age);
            Vector3 offset = new Vector3(v, 0);

            // align the offset to the direction particle is moving in...
            float slsq = p.vel.LengthSquared();
            // The float.Epsilon test keeps a stopped particle from dividing by zero when its
            // velocity is turned into a unit vector.
            if (slsq > float.Epsilon)
            {
                // The offset lies in the XY plane, so its frame is built from +Z and the unit
                // velocity.
                Matrix align = Math3D.SetRotationV0V1(new Vector3(0.0f, 0.0f, 1f), p.vel / (float)Math.Sqrt(slsq));
                // align this vector
                p.velExtend = Math3D.Vector3TransformCoord(offset, align);
            }
            else
            {
                // A stopped particle gets the offset unturned, in the XY plane.
                p.velExtend = offset;
            }
        }
        /// <summary>
        /// The result replaces velExtend instead of adding to it, so each execution sets the spiral
        /// step again for the current age.
        /// </summary>
        protected override void Execute(SFXDataTable dataTable, ref ParticleSystemState uniformState, Particle[] pool, int[] particles, ref int currentParticleCount, bool atBeginning)
        {
            if (age_limitMax == -1)
            {
                for (int i = 0; i < currentParticleCount; ++i)
                {
                    int handle = particles[i];
                    if (pool[handle].age >= age_limitMin)
                    {
                        TurbulencePosition(ref pool[handle]);
                    }
                }
            }
            else
            {

                for (int i = 0; i < currentParticleCount; ++i)
                {
                    int handle = particles[i];
                    if (pool[handle].age >= age_limitMin && pool[handle].age < age_limitMax) 
                    {
                        TurbulencePosition(ref pool[handle]);
                    }
                }
            }
        }
    }
    /// <summary>
    /// Adds a random vector from Math3D.SphereRandom to the velocity of each particle in an age
    /// window, drawn separately for each particle on each execution.
    /// </summary>
    internal class PATurbulence3D : ParticleActionBase
    {
        public int age_limitMin;
        public int age_limitMax;
        public float fTurbulence3DSpeed;
        /// <summary>
        /// Expects two groups: the value passed to SphereRandom, then a two-component age window
        /// that is truncated.
        /// </summary>
        public PATurbulence3D(SFXDataTable dataTable, int start, int duration, int interval, string parameters)
            : base(start, duration, interval)
        {
            string[] strGroup;
            bool allSuccess = Utility.SplitStringGroup(parameters, out strGroup);
            if (!allSuccess || strGroup.Length < 2)
            {
                throw new Exception("invalid paramters for PATurbulence3D");
            }
            fTurbulence3DSpeed= Convert.ToSingle(strGroup[0]);
            Vector2 age_limit = Utility.GetVector2FromString(strGroup[1]);
            age_limitMin = (int)age_limit.X;
            age_limitMax = (int)age_limit.Y;
        }
        protected override void Execute(SFXDataTable dataTable, ref ParticleSystemState uniformState, Particle[] pool, int[] particles, ref int currentParticleCount, bool atBeginning)
        {
            // -1 as the upper bound removes the upper limit, as in the other truncated-window
            // actions.
            if (age_limitMax == -1)
            {
                for (int i = 0; i < currentParticleCount; ++i)
                {
                    int handle = particles[i];
                    if (pool[handle].age >= age_limitMin)
                    {
                        pool[handle].vel += Math3D.SphereRandom(fTurbulence3DSpeed);
                    }
                }
            }
            else
            {

                for (int i = 0; i < currentParticleCount; ++i)
                {
                    int handle = particles[i];
                    if (pool[handle].age >= age_limitMin && pool[handle].age < age_limitMax) 
                    {
                        pool[handle].vel += Math3D.SphereRandom(fTurbulence3DSpeed);
                    }
                }
            }
        }
    }
    /// <summary>
    /// Emits new particles on each execution and sets their position, velocity, color, size,
    /// lifetime, angle and spin from domains on ParticleSystemState.
    /// </summary>
    internal class PASourceV : ParticleActionBase
    {
        /// <summary>
        /// Domain that produces emitter-space spawn positions.
        /// </summary>
        public IParticleDomain positionD;
        /// <summary>
        /// Data table handle whose X component is the number of particles to emit per execution.
        /// </summary>
        public int rateHandle;
        /// <summary>
        /// Mean starting age given to new particles.
        /// </summary>
        public float age;
        /// <summary>
        /// Spread passed to NRandf around the starting age.
        /// </summary>
        public float age_sigma;
        /// <summary>
        /// When set, the particles of one call are spread between the previous and the current
        /// emitter transform.
        /// </summary>
        public bool smoothGen;
        public bool bindToCamera = false;
        /// <summary>
        /// Factor on the emitter's translation since the previous execution that is added to new
        /// velocities; zero turns it off.
        /// </summary>
        public float inheritVelocity;
        /// <summary>
        /// Emitter transform saved at the end of each execution for the next call's interpolation
        /// and inherited velocity.
        /// </summary>
        public Matrix lastTransform;
        /// <summary>
        /// Group 0 is itself a group of a domain type name and that domain's parameters. Then come
        /// the rate entry name, age, age spread and smoothGen, with optional bindToCamera and
        /// inheritVelocity after them. Booleans count as true only for "true", "TRUE" or "1".
        /// </summary>
        public PASourceV(SFXDataTable dataTable, int start, int duration, int interval, string parameters) :
            base(start, duration, interval)
        {
            string[] strGroup;
            bool allSuccess = Utility.SplitStringGroup(parameters, out strGroup);
            if (!allSuccess)
            {
                throw new Exception("invalid paramters for PASource");
            }
            string[] strGroup1;
            allSuccess = Utility.SplitStringGroup(strGroup[0], out strGroup1);
            if (!allSuccess)
            {
                throw new Exception("invalid paramters for PASource");
            }
            int domainType = Utility.GetStringHash(strGroup1[0]);
            // A null domain, such as one from an unrecognised type hash, rejects the action.
            positionD = ParticleSystem.CreateDomain(domainType, strGroup1[1]);
            if (positionD == null)
            {
                throw new Exception("invalid paramters for PASource");
            }
            rateHandle = dataTable.GetDataHandleByID(Utility.GetStringHash(strGroup[1]));
            age = Convert.ToSingle(strGroup[2]);
            age_sigma = Convert.ToSingle(strGroup[3]);
            smoothGen = strGroup[4] == "true" || strGroup[4] == "TRUE" || strGroup[4] == "1";
            if (strGroup.Length > 5)
            {
                bindToCamera = strGroup[5] == "true" || strGroup[5] == "TRUE" || strGroup[5] == "1";
            }
            if (strGroup.Length > 6)
            {
                inheritVelocity = Convert.ToSingle(strGroup[6]);
            }
        }

        /// <summary>
        /// Moves a position through the inverse view matrix, so a point given relative to the
        /// camera ends up in world space.
        /// </summary>
        public void BindToCamera(ViewState viewState, ref Vector3 position)
        {
            position = Vector3.Transform(position, viewState.invView);
        }
        protected override void Execute(SFXDataTable dataTable, ref ParticleSystemState uniformState, Particle[] pool, int[] particles, ref int currentParticleCount, bool atBeginning)
        {

            Vector3 rate = Vector3.Zero;
            // The rate is read on each call, so it can change while the effect runs.
            dataTable.GetData(rateHandle, ref rate);
            int sCount;
            // Near the cap, emission is cut to the remaining capacity in place of the random count
            // below.
            if (currentParticleCount + rate.X > uniformState.maxParticleCount)
            {
                sCount = uniformState.maxParticleCount - currentParticleCount;
            }
            else
            {
                int iNum = (int)rate.X;
                // The fractional part becomes a chance of one extra particle. With a rate of 2.3,
                // two particles are emitted, plus one more when FastRand() returns at most 0.3.
                float fNum = rate.X - iNum;
                if (fNum > 0)
                {
                    sCount = iNum + (Engine.Base.FastFunctions.Instance.FastRand() > fNum ? 0 : 1);
                }
                else
                {
                    sCount = iNum;
                }
            }
            //add particle
            for (int i = 0; i < sCount; ++i)
            {
                // Reserves a slot through the base class and returns the pool handle to fill.
                int currentHandle = ParticleActionBase.AddParticle(particles, ref currentParticleCount);
                //init particle action
                if (smoothGen && !uniformState.local && !atBeginning)
                {
                    // fw runs (i+1)/sCount, so four particles get 0.25, 0.5, 0.75 and 1, and the
                    // last one sits at the current transform.
                    float fw = (float)(i + 1) / (float)sCount;
                    Vector3 pos, pos1 = Vector3.Zero, pos2 = Vector3.Zero;
                    positionD.Generate(out pos);
                    Math3D.Vector3TransformCoord(ref pos, ref lastTransform, ref pos1);
                    Math3D.Vector3TransformCoord(ref pos, ref uniformState.transform, ref pos2);
                    pool[currentHandle].pos = pos1 * (1 - fw) + pos2 * (fw);

                }
                else
                {
                    if (!uniformState.local)
                    {
                        Vector3 pos;
                        positionD.Generate(out pos);
                        Math3D.Vector3TransformCoord(ref pos, ref uniformState.transform, ref pool[currentHandle].pos);
                    }
                    else
                    {
                        // Local emitters keep positions in emitter space and leave the transform
                        // to later stages.
                        positionD.Generate(out pool[currentHandle].pos);
                    }
                }
                // Applied after the emitter transform, so the result also passes through the
                // inverse view.
                if (bindToCamera && uniformState.viewState!=null)
                {
                    BindToCamera(uniformState.viewState, ref pool[currentHandle].pos);
                }

                // Only the direction is interpolated between the two transforms, and the speed
                // from velD is put back afterwards, so a turning emitter does not change speed.
                if (smoothGen && !uniformState.local && !atBeginning)
                {
                    float fw = (float)(i + 1) / (float)sCount;
                    Vector3 vel;
                    uniformState.velD.Generate(out vel);
                    float vLen = vel.Length();
                    vel = vel / vLen;
                    Vector3 vel1, vel2;
                    Vector3.TransformNormal(ref vel, ref lastTransform, out vel1);
                    Vector3.TransformNormal(ref vel, ref uniformState.transform, out vel2);
                    vel = vel1 * (1 - fw) + vel2 * (fw);

                    vel.Normalize();
                    // A zero-length sample would turn the division above into NaN, so it is set to
                    // zero here.
                    pool[currentHandle].vel = vLen > 0 ? vel * vLen : Vector3.Zero;

                }
                else
                {
                    if (!uniformState.local)
                    {
                        Vector3 vel;
                        uniformState.velD.Generate(out vel);
                        Vector3.TransformNormal(ref vel, ref uniformState.transform, out pool[currentHandle].vel);
                    }
                    else
                    {
                        uniformState.velD.Generate(out pool[currentHandle].vel);
                    }
                }

                // Skipped at the beginning for the same reason as the interpolation: lastTransform
                // has no previous frame yet.
                if (inheritVelocity > 0 && !atBeginning)
                {
                    Vector3 v = uniformState.transform.Translation - lastTransform.Translation;
                     pool[currentHandle].vel += v * inheritVelocity;

                }  
                Vector3 alphaV, colorV, sizeV, angleV, rotVelV;
                uniformState.alphaD.Generate(out alphaV);
                uniformState.colorD.Generate(out colorV);
                // Alpha is the X component of the alpha domain sample, and color supplies RGB.
                pool[currentHandle].color = new Vector4(colorV, alphaV.X);
                uniformState.sizeD.Generate(out sizeV);
                pool[currentHandle].size = new Vector2(sizeV.X, sizeV.Y);

                // Starting age is the mean plus a NRandf sample of spread age_sigma, rounded to
                // the nearest integer by adding 0.5 before the cast.
                pool[currentHandle].age = (int)(age + FastFunctions.Instance.NRandf(age_sigma) + 0.5f);
                //rotate
                uniformState.angleD.Generate(out angleV);
                pool[currentHandle].angle = angleV.X;
                uniformState.rotVelD.Generate(out rotVelV);
                pool[currentHandle].rotVel = rotVelV.X;
                pool[currentHandle].randomSeed = FastFunctions.Instance.Rand.Next();

            }
            // Saved even when no particle was emitted, so the next call interpolates from this
            // frame only.
            lastTransform = uniformState.transform;
        }

    }

    /// <summary>
    /// Keeps a cone velocity domain in step with two data table entries and installs it as the
    /// shared velocity domain on each execution.
    /// </summary>
    internal class PAVelocityDiscDV : ParticleActionBase
    {
        private int velocityHandle;
        private int radiusHandle;
        /// <summary>
        /// A single cone instance is reused, and PASourceV reads it through uniformState.velD.
        /// </summary>
        private PDCone cone = new PDCone();
        /// <summary>
        /// Last velocity value used to build the cone, kept to detect changes.
        /// </summary>
        private Vector3 _velocity = Vector3.Zero;
        /// <summary>
        /// Last radius value: X and Y go to the cone, and Z scales the cone's far end.
        /// </summary>
        private Vector3 _radius = Vector3.Zero;
        /// <summary>
        /// Expects two groups, the names of the velocity and radius data entries, and builds the
        /// cone once from their current values.
        /// </summary>
        public PAVelocityDiscDV(SFXDataTable dataTable, int start, int duration, int interval, string parameters) :
            base(start, duration, interval)
        {
            string[] strGroup;
            bool allSuccess = Utility.SplitStringGroup(parameters, out strGroup);
            if (!allSuccess || strGroup.Length < 2)
            {
                throw new Exception("invalid paramters for PAVelocityD");
            }
            velocityHandle = dataTable.GetDataHandleByID(Utility.GetStringHash(strGroup[0]));
            radiusHandle = dataTable.GetDataHandleByID(Utility.GetStringHash(strGroup[1]));
            dataTable.GetData(velocityHandle, ref _velocity);
            dataTable.GetData(radiusHandle, ref _radius);
            // The second cone point is the velocity scaled by 1 plus radius.Z, with at least 0.01
            // added, so a Z of 0 gives 1.01 times the velocity and the two points never coincide.
            Vector3 v1 = _velocity * (1f + MathHelper.Max(0.01f, _radius.Z));
            cone.Init(ref _velocity, ref v1, _radius.X, _radius.Y);
        }

        protected override void Execute(SFXDataTable dataTable, ref ParticleSystemState uniformState, Particle[] pool, int[] particles, ref int currentParticleCount, bool atBeginning)
        {

            Vector3 vel = Vector3.Zero, radius = Vector3.Zero;
            dataTable.GetData(velocityHandle, ref vel);
            dataTable.GetData(radiusHandle, ref radius);
            // The cone is rebuilt only when either data value changed since the last build, which
            // avoids calling Init on every execution.
            if (vel != _velocity || radius != _radius)
            {
                _velocity = vel;
                _radius = radius;
                Vector3 v = _velocity * (1f + MathHelper.Max(0.01f, _radius.Z));
                cone.Init(ref _velocity, ref v, _radius.X, _radius.Y);
            }
            // Assigned on each call, so a PASourceV running after this one with the same state
            // draws its velocities from this cone.
            uniformState.velD = cone;

        }

    }

    /// <summary>
    /// Adds a fixed vector to velocity on each execution while a particle's age, optionally wrapped
    /// by a repeat interval, lies in a window.
    /// </summary>
    internal class PAVelocityChange : ParticleActionBase
    {
        public Vector3 vel;
        public int age_limitMin;
        public int age_limitMax;
        /// <summary>
        /// Repeat period for the age window; zero or less means the raw age is used.
        /// </summary>
        public int age_interval;

        /// <summary>
        /// Expects three groups: the velocity vector, a two-component age window that is truncated,
        /// and the integer repeat interval.
        /// </summary>
        public PAVelocityChange(SFXDataTable dataTable, int start, int duration, int interval, string parameters)
            : base(start, duration, interval)
        {
            string[] strGroup;
            bool allSuccess = Utility.SplitStringGroup(parameters, out strGroup);
            if (!allSuccess || strGroup.Length < 3)
            {
                throw new Exception("invalid paramters for PAVelocityTarget");
            }
            vel = Utility.GetVector3FromString(strGroup[0]);
            Vector2 age_limit = Utility.GetVector2FromString(strGroup[1]);
            age_limitMin = (int)age_limit.X;
            age_limitMax = (int)age_limit.Y;
            age_interval = Convert.ToInt32(strGroup[2]);
        }
        protected override void Execute(SFXDataTable dataTable, ref ParticleSystemState uniformState, Particle[] pool, int[] particles, ref int currentParticleCount, bool atBeginning)
        {
            // With no upper bound the interval is not applied, and every age from the minimum up
            // matches.
            if (age_limitMax == -1)
            {
                for (int i = 0; i < currentParticleCount; ++i)
                {
                    int handle = particles[i];
                    if (pool[handle].age >= age_limitMin)
                    {
                        pool[handle].vel += vel;
                    }
                }
            }
            else
            {

                for (int i = 0; i < currentParticleCount; ++i)
                {
                    int handle = particles[i];
                    // With an interval of 10 and a window of 2 to 5, ages 2, 3, 4, 12, 13, 14 and
                    // so on match, so the change comes in repeating bursts.
                    int age = (age_interval > 0) ? (pool[handle].age % age_interval) : pool[handle].age;
                    if (age >= age_limitMin && age < age_limitMax)
                    {
                        pool[handle].vel += vel;
                    }
                }
            }

        }
    }
    /// <summary>
    /// Adds a fixed amount to particle size inside an age window, using the same repeat-interval
    /// rule as PAVelocityChange.
    /// </summary>
    internal class PASizeChange : ParticleActionBase
    {
        public Vector2 size;
        public int age_limitMin;
        public int age_limitMax;
        public int age_interval;
        /// <summary>
        /// Expects three groups: the two-component size change, the truncated age window and the
        /// repeat interval.
        /// </summary>
        public PASizeChange(SFXDataTable dataTable, int start, int duration, int interval, string parameters)
            : base(start, duration, interval)
        {
            string[] strGroup;
            bool allSuccess = Utility.SplitStringGroup(parameters, out strGroup);
            if (!allSuccess || strGroup.Length < 3)
            {
                throw new Exception("invalid paramters for PAVelocityTarget");
            }
            size = Utility.GetVector2FromString(strGroup[0]);
            Vector2 age_limit = Utility.GetVector2FromString(strGroup[1]);
            age_limitMin = (int)age_limit.X;
            age_limitMax = (int)age_limit.Y;
            age_interval = Convert.ToInt32(strGroup[2]);
        }
        protected override void Execute(SFXDataTable dataTable, ref ParticleSystemState uniformState, Particle[] pool, int[] particles, ref int currentParticleCount, bool atBeginning)
        {
            if (age_limitMax == -1)
            {
                for (int i = 0; i < currentParticleCount; ++i)
                {
                    int handle = particles[i];
                    if (pool[handle].age >= age_limitMin)
                    {
                        pool[handle].size += size;
                        // Each component is clamped at zero after the addition, so a negative
                        // change shrinks a particle to zero and no further.
                        pool[handle].size.X = pool[handle].size.X < 0 ? 0 : pool[handle].size.X;
                        pool[handle].size.Y = pool[handle].size.Y < 0 ? 0 : pool[handle].size.Y;
                    }
                }
            }
            else
            {

                for (int i = 0; i < currentParticleCount; ++i)
                {
                    int handle = particles[i];
                    int age = (age_interval > 0) ? (pool[handle].age % age_interval) : pool[handle].age;
                    if (age >= age_limitMin && age < age_limitMax)
                    {
                        pool[handle].size += size;
                        pool[handle].size.X = pool[handle].size.X < 0 ? 0 : pool[handle].size.X;
                        pool[handle].size.Y = pool[handle].size.Y < 0 ? 0 : pool[handle].size.Y;
                    }
                }
            }
        }
    }
    /// <summary>
    /// Adds a fixed RGB amount to particle color inside an age window, using the same
    /// repeat-interval rule as PAVelocityChange.
    /// </summary>
    internal class PAColorChange : ParticleActionBase
    {
        public Vector4 color;
        public int age_limitMin;
        public int age_limitMax;
        public int age_interval;
        /// <summary>
        /// Expects three groups: the RGB change, the truncated age window and the repeat interval.
        /// </summary>
        public PAColorChange(SFXDataTable dataTable, int start, int duration, int interval, string parameters)
            : base(start, duration, interval)
        {
            string[] strGroup;
            bool allSuccess = Utility.SplitStringGroup(parameters, out strGroup);
            if (!allSuccess || strGroup.Length < 3)
            {
                throw new Exception("invalid paramters for PAVelocityTarget");
            }
            // W is zero, so adding this vector leaves alpha as it is; PAAlphaChange changes alpha.
            color = new Vector4(Utility.GetVector3FromString(strGroup[0]), 0);
            Vector2 age_limit = Utility.GetVector2FromString(strGroup[1]);
            age_limitMin = (int)age_limit.X;
            age_limitMax = (int)age_limit.Y;
            age_interval = Convert.ToInt32(strGroup[2]);
        }
        protected override void Execute(SFXDataTable dataTable, ref ParticleSystemState uniformState, Particle[] pool, int[] particles, ref int currentParticleCount, bool atBeginning)
        {
            if (age_limitMax == -1)
            {
                for (int i = 0; i < currentParticleCount; ++i)
                {
                    int handle = particles[i];
                    if (pool[handle].age >= age_limitMin)
                    {
                        // There is no clamping, so repeated additions can take components past any
                        // display range.
                        pool[handle].color += color;
                    }
                }
            }
            else
            {

                for (int i = 0; i < currentParticleCount; ++i)
                {
                    int handle = particles[i];
                    int age = (age_interval > 0) ? (pool[handle].age % age_interval) : pool[handle].age;
                    if (age >= age_limitMin && age < age_limitMax)
                    {
                        pool[handle].color += color;
                    }
                }
            }
        }
    }
    /// <summary>
    /// Adds a fixed amount to the alpha component of particle color inside an age window, using the
    /// same repeat-interval rule as PAVelocityChange.
    /// </summary>
    internal class PAAlphaChange : ParticleActionBase
    {
        public float alpha;
        public int age_limitMin;
        public int age_limitMax;
        public int age_interval;
        /// <summary>
        /// Expects three groups: the alpha change, the truncated age window and the repeat
        /// interval.
        /// </summary>
        public PAAlphaChange(SFXDataTable dataTable, int start, int duration, int interval, string parameters)
            : base(start, duration, interval)
        {
            string[] strGroup;
            bool allSuccess = Utility.SplitStringGroup(parameters, out strGroup);
            if (!allSuccess || strGroup.Length < 3)
            {
                throw new Exception("invalid paramters for PAVelocityTarget");
            }
            alpha = Convert.ToSingle(strGroup[0]);
            Vector2 age_limit = Utility.GetVector2FromString(strGroup[1]);
            age_limitMin = (int)age_limit.X;
            age_limitMax = (int)age_limit.Y;
            age_interval = Convert.ToInt32(strGroup[2]);
        }
        protected override void Execute(SFXDataTable dataTable, ref ParticleSystemState uniformState, Particle[] pool, int[] particles, ref int currentParticleCount, bool atBeginning)
        {
            if (age_limitMax == -1)
            {
                for (int i = 0; i < currentParticleCount; ++i)
                {
                    int handle = particles[i];
                    if (pool[handle].age >= age_limitMin)
                    {
                        // Alpha is not clamped, so a negative change can push it below zero.
                        pool[handle].color.W += alpha;
                    }
                }
            }
            else
            {

                for (int i = 0; i < currentParticleCount; ++i)
                {
                    int handle = particles[i];
                    int age = (age_interval > 0) ? (pool[handle].age % age_interval) : pool[handle].age;
                    if (age >= age_limitMin && age < age_limitMax)
                    {
                        pool[handle].color.W += alpha;
                    }
                }
            }

        }
    }
    /// <summary>
    /// Adds a fixed amount to particle angle inside an age window, using the same repeat-interval
    /// rule as PAVelocityChange.
    /// </summary>
    internal class PAAngleChange : ParticleActionBase
    {
        public float angle;
        public int age_limitMin;
        public int age_limitMax;
        public int age_interval;
        /// <summary>
        /// Expects three groups: the angle change, the truncated age window and the repeat
        /// interval.
        /// </summary>
        public PAAngleChange(SFXDataTable dataTable, int start, int duration, int interval, string parameters)
            : base(start, duration, interval)
        {
            string[] strGroup;
            bool allSuccess = Utility.SplitStringGroup(parameters, out strGroup);
            if (!allSuccess || strGroup.Length < 3)
            {
                throw new Exception("invalid paramters for PAVelocityTarget");
            }
            angle = Convert.ToSingle(strGroup[0]);
            Vector2 age_limit = Utility.GetVector2FromString(strGroup[1]);
            age_limitMin = (int)age_limit.X;
            age_limitMax = (int)age_limit.Y;
            age_interval = Convert.ToInt32(strGroup[2]);
        }
        protected override void Execute(SFXDataTable dataTable, ref ParticleSystemState uniformState, Particle[] pool, int[] particles, ref int currentParticleCount, bool atBeginning)
        {
            if (age_limitMax == -1)
            {
                for (int i = 0; i < currentParticleCount; ++i)
                {
                    int handle = particles[i];
                    if (pool[handle].age >= age_limitMin)
                    {
                        // The angle is not wrapped, so it keeps growing while the window matches.
                        pool[handle].angle += angle;
                    }
                }
            }
            else
            {

                for (int i = 0; i < currentParticleCount; ++i)
                {
                    int handle = particles[i];
                    int age = (age_interval > 0) ? (pool[handle].age % age_interval) : pool[handle].age;
                    if (age >= age_limitMin && age < age_limitMax)
                    {
                        pool[handle].angle += angle;
                    }
                }
            }
        }
    }

}
