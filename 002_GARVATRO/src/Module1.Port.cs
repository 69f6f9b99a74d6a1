/*
 * Static helpers that manage one device connection stored in a raw PivotObject memory block,
 * reading and writing fields at fixed byte offsets. The connection is a serial COM handle or one
 * of two Bluetooth device wrappers, chosen by flag bytes 9 and 10. The open calls first run
 * ClosePort, then set those flags and the address or port fields, and then call openPort. Other
 * helpers set the RTS/DTR lines, decode modem status bits, manage a sleep deadline and track
 * per-request pending flags and results. There are also small string, parsing and rounding
 * helpers.
 */
using GARVATRO.Device;

internal unsafe partial class Module1
{
	internal static long GetBluetoothAddress(PivotObject* pivot)
	{
		return *(long*)((byte*)pivot + 16);
	}

	internal static int GetBaudRate(PivotObject* pivot)
	{
		return *(int*)((byte*)pivot + 4);
	}

	/// <summary>
	/// Follows the std::string small-buffer layout. When the capacity at offset 20 is 16 or more,
	/// the characters are on the heap and the first word holds the pointer. Otherwise the
	/// characters are stored inline at the start of the object.
	/// </summary>
	private static sbyte* StringData(std.string_char* s)
	{
		if (16u <= *(uint*)((byte*)s + 20))
		{
			return (sbyte*)*(int*)s;
		}
		return (sbyte*)s;
	}

	private static int StringLength(std.string_char* s)
	{
		return *(int*)((byte*)s + 16);
	}

	/// <summary>
	/// Start is an in/out cursor: spaces are skipped, then one optional sign, then digits. For
	/// example, "  -42x" with Start 0 returns -42 and leaves Start at 5, on the 'x'. When there is
	/// no digit, Start is set to minus the failing position, and a negative Start on entry yields 0
	/// with Start -1.
	/// </summary>
	internal static int ParseInt(int* Start, std.string_char* s)
	{
		int value = 0;
		bool negative = false;
		if (*Start < 0)
		{
			*Start = -1;
			return value;
		}
		while (*Start < StringLength(s) && StringData(s)[*Start] == ' ')
		{
			*Start = *Start + 1;
		}
		int pos = *Start;
		if (pos >= StringLength(s))
		{
			*Start = -pos;
			return value;
		}
		if (StringData(s)[pos] == '+')
		{
			*Start = pos + 1;
		}
		else if (StringData(s)[pos] == '-')
		{
			*Start = pos + 1;
			negative = true;
		}
		pos = *Start;
		if (pos < StringLength(s) && StringData(s)[pos] >= '0' && StringData(s)[pos] <= '9')
		{
			while (*Start < StringLength(s))
			{
				pos = *Start;
				sbyte digit = StringData(s)[pos];
				if (digit < '0' || digit > '9')
				{
					break;
				}
				value = value * 10 + digit - '0';
				*Start = pos + 1;
			}
		}
		else
		{
			*Start = -pos;
		}
		if (negative)
		{
			value = -value;
		}
		return value;
	}

	/// <summary>
	/// Rounds half away from zero to Stellen decimals. For example, -1.25 with 1 becomes -12.5,
	/// then Ceiling(-13.0), then -1.3. A negative Stellen rounds to tens or hundreds instead.
	/// </summary>
	internal static double RoundTo(double Zahl, int Stellen)
	{
		double factor = pow(10.0, Stellen);
		Zahl = factor * Zahl;
		Zahl = Zahl >= 0.0 ? System.Math.Floor(Zahl + 0.5) : System.Math.Ceiling(Zahl - 0.5);
		return Zahl / factor;
	}

	/// <summary>
	/// Frees any heap buffer and puts the string back into the empty inline state: capacity 15,
	/// length 0 and a leading zero byte.
	/// </summary>
	internal static void ClearString(PivotObject* pivot, std.string_char* s)
	{
		if (16u <= *(uint*)((byte*)s + 20))
		{
			delete((void*)*(int*)s);
		}
		*(int*)((byte*)s + 20) = 15;
		*(int*)((byte*)s + 16) = 0;
		*(sbyte*)s = 0;
	}

	/// <summary>
	/// The device slots at 72 and 76 are read from pivot, while the flags, handle and port fields
	/// come from rPort, and every caller in this class passes the same pointer for both. The port
	/// number and the baud field at offset 4 are zeroed in all three branches.
	/// </summary>
	internal static void ClosePort(PivotObject* pivot, TportParam* rPort)
	{
		byte* pivotBytes = (byte*)pivot;
		byte* portBytes = (byte*)rPort;
		if (portBytes[9] != 0)
		{
			portBytes[26] = 0;
			uint handle = *(uint*)(pivotBytes + 72);
			if (handle != 0u)
			{
				getZalvevexDevice((gcroot_ZalvevexDevice2*)handle).close();
				// The slot is read again after close(), and the wrapper is disposed and its gcroot
				// freed only if the slot is still set. In both cases the slot ends up zeroed.
				handle = *(uint*)(pivotBytes + 72);
				if (handle != 0u)
				{
					System.IDisposable disposable = asDisposable((gcroot_ZalvevexDevice2*)handle);
					if (disposable != null)
					{
						disposable.Dispose();
					}
					gcroot_ZalvevexDevice2* native = (gcroot_ZalvevexDevice2*)*(int*)(pivotBytes + 72);
					if (native != null)
					{
						freeGcroot(native);
						delete((void*)native);
					}
				}
				*(int*)(pivotBytes + 72) = 0;
			}
			*(int*)rPort = 0;
			*(int*)(portBytes + 4) = 0;
		}
		else if (portBytes[10] != 0)
		{
			portBytes[26] = 0;
			uint handle = *(uint*)(pivotBytes + 76);
			if (handle != 0u)
			{
				getBTSmartDevice((gcroot_BTSmartDevice*)handle).close();
				handle = *(uint*)(pivotBytes + 76);
				if (handle != 0u)
				{
					System.IDisposable disposable = asDisposable((gcroot_BTSmartDevice*)handle);
					if (disposable != null)
					{
						disposable.Dispose();
					}
					gcroot_BTSmartDevice* native = (gcroot_BTSmartDevice*)*(int*)(pivotBytes + 76);
					if (native != null)
					{
						freeGcroot(native);
						delete((void*)native);
					}
				}
				*(int*)(pivotBytes + 76) = 0;
			}
			*(int*)(portBytes + 4) = 0;
			*(int*)rPort = 0;
		}
		else
		{
			// A serial port is closed and logged only if the open flag at byte 26 is set. The
			// saved RTS/DTR states are cleared at the same time.
			if (portBytes[26] != 0)
			{
				portBytes[26] = 0;
				portBytes[24] = 0;
				portBytes[25] = 0;
				CloseHandle(*(int*)(portBytes + 28));
				int portNumber = *(int*)rPort;
				DeviceFactory.Instance.emitCommunicationLog("COM" + portNumber.ToString(), 0L, true, "port closed");
			}
			*(int*)rPort = 0;
			*(int*)(portBytes + 4) = 0;
		}
	}

	internal static void SetStandby(PivotObject* pivot, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool on)
	{
		byte* bytes = (byte*)pivot;
		if (bytes[9] != 0)
		{
			getZalvevexDevice((gcroot_ZalvevexDevice2*)*(int*)(bytes + 72)).setStandby(on);
		}
		if (bytes[10] != 0)
		{
			getBTSmartDevice((gcroot_BTSmartDevice*)*(int*)(bytes + 76)).setStandby(on);
		}
	}

	[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
	internal static bool OpenBluetooth(PivotObject* pivot, long btaddr, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool isSmart)
	{
		byte* bytes = (byte*)pivot;
		ClosePort(pivot, (TportParam*)pivot);
		*(int*)(bytes + 1692) = 0;
		*(long*)(bytes + 16) = btaddr;
		// Exactly one of the two Bluetooth flags is set, and that flag selects the branch used by
		// ClosePort and SetStandby. The address stored at offset 16 is what GetBluetoothAddress
		// returns.
		bytes[9] = (byte)(isSmart ? 0 : 1);
		*(bool*)(bytes + 10) = isSmart;
		return openPort(pivot, (TportParam*)pivot, 0, 0);
	}

	[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
	internal static bool OpenComPort(PivotObject* pivot, int ComPort)
	{
		byte* bytes = (byte*)pivot;
		ClosePort(pivot, (TportParam*)pivot);
		*(int*)(bytes + 1692) = ComPort;
		bytes[9] = 0;
		bytes[10] = 0;
		*(long*)(bytes + 16) = 0L;
		if (ComPort < 0)
		{
			ComPort = -ComPort;
		}
		return openPort(pivot, (TportParam*)pivot, ComPort, 0);
	}

	internal static void SetBaudRate(PivotObject* pivot, int iBaud)
	{
		byte* bytes = (byte*)pivot;
		// Only a serial connection is reopened, using the current port number at offset 0, and
		// only when the baud rate actually changes.
		if (iBaud != *(int*)(bytes + 4) && bytes[8] == 0 && bytes[9] == 0 && bytes[10] == 0)
		{
			openPort(pivot, (TportParam*)pivot, *(int*)pivot, iBaud);
		}
	}

	internal static void Close(PivotObject* pivot, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool force)
	{
		byte* bytes = (byte*)pivot;
		// Without force, Bluetooth connections stay open, and only a serial port is closed.
		if ((bytes[9] == 0 && bytes[10] == 0) || force)
		{
			ClosePort(pivot, (TportParam*)pivot);
			*(int*)(bytes + 1692) = 0;
		}
	}

	internal static void SetPortLines(PivotObject* pivot, TportParam* rPort, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool bRTS, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool bDTR)
	{
		byte* portBytes = (byte*)rPort;
		if (portBytes[26] != 0)
		{
			// Win32 EscapeCommFunction codes: 3 sets RTS and 4 clears it, 5 sets DTR and 6 clears
			// it. The requested states are still saved when the port is closed.
			EscapeCommFunction(*(int*)(portBytes + 28), bRTS ? 3u : 4u);
			EscapeCommFunction(*(int*)(portBytes + 28), bDTR ? 5u : 6u);
		}
		*(bool*)(portBytes + 24) = bRTS;
		*(bool*)(portBytes + 25) = bDTR;
	}

	internal static void SetLines(PivotObject* pivot, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool bRTS, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool bDTR)
	{
		byte* bytes = (byte*)pivot;
		if (bytes[26] != 0)
		{
			EscapeCommFunction(*(int*)(bytes + 28), bRTS ? 3u : 4u);
			EscapeCommFunction(*(int*)(bytes + 28), bDTR ? 5u : 6u);
		}
		*(bool*)(bytes + 24) = bRTS;
		*(bool*)(bytes + 25) = bDTR;
	}

	[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
	internal static bool IsOpen(PivotObject* pivot)
	{
		return ((byte*)pivot)[26] != 0;
	}

	/// <summary>
	/// Maps raw bits to flags: 128 gives 1, 16 without 64 gives 2, 16 together with 64 gives 4, and
	/// 32 gives 8. For example, 176 gives 1|2|8 = 11, and 64 alone adds nothing.
	/// </summary>
	internal static int DecodeSignals(PivotObject* pivot, int iRohSignals)
	{
		int signals = 0;
		if ((iRohSignals & 128) != 0)
		{
			signals = 1;
		}
		int masked = iRohSignals & 80;
		if (masked == 16)
		{
			signals |= 2;
		}
		if (masked == 80)
		{
			signals |= 4;
		}
		if ((iRohSignals & 32) != 0)
		{
			signals |= 8;
		}
		return signals;
	}

	/// <summary>
	/// Here 128 without 64 gives 1, 16 gives 2, 128 together with 64 gives 4, and 32 gives 8. For
	/// example, 208 gives 2|4 = 6.
	/// </summary>
	internal static int DecodeAltSignals(PivotObject* pivot, int iRohSignals)
	{
		int signals = 0;
		int masked = iRohSignals & 192;
		if (masked == 128)
		{
			signals = 1;
		}
		if ((iRohSignals & 16) != 0)
		{
			signals |= 2;
		}
		if (masked == 192)
		{
			signals |= 4;
		}
		if ((iRohSignals & 32) != 0)
		{
			signals |= 8;
		}
		return signals;
	}

	internal static int ReadSignals(PivotObject* pivot)
	{
		byte* bytes = (byte*)pivot;
		int signals;
		// Option bit 4, stored at byte 67 by SetOptions, selects the alternate modem status source
		// and decoder. The decoded result is cached at offset 60.
		if (bytes[67] != 0)
		{
			signals = DecodeAltSignals(pivot, (int)getModemStatusAlt(pivot));
		}
		else
		{
			signals = DecodeSignals(pivot, (int)getModemStatus(pivot));
		}
		if (signals != *(int*)(bytes + 60))
		{
			*(int*)(bytes + 60) = signals;
		}
		return signals;
	}

	/// <summary>
	/// Repeats reads until two in a row agree, waiting 10 ms after a nonzero read. A first read of
	/// 0 matches the initial value and returns at once, while reads of 3 then 3 take two reads and
	/// one sleep.
	/// </summary>
	internal static int ReadStableSignals(PivotObject* po)
	{
		int signals = 0;
		int previous;
		do
		{
			if (signals != 0)
			{
				Sleep(10u);
			}
			previous = signals;
			signals = ReadSignals(po);
		}
		while (signals != previous);
		return signals;
	}

	/// <summary>
	/// Bit 2, stored at byte 1696 by SetOptions, is not reported here, so SetOptions(7) followed by
	/// GetOptions gives 5.
	/// </summary>
	internal static int GetOptions(PivotObject* pivot)
	{
		byte* bytes = (byte*)pivot;
		int options = 0;
		if (bytes[66] != 0)
		{
			options = 1;
		}
		if (bytes[67] != 0)
		{
			options |= 4;
		}
		return options;
	}

	internal static void SetOptions(PivotObject* pivot, int iWert)
	{
		byte* bytes = (byte*)pivot;
		bytes[66] = (byte)((iWert & 1) > 0 ? 1 : 0);
		bytes[1696] = (byte)((iWert & 2) > 0 ? 1 : 0);
		bytes[67] = (byte)((iWert & 4) > 0 ? 1 : 0);
	}

	/// <summary>
	/// Stores the absolute tick at which the sleep ends, and IsSleeping treats a stored 0 as not
	/// sleeping.
	/// </summary>
	internal static void SetSleep(PivotObject* pivot, int iTimeMS)
	{
		*(int*)((byte*)pivot + 248) = (int)GetTickCount() + iTimeMS;
		TraceWriteLine("COM: SetSleep(" + iTimeMS.ToString() + ")");
	}

	[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
	internal static bool IsSleeping(PivotObject* pivot)
	{
		byte* bytes = (byte*)pivot;
		bool sleeping = *(int*)(bytes + 248) != 0;
		if (sleeping)
		{
			Sleep(1u);
			uint now = GetTickCount();
			uint until = *(uint*)(bytes + 248);
			// The deadline is cleared once it has passed, or when the current tick is more than
			// 10000 ms before it. This also handles a deadline left stale by tick-counter
			// wraparound. The call that clears it still returns true.
			if (now > until || now < until - 10000u)
			{
				*(int*)(bytes + 248) = 0;
			}
		}
		return sleeping;
	}

	internal static void SetLocked(PivotObject* pivot, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool bSperren)
	{
		*(bool*)((byte*)pivot + 1488) = bSperren;
		if (bSperren)
		{
			// While locked, the pending work in processInput is drained until it reports none left.
			while (processInput(pivot))
			{
			}
		}
	}

	/// <summary>
	/// Request slots are 72 bytes apart, with the pending flag at +396 and the result at +400. For
	/// example, iAF 3 uses offsets 612 and 616. This overload clears the flag and stores raw result
	/// 2.
	/// </summary>
	internal static void ResetRequest(PivotObject* pivot, eRsAF iAF)
	{
		byte* request = (byte*)pivot + (int)iAF * 72;
		request[396] = 0;
		*(int*)(request + 400) = 2;
	}

	internal static void ResetRequest(PivotObject* pivot, eRsAF iAF, eRsACK NewErg)
	{
		byte* request = (byte*)pivot + (int)iAF * 72;
		request[396] = 0;
		*(int*)(request + 400) = (int)NewErg;
	}

	[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
	internal static bool IsRequestPending(PivotObject* pivot, eRsAF iAF)
	{
		// Incoming data is processed first, so the pending flag reflects any reply that has
		// already arrived.
		processInput(pivot);
		return ((byte*)pivot)[(int)iAF * 72 + 396] != 0;
	}

	internal static eRsACK GetRequestResult(PivotObject* pivot, eRsAF iAF)
	{
		return (eRsACK)(*(int*)((byte*)pivot + (int)iAF * 72 + 400));
	}
}
