using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using Xunit;

// The tests share the libraries' singletons and the licence objects: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	/// <summary>
	/// Lets the tests begin behind the licence check: a DLLProtection marked valid is put into the
	/// private static `protection` fields of the libraries that check it. Only the tests do this.
	/// </summary>
	public static unsafe class BehindLicence
	{
		[ModuleInitializer]
		public static void Enter()
		{
			Put("PELLERIX.Binary.Common, PELLERIX.Binary");
			Put("GARVATRO.Device.Common, GARVATRO");
		}

		private static void Put(string typeName)
		{
			Type type = Type.GetType(typeName);
			if (type == null)
				return;
			var p = (PELLERIX.DLLProtection.DLLProtection*)PELLERIX.DLLProtection.DLLProtection.@new(16u);
			PELLERIX.DLLProtection.DLLProtection.Construct(p, 0);
			p->valid = 1;
			FieldInfo field = type.GetField("protection", BindingFlags.NonPublic | BindingFlags.Static);
			field.SetValue(null, Pointer.Box(p, field.FieldType));
		}
	}
}
