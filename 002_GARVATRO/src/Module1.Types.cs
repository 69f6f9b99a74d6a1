#pragma warning disable 109

using System.Runtime.InteropServices;
using GARVATRO.Device;

// Native types of the module, as its functions use them: only their size matters, the
// functions reach their members by byte offsets (32-bit layout: pointers are 4-byte ints).
namespace std
{
	/// <summary>
	/// std::string: text inline at 0 while the capacity (offset 20) is below 16, else a pointer to
	/// it at 0; size at 16.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 28)]
	public struct string_char
	{
		private int alignment;
	}

	/// <summary>
	/// std::wstring: as string_char, with 8 inline chars.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 28)]
	public struct string_wchar
	{
		private int alignment;
	}

	public static class basic_string_char
	{
		/// <summary>
		/// Assigns _Count chars from _Ptr (which may lie inside self): inline below 16 chars, else
		/// on the heap with capacity _Count.
		/// </summary>
		unsafe public static string_char* basic_string(string_char* self, sbyte* _Ptr, uint _Count)
		{
			sbyte* text = (sbyte*)Module1.@new(_Count + 1u);
			Module1.memmove(text, _Ptr, _Count);
			text[_Count] = 0;
			Module1.ClearString(null, self);
			if (15u < _Count)
			{
				*(int*)self = (int)text;
				*(int*)((byte*)self + 20) = (int)_Count;
			}
			else
			{
				Module1.memmove(self, text, _Count + 1u);
				Module1.delete(text);
			}
			*(int*)((byte*)self + 16) = (int)_Count;
			return self;
		}
	}

	public static class basic_string_wchar
	{
		/// <summary>
		/// Wide form of basic_string_char.basic_string: inline below 8 chars.
		/// </summary>
		unsafe public static string_wchar* basic_string(string_wchar* self, char* _Ptr, uint _Count)
		{
			char* text = (char*)Module1.@new(_Count * 2u + 2u);
			Module1.memmove(text, _Ptr, _Count * 2u);
			text[_Count] = '\0';
			if (8u <= (uint)(*(int*)((byte*)self + 20)))
			{
				Module1.delete((void*)(*(int*)self));
			}
			*(int*)((byte*)self + 20) = 7;
			if (7u < _Count)
			{
				*(int*)self = (int)text;
				*(int*)((byte*)self + 20) = (int)_Count;
			}
			else
			{
				Module1.memmove(self, text, _Count * 2u + 2u);
				Module1.delete(text);
			}
			*(int*)((byte*)self + 16) = (int)_Count;
			return self;
		}
	}

	[StructLayout(LayoutKind.Sequential, Size = 1)]
	public struct _Container_base0
	{
	}

	[StructLayout(LayoutKind.Sequential, Size = 1)]
	public struct _Nonscalar_ptr_iterator_tag
	{
	}

	/// <summary>
	/// std::vector of InterfaceDemo.DemoDevice: begin, end, capacity end, allocator_DemoDevice at 12.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 16)]
	public struct vector_DemoDevice
	{
		private int alignment;
	}

	/// <summary>
	/// Its iterator.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 4)]
	public struct vector_DemoDevice_iterator
	{
		private int alignment;
	}

	/// <summary>
	/// Its const iterator.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 4)]
	public struct vector_DemoDevice_const_iterator
	{
		private int alignment;
	}

	/// <summary>
	/// Its allocator.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 1)]
	public struct allocator_DemoDevice
	{
	}

	/// <summary>
	/// Its value holder (begin, end, capacity end).
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 12)]
	public struct vector_val_DemoDevice
	{
		private int alignment;
	}
}

/// <summary>
/// allocator of char.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 1)]
internal struct allocator_char
{
}

/// <summary>
/// The string value holder.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 28)]
internal struct string_val
{
	private int alignment;
}

/// <summary>
/// allocator of wchar_t.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 1)]
internal struct allocator_wchar
{
}

/// <summary>
/// gcroot of an ZalvevexDevice2: a GCHandle at 0.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct gcroot_ZalvevexDevice2
{
	private int alignment;
}

/// <summary>
/// gcroot of a BTSmartDevice: a GCHandle at 0.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct gcroot_BTSmartDevice
{
	private int alignment;
}

/// <summary>
/// Holds a cu at 96.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 108)]
internal struct bu
{
	private int alignment;
}

/// <summary>
/// A vector (begin, end, capacity end).
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 12)]
internal struct cu
{
	private int alignment;
}

/// <summary>
/// Vector of PivotObject pointers.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 12)]
internal struct vector_PivotObject
{
	private int alignment;
}

/// <summary>
/// Vector of int.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 12)]
internal struct vector_int
{
	private int alignment;
}

/// <summary>
/// Vector of Connection pointers.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 12)]
internal struct vector_Connection
{
	private int alignment;
}

/// <summary>
/// Vector of std.string_char (28-byte elements).
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 12)]
internal struct vector_string
{
	private int alignment;
}

/// <summary>
/// Vector of IXMLDOMNode pointers.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 12)]
internal struct vector_IXMLDOMNode
{
	private int alignment;
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct IXMLDOMNode
{
	private int alignment;
}

/// <summary>
/// Port parameters at the start of a PivotObject: port number at 0, baud rate at 4, link flags at
/// 8 to 10, RTS/DTR/open at 24 to 26, Win32 handle at 28.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 32)]
internal struct TportParam
{
	private int alignment;
}

internal enum eTypErgo
{
}

internal enum eRsAF
{
}

internal enum eRsACK
{
}

/// <summary>
/// Native header of every device interface (InterfaceBase): at 0 the index of its managed
/// InterfaceTrigger (Module1.gcrootIndex), whose trigger lockMutex and unlockMutex take.
/// The ergometer driver's handle is at 8.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 12)]
public struct InterfaceErgo
{
	[FieldOffset(0)] internal int root;
	[FieldOffset(8)] internal int m_LibHandle;
}

/// <summary>
/// The demo interface: the header, the device vector (std.vector_DemoDevice) at 20, the tick time at 36 and the
/// protocol file at 40.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 68)]
public struct InterfaceDemo
{
	private int alignment;

	/// <summary>
	/// A demo device, laid out as GARVATRO.Device.InterfaceDemo.DemoDevice: validity byte at 0,
	/// type, id, handle at 4, 8, 12, enabled at 16, values from 24, started/stopped at 184/185, rpm
	/// at 192, stored totals at 200 to 224.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 232)]
	public struct DemoDevice
	{
		private long alignment;
	}
}

namespace GARVATRO.Device
{
	/// <summary>
	/// The replay interface: the same shape as InterfaceDemo, with typed fields.
	/// </summary>
	unsafe partial struct InterfaceGhost
	{
		internal int root;
		internal GhostDevice* m_DevicesFirst;
		internal GhostDevice* m_DevicesLast;
		internal GhostDevice* m_DevicesEnd;
		internal int time;
		internal std.string_char m_ProtocolFile;
	}

	/// <summary>
	/// The managed side of a native interface's InterfaceBase: it holds the trigger thread.
	/// </summary>
	internal class InterfaceTrigger : InterfaceBase
	{
		internal InterfaceTrigger(TriggerThread tthread)
		{
			this.initialize(tthread);
		}

		internal void lockMutex()
		{
			this.waitTrigger();
		}

		internal void unlockMutex()
		{
			this.freeTrigger();
		}
	}
}
