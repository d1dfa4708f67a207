/*
 * Creates, at run time, a new class whose properties mirror the keys of an IPropertyContainer and
 * returns one instance of it. Each getter reads container[key]. Each setter first calls prevSet
 * with the key and new value, and only if that returns true writes container[key] and then calls
 * postSet. Every Build call defines a new dynamic assembly, module and type.
 */
namespace Engine.Scene
{
	using System;
	using System.Reflection;
	using System.Reflection.Emit;

	public static class ObjectWrappeerBuilder
	{
		/// <summary>
		/// Called before a write; returning false cancels the write and skips PostSet.
		/// </summary>
		public delegate bool PrevSet(string name, object value);
		public delegate void PostSet(string name, object value);

		#region public method
		/// <summary>
		/// The wrapper type is named after the container's runtime type. Its constructor takes the
		/// container and both delegates, matching the arguments passed to Activator.
		/// </summary>
		public static object Build(IPropertyContainer propObj, PrevSet prevSet, PostSet postSet)
		{
			AssemblyName assemblyName = new AssemblyName("DynamicAssembly");
			AssemblyBuilder assemblyBuilder = AssemblyBuilder.DefineDynamicAssembly(assemblyName, AssemblyBuilderAccess.Run);

			ModuleBuilder moduleBuilder = assemblyBuilder.DefineDynamicModule("DynamicModule");

			TypeBuilder typeBuilder = moduleBuilder.DefineType(
				propObj.GetType().Name + "PropertiesWrapper",
				TypeAttributes.NotPublic,
				typeof(object));

			FieldBuilder elementField = typeBuilder.DefineField("element", propObj.GetType(), FieldAttributes.Private);
			FieldBuilder prevSetField = typeBuilder.DefineField("prevSet", prevSet.GetType(), FieldAttributes.Private);
			FieldBuilder postSetField = typeBuilder.DefineField("postSet", postSet.GetType(), FieldAttributes.Private);

			// Each property's type is the runtime type of the key's current value, so a null value
			// throws a NullReferenceException when the property is built.
			foreach (string s in propObj.PropertyNames)
			{
				BuildProperty(propObj, typeBuilder, prevSet, prevSetField, postSet, postSetField, elementField, s, propObj[s]);
			}

			Type[] parameterTypes = { propObj.GetType(), prevSet.GetType(), postSet.GetType() };
			ConstructorBuilder ctorBld = typeBuilder.DefineConstructor(MethodAttributes.Public, CallingConventions.Standard, parameterTypes);

			ILGenerator ctorIL = ctorBld.GetILGenerator();
			// The emitted constructor calls the base object constructor and then stores arguments
			// 1 to 3 in the element, prevSet and postSet fields.
			ConstructorInfo ctorInfObj = typeof(System.Object).GetConstructor(new Type[0]);
			ctorIL.Emit(OpCodes.Ldarg_0);
			ctorIL.Emit(OpCodes.Call, ctorInfObj);
			ctorIL.Emit(OpCodes.Ldarg_0);
			ctorIL.Emit(OpCodes.Ldarg_1);
			ctorIL.Emit(OpCodes.Stfld, elementField);
			ctorIL.Emit(OpCodes.Ldarg_0);
			ctorIL.Emit(OpCodes.Ldarg_2);
			ctorIL.Emit(OpCodes.Stfld, prevSetField);
			ctorIL.Emit(OpCodes.Ldarg_0);
			ctorIL.Emit(OpCodes.Ldarg_3);
			ctorIL.Emit(OpCodes.Stfld, postSetField);
			ctorIL.Emit(OpCodes.Ret);

			Type myObjectType = typeBuilder.CreateType();

			return Activator.CreateInstance(myObjectType, new object[] { propObj, prevSet, postSet });
		}
		#endregion

		#region private method
		/// <summary>
		/// Emits one property named after the key, with a getter that reads through the container's
		/// string indexer and a setter that wraps the indexer write in the two delegate calls.
		/// </summary>
		private static void BuildProperty(
			IPropertyContainer propObj,
			TypeBuilder typeBuilder,
			PrevSet prevSet, FieldBuilder prevSetFB,
			PostSet postSet, FieldBuilder postSetFB,
			FieldBuilder eleFB,
			string key, object val)
		{
			PropertyBuilder propIntItem = typeBuilder.DefineProperty(key, PropertyAttributes.None, val.GetType(), null);

			// get property
			MethodBuilder getMethodBld = typeBuilder.DefineMethod("get_" + key, MethodAttributes.Public,
				val.GetType(), // return type
				new Type[] { });

			ILGenerator getMethIL = getMethodBld.GetILGenerator();

			MethodInfo getMI = typeof(IPropertyContainer).GetProperty("Item", new Type[] { typeof(string) }).GetGetMethod();
			getMethIL.Emit(OpCodes.Ldarg_0);
			getMethIL.Emit(OpCodes.Ldfld, eleFB);
			getMethIL.Emit(OpCodes.Ldstr, key);
			getMethIL.EmitCall(OpCodes.Callvirt, getMI, null);
			// The indexer returns an object, so value types are unboxed to the property type;
			// reference types are returned without a cast.
			if (val.GetType().IsValueType)
			{
				getMethIL.Emit(OpCodes.Unbox_Any, val.GetType());
			}
			getMethIL.Emit(OpCodes.Ret);

			propIntItem.SetGetMethod(getMethodBld);

			// set property
			MethodBuilder setMethodBld = typeBuilder.DefineMethod("set_" + key,
				MethodAttributes.Public | MethodAttributes.SpecialName | MethodAttributes.HideBySig,
				null,
				new Type[] { val.GetType() });

			getMethIL = setMethodBld.GetILGenerator();

			Label retLabel = getMethIL.DefineLabel();
			getMethIL.Emit(OpCodes.Ldarg_0);
			getMethIL.Emit(OpCodes.Ldfld, prevSetFB);
			getMethIL.Emit(OpCodes.Ldstr, key);
			getMethIL.Emit(OpCodes.Ldarg_1);
			// Value-type arguments are boxed because both delegates and the indexer take an
			// object.
			if (val.GetType().IsValueType)
			{
				getMethIL.Emit(OpCodes.Box, val.GetType());
			}
			getMethIL.Emit(OpCodes.Call, prevSet.GetType().GetMethod("Invoke"));
			// A false result from prevSet jumps to the return and skips both the write and
			// postSet.
			getMethIL.Emit(OpCodes.Brfalse, retLabel);


			MethodInfo setMI = typeof(IPropertyContainer).GetProperty("Item", new Type[] { typeof(string) }).GetSetMethod();
			getMethIL.Emit(OpCodes.Ldarg_0);
			getMethIL.Emit(OpCodes.Ldfld, eleFB);
			getMethIL.Emit(OpCodes.Ldstr, key);
			getMethIL.Emit(OpCodes.Ldarg_1);
			if (val.GetType().IsValueType)
			{
				getMethIL.Emit(OpCodes.Box, val.GetType());
			}
			getMethIL.EmitCall(OpCodes.Callvirt, setMI, null);
			

			getMethIL.Emit(OpCodes.Ldarg_0);
			getMethIL.Emit(OpCodes.Ldfld, postSetFB);
			getMethIL.Emit(OpCodes.Ldstr, key);
			getMethIL.Emit(OpCodes.Ldarg_1);
			if (val.GetType().IsValueType)
			{
				getMethIL.Emit(OpCodes.Box, val.GetType());
			}
			getMethIL.Emit(OpCodes.Call, postSet.GetType().GetMethod("Invoke"));

			getMethIL.MarkLabel(retLabel);
			getMethIL.Emit(OpCodes.Ret);

			propIntItem.SetSetMethod(setMethodBld);
		}
		#endregion
	}
}
