/*
 * Holds the process-wide check object that BinMsgIO constructors test. Initialize keys it with the
 * first 8 bytes of the calling assembly's public key token, or 0 without one, and throws if
 * IsValid rejects it; Initialized reports whether it exists and still passes IsValid.
 */
using System;
using System.Reflection;

namespace PELLERIX.Binary
{
	public unsafe class Common
	{
		private static PELLERIX.DLLProtection.DLLProtection* protection = null;

		public static bool Initialized
		{
			get { return protection != null && PELLERIX.DLLProtection.DLLProtection.IsValid(protection); }
		}

		public unsafe static void Initialize()
		{
			byte[] pubKey = Assembly.GetCallingAssembly().GetName().GetPublicKeyToken();
			long k = 0;
			if (pubKey != null && pubKey.Length > 0)
				k = BitConverter.ToInt64(pubKey, 0);
			void* pv = PELLERIX.DLLProtection.DLLProtection.@new(16u);
			bool flag = false;
			PELLERIX.DLLProtection.DLLProtection* created;
			try
			{
				if (pv != null)
				{
					created = PELLERIX.DLLProtection.DLLProtection.Construct((PELLERIX.DLLProtection.DLLProtection*)pv, k);
					flag = true;
				}
				else
				{
					created = null;
					flag = true;
				}
			}
			finally
			{
				// Frees the raw 16-byte block only if construction threw.
				if (!flag)
					PELLERIX.DLLProtection.DLLProtection.delete(pv);
			}
			Common.protection = created;
			if (!PELLERIX.DLLProtection.DLLProtection.IsValid(protection))
				throw new Exception("This is not allowed!");
		}

	}
}
