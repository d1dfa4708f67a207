/*
 * The callback signature that updates an SFX node instance in place for each local frame.
 */
using Microsoft.Xna.Framework;
using Engine.Device;
using Engine.Base;

namespace Engine.Scene
{
    public delegate void SFXNodeInstanceRPC(int localFrame, ref SFXNodeInstance instance, SFXSystem system);
}
