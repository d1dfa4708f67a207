/*
 * Gives particle actions a shared frame schedule and helpers for a pool of live particle indices.
 * Update turns the global frame into a frame local to the action's start and repeat period, and
 * calls the subclass's Execute only inside the active window. AddParticle and RemoveParticle keep
 * the first currentParticleCount entries of the index array as the live set. ParticleHelper
 * rotates 2D billboard axes and builds camera-facing bases.
 */
using System;
using Microsoft.Xna.Framework;

namespace Engine.Scene
{
    public abstract class ParticleActionBase
    {
        protected abstract void Execute(SFXDataTable dataTable, ref ParticleSystemState uniformState, Particle[] pool, int[] particles, ref int currentParticleCount, bool atBeginning);
        
        /// <summary>
        /// Takes the first free slot after the live range and grows the count; the caller must keep
        /// the count below particles.Length.
        /// </summary>
        public static int AddParticle(int[] particles, ref int currentParticleCount)
        {
            return particles[currentParticleCount++];
        }

        /// <summary>
        /// Swaps the removed entry with the last live one, so the live range stays packed and the
        /// freed index is the next one AddParticle returns. With [5,7,9] and a count of 3, removing
        /// index 0 gives [9,7,5] and a count of 2.
        /// </summary>
        public static void RemoveParticle(int[] particles, ref int currentParticleCount, int index)
        {
            int temp = particles[index];
            
            currentParticleCount -= 1;
            particles[index] = particles[currentParticleCount];
            particles[currentParticleCount] = temp;
        }

        public ParticleActionBase(int start, int duration, int interval)
        {
            _startFrame = start;
            _duration = duration;
            // _interval stores the full period: a duration of 10 and an interval of 5 run local
            // frames 0–9 of every 15. A value of 0 or below for either one gives -1, which turns
            // off repeating.
            _interval = duration > 0 && interval > 0 ? interval + duration : -1;
        }

        public void Update(int frame, SFXDataTable dataTable, ref ParticleSystemState uniformState, Particle[] pool, int[] particles, ref int currentParticleCount)
        {
            if (frame < _startFrame)
                return;

            frame = _interval > 0 ? (frame - _startFrame) % _interval : (frame - _startFrame);

            if (_duration > 0 && frame >= _duration)
                return;

            // atBeginning is true at the start frame and at the start of each repeat.
            Execute(dataTable, ref uniformState, pool, particles, ref currentParticleCount, frame == 0);
        }

        private int _interval;
        private int _startFrame;
        private int _duration;
    }

    public class ParticleHelper
    {
        /// <summary>
        /// Multiplies the two vectors as complex numbers, which rotates vAxis by the angle whose
        /// cosine and sine are vY.X and vY.Y, then normalises the result.
        /// </summary>
        public static void RotateAxis(ref Vector2 vAxis, Vector2 vY)
        {
            float x = vY.X * vAxis.X - vY.Y * vAxis.Y;
            vAxis.Y = vY.Y * vAxis.X + vY.X * vAxis.Y;
            vAxis.X = x;
            vAxis.Normalize();
        }
        public static void RotateAxes(ref VertexParticle vert, Vector2 vY)
        {
            RotateAxis(ref vert.xAxis, vY);
            RotateAxis(ref vert.yAxis, vY);
        }
        public static void RotateAxes(ref BillboardRenderable.BillboardData billboard, Vector2 vY)
        {
            RotateAxis(ref billboard.xAxis, vY);
            RotateAxis(ref billboard.yAxis, vY);
        }
        /// <summary>
        /// Z points from vPos toward the eye, X is up crossed with Z, and Y is Z crossed with X;
        /// aAxes needs at least three entries.
        /// </summary>
        public static void GetScreenAxes(ref Vector3[] aAxes, ref Vector3 vPos, ref com.talrerex.HurricaneXOL.Engine.ViewState viewState)
        {
            aAxes[2] = (viewState.eye - vPos);
            aAxes[2].Normalize();
            Vector3 vU = viewState.up;
            aAxes[0] = Vector3.Cross(vU, aAxes[2]);
            aAxes[0].Normalize();
            aAxes[1] = Vector3.Cross(aAxes[2], aAxes[0]);
        }
        public static Matrix GetScreenMatrix(ref Vector3 xaxis, ref Vector3 yaxis, ref Vector3 zaxis)
        {
            Matrix P = Matrix.Identity;
            P.M11 = xaxis.X;
            P.M12 = yaxis.X;
            P.M13 = zaxis.X;
            P.M14 = 0.0f;

            P.M21 = xaxis.Y;
            P.M22 = yaxis.Y;
            P.M23 = zaxis.Y;
            P.M24 = 0.0f;

            P.M31 = xaxis.Z;
            P.M32 = yaxis.Z;
            P.M33 = zaxis.Z;
            P.M34 = 0.0f;

            P.M41 = 0.0f;
            P.M42 = 0.0f;
            P.M43 = 0.0f;
            P.M44 = 1.0f;

            return P;
        }
    }
}
