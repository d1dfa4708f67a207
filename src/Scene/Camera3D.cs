using System;
using Microsoft.Xna.Framework;
using com.talrerex.HurricaneXOL.Base;
namespace Engine.Scene
{
	/// <summary>
	/// Setters only raise dirty flags. Each getter rebuilds its cached matrix on demand, so several
	/// setter calls in one frame cost a single rebuild.
	/// </summary>
	public class Camera3D
	{
		/////////////////////////////////////////
		//camera properties
		//world space:原点(0,0,0)处为观察者的位置,投影后图像以屏幕中心为原点的。
		//						X   Y  Z
		//固定的视点坐标：       right up forward
		//左手坐标系(dx)：		-x   y  z 
		//右手坐标系(ogl):		 x   y -z
        private float _nearPlane;	//确定近裁剪平面距离
		private float _farPlane;	//确定远裁剪平面距离
		private float _aspectRatio;	//窗口大小宽高比
		private float _fovy;		//垂直视野
		
		private Vector3 _pos;						//相机位置
		private Vector3 _dir;						//视点方向
		private Vector3 _up;						//视点向上方向
		private Matrix _view;						//观察矩阵(取景)
		private Matrix _proj;						//投影矩阵
		private Matrix _viewProj;					//观察矩阵与投影矩阵的组合矩阵
		private Matrix _billboardRot;				//布告板的旋转矩阵
		private bool _viewDirty;
		private bool _projDirty;
		private bool _viewProjDirty;
		private bool _billboardDirty;

		public Camera3D()
		{
			SetPosition(Vector3.Zero);
			// The default camera looks along +X with +Z as up.
			SetDirection(Vector3.UnitX, Vector3.UnitZ);
			// In radians, 1.0471871 is about 60 degrees. 1.3333334 is a 4:3 aspect ratio.
			SetProjection(1.0f, 1000.0f, 1.0471871f, 1.3333334f);
		}

		public Vector3 GetEularAngles()
		{
			Vector3 angles = Vector3.Zero;
			// The clamp keeps float rounding just past ±1 from making Asin return NaN.
			angles.Y = -(float)Math.Asin(Math.Min(1.0f, Math.Max(-1.0f, this.Direction.Z)));

			// Near straight up or down, the XY part of Direction is too short to give a stable
			// heading, so heading comes from Up and roll is fixed at 0.
			if (Math.Abs(this.Direction.Z) > 0.9f)
			{
				angles.X = Math3D.NormalizeAngle((float)Math.Atan2(this.Up.Y, this.Up.X));
				angles.Z = 0.0f;
			}
			else
			{
				angles.X = Math3D.NormalizeAngle((float)Math.Atan2(this.Direction.Y,
																	this.Direction.X));

				// Here |Direction.Z| <= 0.9, so the XY length is at least sqrt(1-0.81) ≈ 0.436 and
				// this vector never normalizes from zero.
				Vector3 projRight = new Vector3(-this.Direction.Y, this.Direction.X, 0.0f);
				projRight.Normalize();

				Vector3 right = Vector3.Cross(this.Up, this.Direction);
				right.Normalize();

				// Acos only yields 0..π, so the sign is recovered from which side of Direction the
				// cross product lies. Rolls under 0.001 stay positive.
				angles.Z = (float)Math.Acos(Math.Max(-1.0f, Math.Min(1.0f, Vector3.Dot(right, projRight))));
				if (angles.Z > 0.001f && Vector3.Dot(Direction, Vector3.Cross(projRight, right)) < 0)
				{
					angles.Z = -angles.Z;
				}

				angles.Z = Math3D.NormalizeAngle(angles.Z);
			}

			return angles;
		}

//------------------------------------------------------------------
		//设置相机的位置
		public void SetPosition(Vector3 pos)
		{
			_pos = pos;
			_viewDirty = true;
			_viewProjDirty = true;
		}
		/// <summary>
		/// 设置视点方向
		/// dir:视点方向
		/// up:视点向上方向
		/// </summary>
		public void SetDirection(Vector3 dir, Vector3 up)
		{
			
			// dir need not be unit length but must not be zero.
			_dir = Vector3.Normalize(dir);
			//off-normal(偏离法线的矢量)
			Vector3 up2 = up - _dir * Vector3.Dot(up, _dir);
			_up = Vector3.Normalize(up2);

			// The billboard matrix depends only on direction, which is why SetPosition leaves its
			// flag alone.
			_billboardDirty=true;
			_viewDirty = true;
			_viewProjDirty = true;
		}
		/// <summary>
		/// 设置投影参数
		/// nearPlane:近裁剪平面距离
		/// farPlane:远裁剪平面距离
		/// fovy:垂直视野
		/// aspectRatio:窗口大小宽高比
		/// </summary>
		public void SetProjection(float nearPlane, float farPlane,float fovy, float aspectRatio)
		{
			_nearPlane = nearPlane;
			_farPlane = farPlane;
            _fovy = fovy;
			_aspectRatio = aspectRatio;
			
			_projDirty = true;
			_viewProjDirty = true;
		}
		public Vector3 Position
		{
			get { return _pos; }
		}

		public Vector3 Direction
		{
			get { return _dir; }
		}

		public Vector3 Up
		{
			get { return _up; }
		}

		public float NearPlane
		{
			get { return _nearPlane; }
            // These setters raise the projection dirty flags, so a new value reaches the matrices
            // on the next rebuild.
            set { _nearPlane = value; _projDirty = true; _viewProjDirty = true; }
		}

		public float FarPlane
		{
            get { return _farPlane; }
            set { _farPlane = value; _projDirty = true; _viewProjDirty = true; }
		}

		public float FieldOfView
		{
			get { return _fovy; }
		}

		public float AspectRatio
		{
			get { return _aspectRatio; }
		}

		public Matrix GetViewProjectionMatrix()
		{
			UpdateViewProjMatrix();
			return _viewProj;
		}
		
		public Matrix GetViewMatrix()
		{
			UpdateViewMatrix();
			return _view;
		}

		public Matrix GetProjMatrix()
		{
			UpdateProjMatrix();
			return _proj;
		}

		public Matrix GetBillboardRotationMatrix()
		{
			UpdateBillboardRotationMatrix();
			return _billboardRot;
		}

		private void UpdateViewMatrix()
		{
			if(_viewDirty)
			{
				_view =Math3D.MatrixLookAtRH(Position,Position+Direction,Up);
				_viewDirty = false;
			}
		}

		private void UpdateProjMatrix()
		{
			if(_projDirty)
			{
				_proj=Math3D.MatrixPerspectiveFovRH(_fovy, _aspectRatio, _nearPlane, _farPlane);
				_projDirty = false;
			}
		}
		
		private void UpdateViewProjMatrix()
		{
			if(_viewProjDirty)
			{
				UpdateViewMatrix();
				UpdateProjMatrix();
				// View is applied first, then projection.
				_viewProj = _view*_proj;
				_viewProjDirty = false;
			}
		}

		private void UpdateBillboardRotationMatrix()
		{
			if(_billboardDirty)
			{
				// This rotates about Z from the XY heading. A tiny X is excluded to avoid dividing
				// by zero in Y/X; looking along -Y is then half a turn, along +Y none. Example: dir
				// (1,1,0) gives atan(1)=π/4 and an angle of -(π/2-π/4) = -π/4.
				if(_dir.X>0.00001f)
				{
					_billboardRot =Matrix.CreateRotationZ(-(-(float)Math.Atan(_dir.Y/_dir.X)+MathHelper.PiOver2));
				}
				else if(_dir.X<-0.00001f)
				{
					_billboardRot =Matrix.CreateRotationZ(-(-(float)Math.Atan(_dir.Y/_dir.X)-MathHelper.PiOver2));
				}
				else if(_dir.Y<-0.00001f)
				{
					_billboardRot =Matrix.CreateRotationZ((float)Math.PI);
				}
				else
				{
					_billboardRot=Matrix.Identity;
				}
				_billboardDirty=true;
			}
		}
	}
}
