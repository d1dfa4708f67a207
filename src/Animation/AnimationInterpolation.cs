using Microsoft.Xna.Framework;

namespace Engine.Animation
{
	/// <summary>
	/// Class for vector interpolation.
	/// </summary>
	public abstract class InterpolationVector3
	{
		Vector3[] _keys;

		/// <summary>
		/// Interpolate between the vectors in the list.
		/// </summary>
		/// <param name="result">A vector containing the interpolated result.</param>
		/// <param name="t">A value between 0 and 1, used to interpolate between the keys.</param>
		/// <param name="key0">The index of the first key.</param>
		public abstract void Interpolate(ref Vector3 result,float t,int key0);

		public InterpolationVector3(int keyNum)
		{
			_keys=new Vector3[keyNum];
		}

		public Vector3[] Keys{get{return _keys;}}

		/// <summary>
		/// The default does nothing. Subclasses that precompute data from Keys override it.
		/// </summary>
		public virtual void CalcCoefficients()
		{}
	}

	/// <summary>
	/// Class for linear interpolation of vectors.
	/// </summary>
	public class InterpolationVector3Linear:InterpolationVector3
	{
		public InterpolationVector3Linear(int keyNum):base(keyNum)
		{}

		public override void Interpolate(ref Vector3 result,float t,int key0)
		{
			// key0 must be at most Keys.Length-2. For example, t=0.25 between (0,0,0) and (4,0,0)
			// gives (1,0,0).
			result=Keys[key0]*(1-t)+Keys[key0+1]*t;
		}
	}

	/// <summary>
	/// Class for quaternion interpolation.
	/// </summary>
	public abstract class InterpolationQuaternion
	{
		Quaternion[] _keys;

		/// <summary>
		/// Interpolate between the quaternions in the list.
		/// </summary>
		/// <param name="result">A quaternion containing the interpolated result.</param>
		/// <param name="t">A value between 0 and 1, used to interpolate between the keys.</param>
		/// <param name="key0">The index of the first key.</param>
		public abstract void Interpolate(ref Quaternion result,float t,int key0);

		public InterpolationQuaternion(int keyNum)
		{
			_keys=new Quaternion[keyNum];
		}

		public Quaternion[] Keys{get{return _keys;}}

		public virtual void CalcCoefficients()
		{}
	}

	/// <summary>
	/// Class for direct quaternion slerping interpolation.
	/// </summary>
	public class InterpolationQuaternionDirect:InterpolationQuaternion
	{
		public InterpolationQuaternionDirect(int keyNum):base(keyNum)
		{}

		public override void Interpolate(ref Quaternion result,float t,int key0)
		{
			result=Quaternion.Slerp(Keys[key0],Keys[key0+1],t);
		}
	}

	/// <summary>
	/// Class for quaternion slerp utilizing a polynomial refactoring
	/// of the slerp matrix.
	/// </summary>
	public class InterpolationQuaternionMatrix:InterpolationQuaternion
	{
		/// <summary>
		/// There is one slerp per adjacent key pair. A keyNum of 0 gives length -1, and the
		/// constructor throws.
		/// </summary>
		public InterpolationQuaternionMatrix(int keyNum):base(keyNum)
		{
			_slerps=new SlerpMatrix[keyNum-1];
		}

		/// <summary>
		/// This must run after Keys are filled and again whenever they change. Until then every
		/// coefficient is zero and Interpolate returns a zero quaternion.
		/// </summary>
		public override void CalcCoefficients()
		{
			for(int a=0;a<_slerps.Length;a++)
				_slerps[a].Initialize(ref Keys[a],ref Keys[a+1]);
		}

		public override void Interpolate(ref Quaternion result,float t,int key0)
		{
			_slerps[key0].Interpolate(out result,t,ref Keys[key0],ref Keys[key0+1]);
		}

		/// <summary>
		/// The coefficients depend only on the dot product of the endpoints, so one Initialize
		/// serves any number of t values for that pair.
		/// </summary>
		public struct SlerpMatrix
		{
			public static SlerpMatrix Slerp=new SlerpMatrix();

			private float _sign;
			private float _recipOnePlusAdotB;
			private float _c1;
			private float _c3;
			private float _c5;
			private float _c7;

			public void Initialize(ref Quaternion a,ref Quaternion b)
			{
				float dotAB=Quaternion.Dot(a,b);

				// A negative dot flips the sign of b's contribution, so the blend follows the
				// shorter arc and dotAB stays in [0,1].
				if(dotAB<0)
				{
					_sign=-1;
					dotAB=-dotAB;
				}
				else
					_sign=1;
				// For unit inputs dotAB lies in [0,1], so this reciprocal lies in [0.5,1] and
				// never divides by zero.
				_recipOnePlusAdotB=1/(dotAB+1);

				_c1=1.5709944f+(0.56429297f+(-0.17836577f+0.043199494f*dotAB)*dotAB)*dotAB;
				_c3=-0.6461396f+(0.5945658f+(0.08610324f-0.03465123f*dotAB)*dotAB)*dotAB;
				_c5=0.07949824f+(-0.1730437f+(0.107927956f-0.014393978f*dotAB)*dotAB)*dotAB;
				_c7=-0.004354103f+(0.014189627f+(-0.015671898f+0.0058487062f*dotAB)*dotAB)*dotAB;
			}

			/// <summary>
			/// Returns slerp(a, b, t).  This function works for all values of t, however,
			/// the asymptotic performance hit is worse for extrapolation such that
			/// abs(t-0.5) > 0.5 than interpolation (around 2x slower per call plus
			/// significant additional overhead to update a, b, and t).
			/// 
			/// a and b must be unit-magnitude.
			/// This version is specialized for computing many slerps for the
			/// same unit-length endpoints.
			/// </summary>
			public void Interpolate(out Quaternion result,float t,ref Quaternion a,ref Quaternion b)
			{
				// Treat t as if it were squared.  This halves the incidence of slow
				// paths in numerator. Also reduces cost in the polynomials.

				float tPrime=1.0f-t;
				float t2=t*t;
				float t2Prime=tPrime*tPrime;
				// At t=0, polySecond is 0 and polyFirst reduces to (c1+c3+c5+c7)/(1+dotAB). At
				// dotAB=0 that sum is about 1.0, so the result starts at a.
				float polyFirst=(_c1+(_c3+(_c5+_c7*t2Prime)*t2Prime)*t2Prime)*tPrime*_recipOnePlusAdotB;
				float polySecond=(_c1+(_c3+(_c5+_c7*t2)*t2)*t2)*t*_recipOnePlusAdotB*_sign;
				// The result is not renormalized, so it is unit length only approximately.
				result=new Quaternion(
					a.X*polyFirst+b.X*polySecond,
					a.Y*polyFirst+b.Y*polySecond,
					a.Z*polyFirst+b.Z*polySecond,
					a.W*polyFirst+b.W*polySecond);
			}
		}

		SlerpMatrix[] _slerps;
	}
}
