/*
 * Frame-driven controls that change the transform of each generated element in an effect. The base
 * class turns a frame number into the frames left in an active window. That window can start and
 * last longer by random amounts seeded from the element's ID, and can repeat. Derived controls
 * call it and act only while the result is positive. Ring controls spread elements evenly by
 * index, and the explode control picks a random direction and speed per element. They add an
 * offset to the translation or combine a rotation into it.
 */
using Microsoft.Xna.Framework;
using Engine.Base;

namespace Engine.Scene
{
	public interface ISFXControl
	{
		void Update(SFXDataTable dataTable,
			ref float billboardAngle,
			ref Vector4 instanceData,
			ref Vector3 scale,
			ref Quaternion rotate,
			ref Vector3 translate,
			int frame,
			int genIndex,
			int totalGenNum,
			int genID,
			int controlIndex);
	}

	class SFXControlTime : ISFXControl
	{
		int _interval;
		int _startFrame;
		int _startDelay;
		int _endFrame;
		int _durationDelay;
		
		public SFXControlTime(int startFrame, int startDelay, int duration, int durationDelay, int interval)
		{
			// Repeat period is the gap plus the duration, used only when both are positive;
			// otherwise -1 means the window never repeats. Duration 10 with interval 5 repeats
			// every 15 frames.
			_interval = duration > 0 && interval > 0 ? interval + duration : -1;
			_startFrame = startFrame;
			_startDelay = startDelay;
			_endFrame = duration;
			_durationDelay = durationDelay;
		}

		public virtual void Update(SFXDataTable dataTable,
			ref float billboardAngle,
			ref Vector4 instanceData,
			ref Vector3 scale,
			ref Quaternion rotate,
			ref Vector3 translate,
			int frame,
			int genIndex,
			int totalGenNum,
			int genID,
			int controlIndex)
		{
			//no need override
		}

		/// <summary>
		/// Returns -1 before the start or after the end, the frames left while inside the window,
		/// and int.MaxValue when there is no positive end. With start 10, duration 10 and interval
		/// 5, frame 32 maps to 22 % 15 = 7 and returns 3, while frame 37 maps to 12 and returns -1.
		/// </summary>
		public int UpdateTime(int frame, int genID)
		{
			int startFrame = _startFrame;
			if (_startDelay != 0)
			{
				// Seeding with the element's ID gives each element the same offset on every frame;
				// the random value is scaled by the delay and truncated.
				float delay = FastFunctions.Instance.FastRand(genID - 2);
				startFrame = _startFrame + (int)(delay * _startDelay);
			}
			if (frame < startFrame)
			{
				return -1;
			}
			if (_interval > 0)
			{
				frame = (frame - startFrame) % _interval;
			}
			else
			{
				frame = frame - startFrame;
			}
			
			int end = _endFrame;
			if (_durationDelay != 0)
			{
				float delay = FastFunctions.Instance.FastRand(genID - 1);
				end = _endFrame + (int)(delay * _durationDelay);
			}
			if (end > 0)
			{
				if (frame >= end)
				{
					return -1;
				}
				return end - frame;
			}
			return int.MaxValue;
		}

	}

	class SFXTranslateRing : SFXControlTime
	{
		float _speedPerFrame;
		Vector3 _xAxis;
		Vector3 _yAxis;

		/// <summary>
		/// The parameter string must split into at least three groups, two axis vectors and a
		/// speed, or construction throws; the data table and preApply are not used.
		/// </summary>
		public SFXTranslateRing(SFXData[] dataTable, int startFrame, int startDelay, int duration, int durationDelay, int interval, bool preApply, string initParams) :
			base(startFrame, startDelay, duration, durationDelay, interval)
		{
			string[] floatGroup;
			if (!Utility.SplitStringGroup(initParams, out floatGroup) ||
				floatGroup.Length < 3)
			{
				throw new System.Exception("invalid params");
			}

			_xAxis = Utility.GetVector3FromString(floatGroup[0]);
			_yAxis = Utility.GetVector3FromString(floatGroup[1]);
			_speedPerFrame = System.Convert.ToSingle(floatGroup[2]);
		}

		public override void Update(SFXDataTable dataTable,
			ref float billboardAngle,
			ref Vector4 instanceData,
			ref Vector3 scale,
			ref Quaternion rotate,
			ref Vector3 translate,
			int frame,
			int genIndex,
			int totalGenNum,
			int genID,
			int controlIndex)
		{
			int num = UpdateTime(frame, genID);
			if (num <= 0)
			{
				return;
			}
			// Element 1 of 4 gets an angle of π/2, so its offset is the Y axis times the speed.
			// The offset is the X axis times cos plus the Y axis times sin, added on each active
			// frame.
			float angle = MathHelper.TwoPi * genIndex / totalGenNum;
			float z = FastFunctions.Instance.FastSin(angle) * _speedPerFrame;
			float x = FastFunctions.Instance.FastCos(angle) * _speedPerFrame;
			Vector3 offset = _xAxis * x + _yAxis * z;
			translate += offset;
		}
	}

	class SFXTranslateExplode : SFXControlTime
	{
		Vector2 _speedRange;
		public SFXTranslateExplode(SFXData[] dataTable, int startFrame, int startDelay, int duration, int durationDelay, int interval, bool preApply, string initParams) :
			base(startFrame, startDelay, duration, durationDelay, interval)
		{
			// Two values bound the speed; a random value r picks X·r + Y·(1 − r), so r = 0 gives Y
			// and r = 1 gives X.
			_speedRange = Utility.GetVector2FromString(initParams);
		}

		public override void Update(SFXDataTable dataTable,
			ref float billboardAngle,
			ref Vector4 instanceData,
			ref Vector3 scale,
			ref Quaternion rotate,
			ref Vector3 translate,
			int frame,
			int genIndex,
			int totalGenNum,
			int genID,
			int controlIndex)
		{
			int num = UpdateTime(frame, genID);
			if (num <= 0)
			{
				return;
			}
			float speed = FastFunctions.Instance.FastRand(genID);
			float finalSpeed = _speedRange.X * speed + _speedRange.Y * (1 - speed);
			// Two more seeded values pick elevation and azimuth, giving an offset of length equal
			// to the chosen speed in a direction that stays the same for each element.
			float phy = FastFunctions.Instance.FastRand(genID + 1);
			float the = FastFunctions.Instance.FastRand(genID + 2);
			Vector3 offset = Vector3.Zero;
			offset.Z = FastFunctions.Instance.FastSin(the * MathHelper.TwoPi) * finalSpeed;
			float xy = FastFunctions.Instance.FastCos(the * MathHelper.TwoPi) * finalSpeed;
			offset.X = xy * FastFunctions.Instance.FastCos(phy * MathHelper.TwoPi);
			offset.Y = xy * FastFunctions.Instance.FastSin(phy * MathHelper.TwoPi);
			translate += offset;
		}
	}

	class SFXRotateRing : SFXControlTime
	{
		/// <summary>
		/// Chooses whether the ring rotation multiplies on the left or the right; quaternion
		/// products do not commute, so the result differs.
		/// </summary>
		bool _preApply;
		Vector3 _axis;
		public SFXRotateRing(SFXData[] dataTable, int startFrame, int startDelay, int duration, int durationDelay, int interval, bool preApply, string initParams) :
			base(startFrame, startDelay, duration, durationDelay, interval)
		{
			_preApply = preApply;
			_axis = Utility.GetVector3FromString(initParams);
		}

		public override void Update(SFXDataTable dataTable,
			ref float billboardAngle,
			ref Vector4 instanceData,
			ref Vector3 scale,
			ref Quaternion rotate,
			ref Vector3 translate,
			int frame,
			int genIndex,
			int totalGenNum,
			int genID,
			int controlIndex)
		{
			int num = UpdateTime(frame, genID);
			if (num <= 0)
			{
				return;
			}
			// Element 2 of 8 is rotated by π/2 about the configured axis.
			float angle = MathHelper.TwoPi * genIndex / totalGenNum;
			Quaternion rotateTo;
			Quaternion.CreateFromAxisAngle(ref _axis, angle, out rotateTo);
			rotate = _preApply ? rotateTo * rotate : rotate * rotateTo;
		}
	}
}
