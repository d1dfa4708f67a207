/*
 * Randomizes a four-component value per instance for a timed effect control, blending between a
 * parsed minimum and maximum with random weights keyed by genID. The constructor parses five
 * settings from a parameter string. Once the base timing reports the control active, Update builds
 * the value, optionally fades it by frame count, and then either replaces instanceData or adds to
 * it.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Engine.Base;
using Engine.Device;
using com.talrerex.HurricaneXOL.Engine;

namespace Engine.Scene
{
    internal class SFXUserVectorRandomChange : SFXControlTime
    {
        private Vector4 _userDataMin, _userDataMax;
        private bool _uniform;
        int _mode;
        float _attenuationTime;

        public SFXUserVectorRandomChange(SFXData[] dataTable, int startFrame, int startDelay, int duration, int durationDelay, int interval, bool preApply, String initParams)
            : base(startFrame, startDelay, duration, durationDelay, interval)
        {
            String[] initParamArray;
            // Throws unless the string splits into at least five groups: min vector, max vector,
            // uniform flag, mode and attenuation time.
            if (!Utility.SplitStringGroup(initParams, out initParamArray) || initParamArray.Length < 5)
            {
                throw new Exception("invalid paramters");
            }

            _userDataMin = Utility.GetVector4FromString(initParamArray[0]);
            _userDataMax = Utility.GetVector4FromString(initParamArray[1]);
            // Only "true", "TRUE" or "1" turn uniform on, and any other text, such as "True",
            // leaves it off.
            _uniform = (initParamArray[2] == "true" || initParamArray[2] == "TRUE" || initParamArray[2] == "1");
            _mode = Convert.ToInt32(initParamArray[3]);
            _attenuationTime = Convert.ToSingle(initParamArray[4]);
        }

        public override void Update(SFXDataTable dataTable, ref float billboardAngle,ref Vector4 instanceData, ref Vector3 scale, ref Quaternion rotate, ref Vector3 translate, int frame, int genIndex, int totalGenNum, int genID, int controlIndex)
        {
            int relFrame = UpdateTime(frame, genID);
            // A relative frame of zero or less means the control is not active, so instanceData
            // stays unchanged.
            if (relFrame <= 0)
            {
                return;
            }

            float t = FastFunctions.Instance.FastRand(genID);

            Vector4 data = Vector4.Zero;
            
            if (_uniform)
            {
                // One weight serves every component: with min 0, max 2 and t of 0.25, each
                // component becomes 0.5.
                data = _userDataMin * (1 - t) + _userDataMax * t;
            }
            else
            {
                // X reuses t, while Y, Z and W each draw their own value at genID plus 1, 2 and 3.
                float xt = FastFunctions.Instance.FastRand(genID + 1);
                float yt = FastFunctions.Instance.FastRand(genID + 2);
                float zt = FastFunctions.Instance.FastRand(genID + 3);

                data.X = _userDataMin.X * (1 - t) + _userDataMax.X * t;
                data.Y = _userDataMin.Y * (1 - xt) + _userDataMax.Y * xt;
                data.Z = _userDataMin.Z * (1 - yt) + _userDataMax.Z * yt;
                data.W = _userDataMin.W * (1 - zt) + _userDataMax.W * zt;
                
            }

            if (_attenuationTime > 0)
            {
                // The scale falls linearly from 1 to 0. With an attenuation time of 2 and frame
                // 25, deltaTime is 1 and the data is halved, and from frame 50 on it is zero.
                float deltaTime = frame * 0.04f;
                data *= 1 - Math.Min(1, deltaTime / _attenuationTime);
            }

            switch (_mode)
            {
                case 1:
                    {
                        // replace
                        instanceData = data;
                    }
                    break;
                // Any mode other than 1 adds the value to the current contents of instanceData.
                default:
                    {
                        instanceData += data;
                    }
                    break;
            }
        }
    }
}
