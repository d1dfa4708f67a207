/*
 * A single factory that creates effect controls from hashed type names using reflection. Its
 * constructor hashes the name half of a table of name and class-name pairs. CreateControl finds
 * the hash that matches, resolves the paired class in this assembly and calls its eight-argument
 * constructor. An unknown ID or an unresolved class is logged and gives null.
 */
using System;
using Engine.Base;
using System.Reflection;
using Microsoft.Xna.Framework;

namespace Engine.Scene
{
	class SFXControlFactory
	{
		static SFXControlFactory _instance = new SFXControlFactory();
		public static SFXControlFactory Instance
		{
			get { return _instance; }
		}
		//key : controlID
		string[] _controlClasses = new string[]
		{
			"translate", "Engine.Scene.SFXTranslate",
			"translateRandom", "Engine.Scene.SFXTranslateRandom",
			"translateTo", "Engine.Scene.SFXTranslateTo",
			"translateToRandom", "Engine.Scene.SFXTranslateToRandom",
			"translateRound", "Engine.Scene.SFXTranslateRound",
			"translateExplode", "Engine.Scene.SFXTranslateExplode",
			"translateRing", "Engine.Scene.SFXTranslateRing",
			"move_to_target", "Engine.Scene.SFXMoveToTarget",
			"rotate", "Engine.Scene.SFXRotate",
			"rotateRandom", "Engine.Scene.SFXRotateRandom",
			"rotateTo", "Engine.Scene.SFXRotateTo",
			"rotateToRandom", "Engine.Scene.SFXRotateToRandom",
			"rotateRing", "Engine.Scene.SFXRotateRing",
			"scale", "Engine.Scene.SFXScale",
			"scaleRandom", "Engine.Scene.SFXScaleRandom",
			"scaleTo", "Engine.Scene.SFXScaleTo",
			"scaleToRandom", "Engine.Scene.SFXScaleToRandom",
			"user_vector_linear_change", "Engine.Scene.SFXUserVectorLinearChange",
			"user_vector_random_change", "Engine.Scene.SFXUserVectorRandomChange",
			"user_angle_linear_change", "Engine.Scene.SFXUserAngleLinearChange",
			"user_angle_random_change", "Engine.Scene.SFXUserAngleRandomChange",
			"user_angle_split", "Engine.Scene.SFXUserAngleSplit"
		};
		Assembly _currentAssembly;
		/// <summary>
		/// Entry i holds the hash of the name at table index 2i, whose class name sits at 2i + 1.
		/// For example "translateRing" is pair 6, so its class is at index 13.
		/// </summary>
		int[] _controlClassIDs;
		/// <summary>
		/// Shared argument array, filled again on every call before the constructor is invoked.
		/// </summary>
		object[] _args = new object[8];
		/// <summary>
		/// A control class must declare a constructor with exactly these types in this order to be
		/// found.
		/// </summary>
		Type[] _controlConstrutorParams = new Type[]
		{
			typeof(SFXData[]), typeof(int), typeof(int), typeof(int), typeof(int), typeof(int), typeof(bool), typeof(string)
		};
		private SFXControlFactory()
		{
			// Class names are resolved only in the assembly that contains this factory.
			_currentAssembly = Assembly.GetExecutingAssembly();
			_controlClassIDs = new int[_controlClasses.Length / 2];
			for (int loop = 0; loop < _controlClassIDs.Length; loop++)
			{
				_controlClassIDs[loop] = Utility.GetStringHash(_controlClasses[loop * 2]);
			}
		}
		public ISFXControl CreateControl(SFXData[] datas, int typeID, int startFrame, int startDelay, int duration, int durationDelay, int interval, bool preApply, string initParam)
		{
			int controlClassIndex = -1;
			for (int loop = 0; loop < _controlClassIDs.Length; loop++)
			{
				// If two names hash to the same value, the first pair in the table wins.
				if (_controlClassIDs[loop] == typeID)
				{
					controlClassIndex = loop * 2 + 1;
					_args[0] = datas;
					_args[1] = startFrame;
					_args[2] = startDelay;
					_args[3] = duration;
					_args[4] = durationDelay;
					_args[5] = interval;
					_args[6] = preApply;
					_args[7] = initParam;
					Type type = _currentAssembly.GetType(_controlClasses[controlClassIndex]);
					if (type == null)
					{
						// Leaving the loop leads to the error log and a null result.
						break;
					}
					// An exception thrown inside the control's constructor, such as a bad
					// parameter string, reaches the caller wrapped in a TargetInvocationException.
					ISFXControl result = type.GetConstructor(_controlConstrutorParams).Invoke(_args) as ISFXControl;
					if (result == null)
					{
						break;
					}
					return result;
				}
			}
			Log.Instance.Error("failed to create sfx control, unknown type = {0}, params = {1}", typeID, initParam);
			return null;
		}
	}
}
