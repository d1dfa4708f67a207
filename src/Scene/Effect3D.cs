/*
 * Defines particle domains: shapes built from a parameter string that can pick a random point
 * (Generate) and test whether a position lies inside (Within). Most constructors split the string
 * into groups with Utility.SplitStringGroup, read each vector with Utility.GetVector3FromString,
 * and throw when there are too few groups; extra groups are ignored. Random values come from
 * FastFunctions.Instance, so Generate output differs per call. The radial shapes swap their radii
 * so radOut is never below radIn and keep squared radii for Within. The cylinder, cone and disc
 * build a unit basis u, v at right angles to their axis or normal.
 */
using System;
using Microsoft.Xna.Framework;

using Engine.Base;
namespace Engine.Scene
{
	//家族的定义
	internal class PDPoint:IParticleDomain
	{
		public Vector3 p;
		/// <summary>
		/// The whole string is read as one vector with no group split, so there is no count check
		/// here.
		/// </summary>
		public PDPoint(String parameters)
		{
			p =Engine.Base.Utility.GetVector3FromString(parameters);
		}
        public bool Within(ref Vector3 pos)
        {
			return false;
		}
		public void Generate(out Vector3 outResult)
        {
			outResult = p;
		}
	};
	// Line
	internal class PDLine:IParticleDomain
	{
		public Vector3 p0;
		public Vector3 p1;
		public PDLine(String parameters)
		{
			String[] args;
			if(!Engine.Base.Utility.SplitStringGroup(parameters,out args) || args.Length<2)
			{
				throw new Exception("invalid parameters for PDLine");
			}
			Vector3 a=Engine.Base.Utility.GetVector3FromString(args[0]);
			Vector3 b=Engine.Base.Utility.GetVector3FromString(args[1]);

			p0 = a;
			// p1 holds the offset from a to b, not the second end, so Generate can scale it; with
			// a=(0,0,0), b=(2,0,0) and a draw of 0.5 the point is (1,0,0).
			p1 = b -a;
		}
        public bool Within(ref Vector3 pos)
        {
			return false;
		}
		public void Generate(out Vector3 outResult)
        {
			//生成任意一点
			outResult = p0 + p1 * FastFunctions.Instance.FastRand();
		}
	};
	// Triangle
	internal class PDTriangle:IParticleDomain
	{
		public Vector3 p;
		public Vector3 u;
		public Vector3 v;

		public Vector3 uNrm;
		public Vector3 vNrm;
		/// <summary>
		/// nrm is the unit normal of the plane through the three points, and D makes Dot(nrm,x)+D
		/// zero for every x on that plane.
		/// </summary>
		public Vector3 nrm;
	
		public float uLen;
		public float vLen;
		public float D;
		public PDTriangle(String parameters)
		{
			String[] args;
			if(!Engine.Base.Utility.SplitStringGroup(parameters,out args)
				|| args.Length<3)
			{
				throw new Exception("invalid parameters for PDTriangle");
			}
			Vector3 a=Engine.Base.Utility.GetVector3FromString(args[0]);
			Vector3 b=Engine.Base.Utility.GetVector3FromString(args[1]);
			Vector3 c=Engine.Base.Utility.GetVector3FromString(args[2]);
			p = a;
        	u = b - a;
        	v = c - a;
			// Both edges must have nonzero length, since each is divided by its length.
			uLen = u.Length(); 
			uNrm = u / uLen;
        	vLen = v.Length(); 
			vNrm = v / vLen;

			Vector3.Cross(ref uNrm, ref vNrm, out nrm);
			nrm.Normalize();
        	D = -Vector3.Dot(p, nrm);
		}
        public bool Within(ref Vector3 pos)
        {
			return false;
		}
		public void Generate(out Vector3 outResult)
        {
			float f = FastFunctions.Instance.FastRand();
            float g = FastFunctions.Instance.FastRand();
            // The fold keeps f+g at most 1: f=0.7, g=0.6 sums to 1.3, so 1-f=0.3 and 1-g=0.4 are
            // used, mirroring the point from the far half of the u,v parallelogram back into the
            // triangle.
            if ((f + g) < 1)
            {
                 outResult = p + u * f + v * g;
            }
            else
            {
                outResult = p + u * (1 - f) + v * (1 - g);
            }
		}
    };
	// Rectangle
	internal class PDRectangle:IParticleDomain
	{
		public Vector3 p;	//起点
		public Vector3 u;
		public Vector3 v;
		public Vector3 uNrm;
		public Vector3 vNrm;
		public Vector3 nrm;
		public float uLen;
		public float vLen;
		public float D;
		public PDRectangle(String parameters)
		{
			String[] args;
			if(!Engine.Base.Utility.SplitStringGroup(parameters,out args)
				|| args.Length<3)
			{
				throw new Exception("invalid parameters for PDRectangle");
			}
			Vector3 start=Engine.Base.Utility.GetVector3FromString(args[0]);
			Vector3 ul=Engine.Base.Utility.GetVector3FromString(args[1]);
			Vector3 ur=Engine.Base.Utility.GetVector3FromString(args[2]);
			
			p=start;
			// The second and third groups are taken as edge vectors from start, not as corner
			// points; start (0,0,0) with (2,0,0) and (0,3,0) spans a 2 by 3 rectangle.
			u=ul;
			v=ur;
			uLen=u.Length();
			uNrm=u/uLen;
			vLen=v.Length();
			vNrm=v/vLen;

			Vector3.Cross(ref uNrm,ref vNrm,out nrm);
			nrm.Normalize();
			D=-Vector3.Dot(p,nrm);

		}
        public bool Within(ref Vector3 pos)
        {
			return false;
		}
		public void Generate(out Vector3 outResult)
        {
			// Two separate draws scale the two edges, so the point can fall anywhere on the
			// parallelogram they span.
			outResult=p+u*FastFunctions.Instance.FastRand()+v*FastFunctions.Instance.FastRand();
      	}
	};
	/* Plane */
	internal class PDPlane : IParticleDomain
	{
		public Vector3 p;
		public Vector3 nrm;	//平面的法线
		public float D;
		
		public PDPlane(String parameters)
		{
			String[] args;
			if(!Engine.Base.Utility.SplitStringGroup(parameters,out args)
				|| args.Length<2)
			{
				throw new Exception("invalid parameters for PDPlane");
			}
			Vector3 start=Engine.Base.Utility.GetVector3FromString(args[0]);
			Vector3 pnrm=Engine.Base.Utility.GetVector3FromString(args[1]);
			p=start;
			// The normal is normalized so Dot(nrm,pos)+D is a signed distance from the plane.
			nrm=pnrm;
			nrm.Normalize();
			D=-Vector3.Dot(p,nrm);
		}
        public bool Within(ref Vector3 pos)
        {
			// Points on the plane or on the side the normal points to count as inside; with
			// p=(0,0,1), nrm=(0,0,1), D is -1 and pos (0,0,3) gives 2, which passes.
			return (Vector3.Dot(nrm,pos) + D >= 0.0f);
		}
		public void Generate(out Vector3 outResult)
        {
			// Only the anchor point p is produced, not a spread over the plane.
			outResult=p;
		}
	};
	/* Box */
	internal class PDBox : IParticleDomain
	{
		public Vector3 p0;
		public Vector3 p1;
		public Vector3 dif;
		public PDBox(String parameters)
		{
			String[] args;
			if(!Engine.Base.Utility.SplitStringGroup(parameters,out args)
				|| args.Length<2)
			{
				throw new Exception("invalid parameters for PDBox");
			}
			Vector3 a=Engine.Base.Utility.GetVector3FromString(args[0]);
			Vector3 b=Engine.Base.Utility.GetVector3FromString(args[1]);
			p0 = a;
			p1 = b;
			// Each axis is sorted so p0 is the low corner and p1 the high one, keeping dif
			// non-negative; a=(3,0,0), b=(1,2,2) gives p0=(1,0,0), p1=(3,2,2).
			if (b.X < a.X) {p0.X=b.X;p1.X=a.X;}
			if (b.Y < a.Y) {p0.Y=b.Y;p1.Y=a.Y;}
			if (b.Z < a.Z) {p0.Z=b.Z;p1.Z=a.Z;}
			dif = p1-p0;
		}
        public bool Within(ref Vector3 pos)
        {
			// Bounds are inclusive: a point on any face counts as inside.
			return !(
				pos.X < p0.X || pos.X > p1.X ||
				pos.Y < p0.Y || pos.Y > p1.Y ||
				pos.Z < p0.Z || pos.Z > p1.Z);
		}
        public void Generate(out Vector3 outResult)
        {
			outResult = p0 + new Vector3(dif.X*FastFunctions.Instance.FastRand(), dif.Y*FastFunctions.Instance.FastRand()
				, dif.Z*FastFunctions.Instance.FastRand());
		}
	};
	/* Cylinder */
	internal class PDCylinder : IParticleDomain
	{
        public Vector3 apex;
		public Vector3 axis;
        public Vector3 u;
        public Vector3 v;
		
		public float radOut;//外半径
		public float radIn;	//内半径
        public float radOutSqr;
        public float radInSqr;
        public float radDif;	//内外半径的差距
        public float axisLenInvSqr;

        public bool   ThinShell=false;
		public PDCylinder(String parameters)
		{
			// The inner radius defaults to 0 when the fourth group is absent, giving a solid
			// cylinder.
			float outRad,inRad=0.0f;
			String[] args;
			if(!Engine.Base.Utility.SplitStringGroup(parameters,out args)
				|| args.Length<3)
			{
				throw new Exception("invalid parameters for PDCylinder");
			}
			Vector3 start=Engine.Base.Utility.GetVector3FromString(args[0]);
			Vector3 end=Engine.Base.Utility.GetVector3FromString(args[1]);
			outRad=Convert.ToSingle(args[2]);
			if (args.Length>3) inRad=Convert.ToSingle(args[3]);

			apex = start;
			axis = end-start;
			if (outRad < inRad) { 
				radOut = inRad; 
				radIn = outRad; 
			}
			else 
			{
				radOut = outRad; 
				radIn = inRad; 
			}
			radOutSqr = radOut*radOut; 
			radInSqr = radIn*radIn;
			ThinShell = (radIn == radOut); 
			radDif = radOut-radIn;
			Vector3 v3 = axis;
			float len =Vector3.Dot(axis,axis);	//可求模长
			// A zero-length axis gives a factor of 0 rather than a division by zero, which leaves
			// v3 as a zero vector.
			axisLenInvSqr = len != 0 ? (1.0f/len): 0.0f;
			v3 *= (float)Math.Sqrt(axisLenInvSqr);//求单位向量
            
			// UnitX is swapped for UnitY when it is nearly parallel to the axis, so the projection
			// below stays long enough to normalize; axis (0,0,5) keeps UnitX, giving u=(1,0,0) and
			// v=(0,1,0).
			Vector3 tmp = Vector3.UnitX;
			if (Math.Abs(Vector3.Dot(tmp, v3)) > 0.8f) tmp = Vector3.UnitY;
			u = tmp - v3 * Vector3.Dot(tmp,v3);
			u.Normalize();
			Vector3.Cross(ref v3, ref u, out v);
		}
        public bool Within(ref Vector3 pos)
        {			
            Vector3 v = pos - apex;
			// a is the fraction of the way along the axis, 0 at apex and 1 at the far end; axis
			// (0,0,4) and offset (1,0,2) give a=8/16=0.5, then p=(1,0,0) and lenSqr 1.
			float a = Vector3.Dot(axis, v) * axisLenInvSqr;//axisLenInvSqr = l^(-2) l=|axis|
			if (a < 0 || a > 1) return false;
            Vector3 p = v - axis*a;
			float lenSqr = Vector3.Dot(p,p);
			return (lenSqr <= radOutSqr && lenSqr >= radInSqr);
		}
		public void Generate(out Vector3 outResult)
        {
            float a = FastFunctions.Instance.FastRand();
            float angle = FastFunctions.Instance.FastRand()* MathHelper.TwoPi;

            float r = radIn + radDif*FastFunctions.Instance.FastRand();
            float x = r * FastFunctions.Instance.FastCos(angle);
            float y = r * FastFunctions.Instance.FastSin(angle);

            // a picks the height along the axis and x, y the offset in the u, v plane at a radius
            // between radIn and radOut.
            outResult = apex + axis*a + u*x + v*y;
        }
	};
	
	/* Cone */
	internal class PDCone:IParticleDomain
	{
        public Vector3 apex;
		public Vector3 axis;
		public Vector3 u;
		public Vector3 v;

        public float radOut;
        public float radIn;
        public float radOutSqr;
        public float radInSqr;
        public float radDif;
        public float axisLenInvSqr;

        public bool ThinShell=false;
		public PDCone(String parameters)
		{
			String[] args;
			Vector3 start,end;
			float outRad,inRad=0.0f;
			if(!Engine.Base.Utility.SplitStringGroup(parameters,out args)
				|| args.Length<3)
			{
				throw new Exception("invalid parameters for PDCone");
			}
			start = Engine.Base.Utility.GetVector3FromString(args[0]);
			end=Engine.Base.Utility.GetVector3FromString(args[1]);
			outRad=Convert.ToSingle(args[2]);
			if (args.Length>3) inRad=Convert.ToSingle(args[3]);
			Init(ref start, ref end, outRad, inRad);
		}
		/// <summary>
		/// With this constructor the fields stay at their defaults until Init is called.
		/// </summary>
		public PDCone() {}
        
		/// <summary>
		/// Shared by the string constructor and by callers that set the geometry directly; it sorts
		/// the radii and builds the u, v basis the same way the cylinder does.
		/// </summary>
		public void Init(ref Vector3 e0, ref Vector3 e1, float radOut0, float radIn0)
		{
			apex = e0;
			axis = e1-e0;
			if (radOut0 < radIn0) { 
				radOut = radIn0; 
				radIn =  radOut0; }
			else { 
				radOut =  radOut0; 
				radIn =  radIn0; }
			radOutSqr = radOut*radOut; 
			radInSqr = radIn*radIn;
			ThinShell = (radIn == radOut); 
			radDif = radOut-radIn;
			Vector3 v3 = axis;
			float len = Vector3.Dot(axis,axis);
			axisLenInvSqr = (len != 0) ? (1.0f/len): 0.0f;
			v3 *= (float)Math.Sqrt(axisLenInvSqr);

			Vector3 tmp = Vector3.UnitX;
			if (Math.Abs(Vector3.Dot(tmp, v3)) > 0.8f) tmp = Vector3.UnitY;
			u = tmp - v3 *Vector3.Dot(tmp,v3);
			u.Normalize();
			Vector3.Cross(ref v3, ref u, out v);
		}
        public bool Within(ref Vector3 pos)
        {
            Vector3 v = pos - apex;
            float a = Vector3.Dot(axis, v) * axisLenInvSqr;
            if (a < 0 || a > 1) return false;
            Vector3 p = v - axis * a;
            float lenSqr = Vector3.Dot(p, p);
			// The allowed radius grows with a, from zero at the apex to radOut and radIn at the
			// far end; with a=0.5 and radOut=2, lenSqr must be at most 1.
			return (lenSqr <= a*radOut*a*radOut && lenSqr >= a*radIn*a*radIn);
			}
		public void Generate(out Vector3 outResult)
        {
            float a = FastFunctions.Instance.FastRand();
            float angle = FastFunctions.Instance.FastRand()* MathHelper.TwoPi;
            float r = radIn + radDif * FastFunctions.Instance.FastRand();
            float x = r * FastFunctions.Instance.FastCos(angle);
            float y = r * FastFunctions.Instance.FastSin(angle);
            // Scaling by a narrows the offset toward the apex, so generated points follow the
            // cone's taper.
            x *= a;
            y *= a;
			outResult= apex + axis*a + u*x + v*y;
		}
	};
	/* Sphere */
	internal class PDSphere:IParticleDomain
	{
        public Vector3 ctr;
		public float radOut;
		public float radIn;
        public float radOutSqr;
        public float radInSqr;
        public float radDif;

        public bool ThinShell=false;
		public PDSphere(String parameters)
		{
			Vector3 center;
			float outRad,inRad=0.0f;
			String[] args;
			if(!Engine.Base.Utility.SplitStringGroup(parameters,out args)
				|| args.Length<2)
			{
				throw new Exception("invalid parameters for PDSphere");
			}
			center=Engine.Base.Utility.GetVector3FromString(args[0]);
			outRad=Convert.ToSingle(args[1]);
			if (args.Length>2) inRad=Convert.ToSingle(args[2]);
			ctr = center;
			if (outRad < inRad) { 
				radOut = inRad; 
				radIn = outRad; }
			else { 
				radOut = outRad; 
				radIn = inRad; }
			// A negative inner radius is clamped to 0 so radInSqr still measures a real inner
			// shell.
			if (radIn < 0) radIn = 0;
			radOutSqr = radOut*radOut; 
			radInSqr = radIn*radIn;
			ThinShell = (radIn == radOut); 
			radDif = radOut-radIn;
		}
        public bool Within(ref Vector3 pos)
        {
            Vector3 v = pos - ctr;
            float lenSqr = Vector3.Dot(v, v);
			return (lenSqr <= radOutSqr && lenSqr >= radInSqr);
		}
		public void Generate(out Vector3 outResult)
        {
            // Points are redrawn until their squared length is at most 0.25 (radius 0.5), dropping
            // the cube's corners so the normalized direction is not biased toward them.
            do
            {
                outResult = new Vector3(FastFunctions.Instance.FastRand()-0.5f, FastFunctions.Instance.FastRand()-0.5f, FastFunctions.Instance.FastRand()-0.5f);
            } while (Vector3.Dot(outResult, outResult) > 0.25f);
							//圆半径为0.5，半径大于就舍弃
            outResult.Normalize();
			
			// When both radii are equal every point lands on the surface at radOut.
			if (ThinShell) {
                outResult = ctr +outResult*radOut;
                return;
			}
            // Otherwise the distance from the center is picked between radIn and radOut.
            outResult = ctr + outResult * (radIn + FastFunctions.Instance.FastRand() * radDif);
		}
	};	
	/* Blob */
	internal class PDBlob:IParticleDomain 
	{
        public Vector3 ctr;
		public float stdev;
        public float Scale1;
        public float Scale2;

		public PDBlob(String parameters)
		{
			String[] args;
			Vector3 center;
			float dev;
			if(!Engine.Base.Utility.SplitStringGroup(parameters,out args)
				|| args.Length<2)
			{
				throw new Exception("invalid parameters for PDBlob");
			}
			center=Engine.Base.Utility.GetVector3FromString(args[0]);
			dev=Convert.ToSingle(args[1]);
		
			ctr = center;
			stdev = dev;
			// The 1e-12 keeps a zero stdev from dividing by zero.
			float stdevInv = 1.0f/(stdev+1e-12f);
			// Scale1 is -1/(2·stdev²), so Exp(d²·Scale1) is exp(-d²/(2·stdev²)); with stdev 1 and
			// distance 1 that is exp(-0.5), about 0.61, before Scale2 is applied.
			Scale1 = -0.5f*stdevInv*stdevInv;
			Scale2 = stdevInv/2.5066283f;
		}
        public bool Within(ref Vector3 pos)
        {
            Vector3 v = pos - ctr;
            float r = (float)Math.Exp(Vector3.Dot(v, v)*Scale1)*Scale2;
            // The result depends on a fresh random draw, so repeated calls with the same position
            // can disagree; points far from ctr pass less often.
            return FastFunctions.Instance.FastRand() < r;
		}
		public void Generate(out Vector3 outResult)
        {
			// Each axis gets its own NRandf draw with stdev, added to the center.
			outResult = ctr + new Vector3(FastFunctions.Instance.NRandf(stdev), FastFunctions.Instance.NRandf(stdev), FastFunctions.Instance.NRandf(stdev));
        }
    };
	
	/* Disc */
	internal class PDDisc:IParticleDomain
	{
		public Vector3 p;
		public Vector3 nrm,u, v;
		public float radIn;
        public float radOut;
		public float radInSqr, radOutSqr,dif;
		public float D;
		
		public PDDisc(String parameters)
		{
			Vector3 start;
			Vector3 normal;
			float outRad,inRad=0.0f;
			String[] args ;
			if(!Engine.Base.Utility.SplitStringGroup(parameters,out args)
				|| args.Length<3)
			{
				throw new Exception("invalid parameters for PDDisc");
			}
			start=Engine.Base.Utility.GetVector3FromString(args[0]);
			normal=Engine.Base.Utility.GetVector3FromString(args[1]);
			outRad=Convert.ToSingle(args[2]);
			if (args.Length>3) inRad=Convert.ToSingle(args[3]);
			Init(ref start, ref normal, outRad, inRad);
		}
		public PDDisc() {
		}
		public void Init(ref Vector3 ctr0, ref Vector3 nrm0, float radOut0, float radIn0)
		{
			p = ctr0;
			Vector3.Normalize(ref nrm0,out nrm);
			// Equal radii take the else branch, which yields the same values.
			if (radOut0 > radIn0) { 
				radOut = radOut0; 
				radIn = radIn0; }
			else { 
				radOut = radIn0; 
				radIn = radOut0; }
			dif = radOut - radIn;
			radInSqr =  radIn * radIn; 
			radOutSqr = radOut * radOut;

			// UnitY replaces UnitX when UnitX is nearly along the normal, so u, v span the disc's
			// plane without a near-zero projection.
			Vector3 v3 = Vector3.UnitX;
			if (Math.Abs(Vector3.Dot(v3, nrm)) > 0.8f) 
				v3 = Vector3.UnitY;
			u = v3 - nrm * Vector3.Dot(v3, nrm);
			u.Normalize();
			Vector3.Cross(ref nrm, ref u, out v);

			// D places the plane through p, matching the plane convention of PDPlane.
			D=-Vector3.Dot(p, nrm);
		}
        public bool Within(ref Vector3 pos)
        {
            return false;
		}
		public void Generate(out Vector3 outResult)
        {
            float angle = FastFunctions.Instance.FastRand() * MathHelper.TwoPi;
            // The radius is picked between radIn and radOut, and x, y place the point on that ring
            // in the u, v plane around p.
            float r = radIn + FastFunctions.Instance.FastRand() * dif;
            float x = r * FastFunctions.Instance.FastCos(angle);
            float y = r * FastFunctions.Instance.FastSin(angle);

			outResult = p + u*x + v*y;
		}
	};
}
