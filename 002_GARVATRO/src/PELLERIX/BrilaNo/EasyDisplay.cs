/*
 * Declares callbacks for wheel and key bytes, update progress and result, and single bytes read.
 */
using System;
using Newtonsoft.Json;

namespace PELLERIX.BrilaNo
{
    public delegate void WheelEvent(byte wheel);
    public delegate void KeysEvent(byte keys);
    public delegate void UpdateProgressEvent(Int32 progress);
    public delegate void UpdateDoneEvent(Int32 result);
    public delegate void ByteReadEvent(byte c);
}
