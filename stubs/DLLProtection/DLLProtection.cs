// STAND-IN for the maker's native licence object PELLERIX.DLLProtection (not available here).
// It records the caller's public-key token; the maker's accepted tokens are not known here, so it
// never marks a caller valid. Nothing in the project sets `valid`.
using System.Runtime.InteropServices;

namespace PELLERIX.DLLProtection
{
	[StructLayout(LayoutKind.Sequential)]
	public unsafe struct DLLProtection
	{
		public long token;
		public int valid;
		public int spare;

		public static void* @new(uint size)
		{
			return NativeMemory.AllocZeroed(size);
		}

		public static void delete(void* p)
		{
			NativeMemory.Free(p);
		}

		public static DLLProtection* Construct(DLLProtection* p, long token)
		{
			p->token = token;
			p->valid = 0;
			p->spare = 0;
			return p;
		}

		public static bool IsValid(DLLProtection* p)
		{
			return p != null && p->valid != 0;
		}
	}
}
