/*
 * Data types for the particle system. A delegate builds particle actions from a data table, a
 * timing window and a parameter string. ParticleSystemDesc describes a system: its pool template,
 * pre-run and animation timing, play mode and action list. Particle is the per-particle state.
 * ParticleSystemState is the runtime setup, with transform, view, stretch and the domains used to
 * generate color, alpha, size, velocity, angle and rotation speed.
 */
using Microsoft.Xna.Framework;
using Engine.Base;
using Engine.Device;
using Engine.Animation;
using com.talrerex.HurricaneXOL.Engine;

namespace Engine.Scene
{
    public delegate ParticleActionBase PAGeneratorDel(SFXDataTable dataTable, int start, int duration, int interval, string parameters);

    public struct ParticleSystemDesc
    {
        /// <summary>
        /// Each action record holds a type ID, a start, duration and interval window, and a
        /// parameter string, matching the arguments of PAGeneratorDel.
        /// </summary>
        public struct ActionDesc
        {
            public int typeID;
            public int start;
            public int duration;
            public int interval;
            public string parameters;
        }

        public int maxParticleNum;
        public ParticlePoolTemplateData templateData;
        public int preRunFrames;
        public int animStart;
        public int animDuration;
        public int animInterval;
        public int playMode;

        public ActionDesc[] actions;
    }

    public struct Particle
    {
        public Vector3 pos;
        public Vector4 color;       
        public Vector2 size;
        public int aniFrame;

        public float angle;

        public Vector3 vel;

        public Vector3 velExtend;
        public float rotVel;

        public int age;
        public int randomSeed;
    }

    public struct ParticleSystemState
    {
        public bool local;
        public bool bOrientToVelocity;
        public ParticleStretch stretch;        

        public Matrix transform;
        public ViewState viewState;
        
        public int preRunFrames;
        public int animStart;
        public int animDuration;
        public int animInterval;
        public int playMode;
        public int maxParticleCount;

        public float inheritVel;       
        public IParticleDomain colorD;
        public IParticleDomain alphaD;
        public IParticleDomain sizeD;
        public IParticleDomain velD;

        public IParticleDomain angleD;
        public IParticleDomain rotVelD;
    }

    public struct ParticleStretch
    {
        public float fStretch;
        public float fOffsetRatio;
    }
}
