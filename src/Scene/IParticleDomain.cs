/*
 * A region that tests whether a point lies within it and generates points.
 */
using Microsoft.Xna.Framework;

namespace Engine.Scene
{
    public interface IParticleDomain
    {
        bool Within(ref Vector3 p);
        void Generate(out Vector3 outResult);
    }
}
