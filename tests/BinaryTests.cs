using System;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using PELLERIX.Binary;
using Xunit;

namespace Tests
{
	/// <summary>The caller's part of an encrypted V4 message: AES-CBC with PKCS7 padding (the body grows on encryption).</summary>
	internal class AesCryptor : ICryptor
	{
		private readonly Aes aes = Aes.Create();
		private readonly byte[] iv = new byte[16];

		public byte[] encrypt(byte[] data, int offset, int count) => aes.EncryptCbc(data.AsSpan(offset, count), iv);

		public byte[] decrypt(byte[] data, int offset, int count) => aes.DecryptCbc(data.AsSpan(offset, count), iv);
	}

	public unsafe class BinaryTests
	{
		private static readonly byte[] Magic = { 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0x00, 0xee };

		private static byte[] Take(byte* p, int len)
		{
			byte[] b = new byte[len];
			Marshal.Copy((IntPtr)p, b, 0, len);
			Marshal.FreeHGlobal((IntPtr)p);
			return b;
		}

		private static byte[] V2Bytes(BinMsgIOV2 m, bool withMagic)
		{
			byte* p;
			int n = m.getBuffer(&p, withMagic);
			return Take(p, n);
		}

		private static BinMsgIOV2 V2Message(short type, string text)
		{
			var m = new BinMsgIOV2();
			m.initWriter();
			m.writeMessageType(type);
			m.writeStringValue(text);
			return m;
		}

		[Fact]
		public void V1_WritesValuesWithTrace_ReadsThemBack_AndCopies()
		{
			CultureInfo culture = CultureInfo.CurrentCulture;
			CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
			BinMsgIO.TraceOutput = true;
			try
			{
				var m = new BinMsgIO();
				m.initWriter();
				m.writeMessageType(7);
				m.writeShortValue(-3);
				m.writeIntValue(100000);
				m.writeFloatValue(1.5f);
				m.writeDoubleValue(2.25);
				m.writeBoolValue(true);
				m.writeByteValue(-1);
				m.writeInt64Value(1L << 40);
				fixed (byte* b = new byte[] { 1, 2, 3 })
					m.writeBlobValue(b, 3);
				Assert.Equal("7|-3|100000|1.50|2.250|True|-1|1099511627776|3|BLOB", m.TraceString);

				byte* p;
				int n = m.getBuffer(&p, true);
				byte[] framed = Take(p, n);
				Assert.Equal(Magic, framed[..8]);
				Assert.Equal(n - 8, BitConverter.ToInt16(framed, 10));

				var r = new BinMsgIO();
				fixed (byte* b = framed)
					r.setBuffer(b + 8, n - 8);
				r.reset();
				Assert.Equal(7, r.getMessageType());
				Assert.Equal(-3, r.getShortValue());
				Assert.Equal(100000, r.getIntValue());
				Assert.Equal(1.5f, r.getFloatValue());
				Assert.Equal(2.25, r.getDoubleValue());
				Assert.True(r.getBoolValue());
				Assert.Equal(-1, r.getByteValue());
				Assert.Equal(1L << 40, r.getInt64Value());
				Assert.Equal(3, r.getBlobLength());
				Assert.Equal(new byte[] { 1, 2, 3 }, Take(r.getBlobValue(), 3));
				Assert.True(r.eof());

				var copy = new BinMsgIO(r);
				copy.reset();
				Assert.Equal(-3, copy.getShortValue());
				Assert.Equal(100000, copy.getIntValue());

				// V1 has no string writer: a message as V1's format says (Int16 count + UTF-16), through addReaderBuf.
				byte[] text = Encoding.Unicode.GetBytes("hi");
				byte[] body = BitConverter.GetBytes((short)1).Concat(BitConverter.GetBytes((short)(6 + text.Length)))
					.Concat(BitConverter.GetBytes((short)text.Length)).Concat(text).ToArray();
				var s = new BinMsgIO();
				Assert.Equal(0, s.addReaderBuf(Magic.Concat(body).ToArray()));
				s.reset();
				Assert.Equal("hi", s.getStringValue());
			}
			finally
			{
				BinMsgIO.TraceOutput = false;
				CultureInfo.CurrentCulture = culture;
			}
		}

		[Fact]
		public void V2_MessageWithValuesStringsBlobAndNested_RoundTrips()
		{
			BinMsgIOV2 inner = V2Message(2, "inner");
			var m = new BinMsgIOV2();
			m.initWriter();
			m.writeMessageType(1);
			m.writeBoolValue(true);
			m.writeShortValue(-2);
			m.writeIntValue(-70000);
			m.writeFloatValue(0.5f);
			m.writeDoubleValue(Math.PI);
			m.writeInt64Value(long.MinValue);
			m.writeStringValue("Grüße");
			m.writeStringValue(null);
			m.writeStringValue(new string('x', 600));	// past the first 1 KiB: the buffer grows
			fixed (byte* b = new byte[] { 9, 8 })
				m.writeBlobValue(b, 2);
			m.writeBinMsgIOValue(inner);

			byte[] plain = V2Bytes(m, false), framed = V2Bytes(m, true);
			Assert.Equal(Magic, framed[..8]);
			Assert.Equal(plain, framed[8..]);
			Assert.Equal(plain.Length, BitConverter.ToInt32(plain, 2));

			var r = new BinMsgIOV2();
			r.setBuffer(plain);
			r.reset();
			Assert.Equal(1, r.getMessageType());
			Assert.Equal(plain.Length, r.getMessageLength());
			Assert.True(r.getBoolValue());
			Assert.Equal(-2, r.getShortValue());
			Assert.Equal(-70000, r.getIntValue());
			Assert.Equal(0.5f, r.getFloatValue());
			Assert.Equal(Math.PI, r.getDoubleValue());
			Assert.Equal(long.MinValue, r.getInt64Value());
			Assert.Equal("Grüße", r.getStringValue());
			Assert.Equal("", r.getStringValue());	// null is written with length -1 and read as ""
			Assert.Equal(new string('x', 600), r.getStringValue());
			Assert.Equal(new byte[] { 9, 8 }, Take(r.getBlobValue(), 2));
			BinMsgIOV2 nested = r.getBinMsgIOValue();
			nested.reset();
			Assert.Equal(2, nested.getMessageType());
			Assert.Equal("inner", nested.getStringValue());
			Assert.True(r.eof());

			// past the end: defaults, nothing read
			Assert.Equal(0, r.getIntValue());
			Assert.Equal("", r.getStringValue());
			Assert.True(r.getBlobValue() == null);
		}

		[Fact]
		public void V2_ReassemblesMessagesFromStreamPieces()
		{
			byte[] a = V2Bytes(V2Message(1, "first message"), true), b = V2Bytes(V2Message(2, "second"), true);
			var r = new BinMsgIOV2();
			r.initReader();
			Assert.Equal(5, r.addReaderBuf(a[..5]));	// too short to hold a magic: nothing taken

			// noise before the magic, then the header and a part of the body: the bytes still missing
			byte[] piece = new byte[] { 0x42, 0x43 }.Concat(a[..20]).ToArray();
			Assert.Equal(-(a.Length - 20), r.addReaderBuf(piece));
			Assert.Equal(-(a.Length - 25), r.addReaderBuf(a[20..25]));
			// the rest of the first and the whole second message in one piece: the second is left over
			piece = a[25..].Concat(b).ToArray();
			int rest = r.addReaderBuf(piece);
			Assert.Equal(b.Length, rest);
			r.reset();
			Assert.Equal(1, r.getMessageType());
			Assert.Equal("first message", r.getStringValue());

			r.initReader();
			Assert.Equal(0, r.addReaderBuf(piece[^rest..]));
			r.reset();
			Assert.Equal(2, r.getMessageType());
			Assert.Equal("second", r.getStringValue());
		}

		[Fact]
		public void V3_CustomMagicAndLengthFromData_ReadsStrings()
		{
			byte[] text = Encoding.Unicode.GetBytes("abc"), tail = Encoding.Unicode.GetBytes("tail");
			byte[] data = BitConverter.GetBytes(text.Length).Concat(text).Concat(BitConverter.GetBytes(-1))
				.Concat(BitConverter.GetBytes(77)).Concat(tail).ToArray();
			byte[] magic = { 0xaa, 0x55, 0xaa };
			byte[] stream = new byte[] { 0, 1 }.Concat(magic).Concat(BitConverter.GetBytes((short)5))
				.Concat(BitConverter.GetBytes(data.Length)).Concat(data).ToArray();

			var r = new BinMsgIOV3 { Magic = magic, MessageLenghtOnlyFromData = true };
			r.initReader();
			Assert.Equal(0, r.addReaderBuf(stream, 0, stream.Length));
			r.reset();
			Assert.Equal(5, r.getMessageType());
			Assert.Equal("abc", r.getStringValue());
			Assert.Null(r.getStringValue(true));
			Assert.Equal(77, r.getIntValue());
			Assert.Equal("tail", r.getStringValue(false));	// without length: to the end of the message
			Assert.True(r.eof());
		}

		private static BinMsgIOV4 V4Message(ICryptor cryptor)
		{
			var inner = new BinMsgIOV4();
			inner.initWriter();
			inner.writeMessageType(9);
			inner.writeIntValue(42);
			var m = new BinMsgIOV4 { Cryptor = cryptor };
			m.initWriter();
			m.writeMessageType(4);
			m.writeDoubleValue(-1.25);
			m.writeStringValue(null);
			fixed (byte* b = new byte[] { 5, 6, 7 })
				m.writeBlobValue(b, 3);
			m.writeBinMsgIOValue(inner);
			m.writeStringValue("open end", false);
			return m;
		}

		private static void AssertV4Values(BinMsgIOV4 r)
		{
			r.reset();
			Assert.Equal(4, r.getMessageType());
			Assert.Equal(-1.25, r.getDoubleValue());
			Assert.Null(r.getStringValue());
			Assert.Equal(new byte[] { 5, 6, 7 }, Take(r.getBlobValue(), 3));
			BinMsgIOV4 nested = r.getBinMsgIOValue();
			nested.reset();
			Assert.Equal(9, nested.getMessageType());
			Assert.Equal(42, nested.getIntValue());
			Assert.Equal("open end", r.getStringValue(false));
			Assert.True(r.eof());
		}

		[Fact]
		public void V4_EncryptedWithCallersCryptor_SetBufferDecrypts()
		{
			var cryptor = new AesCryptor();
			BinMsgIOV4 m = V4Message(cryptor);
			byte[] plain = m.getBuffer(false), crypted = m.getBuffer(false, true);
			Assert.Equal(plain[..2], crypted[..2]);
			Assert.NotEqual(plain[6..], crypted[6..]);
			Assert.Equal(crypted.Length, BitConverter.ToInt32(crypted, 2));	// the length as sent

			var r = new BinMsgIOV4 { Cryptor = cryptor };
			r.setBuffer(crypted, true);
			AssertV4Values(r);
		}

		[Fact]
		public void V4_EncryptedStreamWithCustomMagic_DecryptDataShortensTheMessage()
		{
			var cryptor = new AesCryptor();
			byte[] magic = { 0x13, 0x37 };
			BinMsgIOV4 m = V4Message(cryptor);
			m.Magic = magic;
			m.MessageLenghtOnlyFromData = true;
			byte[] sent = null;
			int n = m.getBuffer(ref sent, true, true);
			Assert.Equal(magic, sent[..2]);
			Assert.Equal(n - 8, BitConverter.ToInt32(sent, 4));	// only the (encrypted) data

			var r = new BinMsgIOV4 { Cryptor = cryptor, Magic = magic, MessageLenghtOnlyFromData = true };
			r.initReader();
			Assert.Equal(-(n - 20), r.addReaderBuf(sent[..20]));
			Assert.Equal(0, r.addReaderBuf(sent, 20, n - 20));
			r.decryptData();
			AssertV4Values(r);
		}

		[Fact]
		public void V4_ValuesLongerThanTheBuffer_GrowItAndReadBack()
		{
			// each value is longer than the buffer at the time it is written
			string text = new string('x', 1500);
			byte[] blob = Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray(), big = blob.Concat(blob).ToArray();
			var inner = new BinMsgIOV4();
			inner.initWriter();
			inner.writeMessageType(9);
			fixed (byte* b = big)
				inner.writeBlobValue(b, big.Length);
			var m = new BinMsgIOV4();
			m.initWriter();
			m.writeMessageType(4);
			m.writeStringValue(text);
			fixed (byte* b = blob)
				m.writeBlobValue(b, blob.Length);
			m.writeBinMsgIOValue(inner);

			var r = new BinMsgIOV4();
			r.setBuffer(m.getBuffer(false), true);
			r.reset();
			Assert.Equal(4, r.getMessageType());
			Assert.Equal(text, r.getStringValue());
			Assert.Equal(blob, Take(r.getBlobValue(), blob.Length));
			BinMsgIOV4 nested = r.getBinMsgIOValue();
			nested.reset();
			Assert.Equal(9, nested.getMessageType());
			Assert.Equal(big, Take(nested.getBlobValue(), big.Length));
			Assert.True(r.eof());
		}

		[Fact]
		public void EBinMsgIO_WritesShortFloatByteAscii_GrowsAndCopies()
		{
			var m = new EBinMsgIO();
			m.initWriter();
			m.writeMessageType(3);
			m.writeShortValue(-12);
			m.writeFloatValue(3.75f);
			m.writeByteValue(200);
			m.writeStringValue(new string('a', 70));	// past the first 64 bytes: the buffer grows
			m.writeShortValue(99);

			var copy = new EBinMsgIO(m);
			foreach (EBinMsgIO r in new[] { m, copy })
			{
				r.reset();
				Assert.Equal(3, r.getMessageType());
				Assert.Equal(-12, r.getShortValue());
				Assert.Equal(3.75f, r.getFloatValue());
				Assert.Equal(200, r.getByteValue());
				Assert.Equal(new string('a', 70), r.getStringValue());
				Assert.Equal(99, r.getShortValue());
			}
		}

		private static byte[] Header(short type, params object[] values) => Magic.Concat(BitConverter.GetBytes(type))
			.Concat(values.SelectMany(v => v is short s ? BitConverter.GetBytes(s) : BitConverter.GetBytes((int)v))).ToArray();

		[Fact]
		public void Readers_LengthFieldShorterThanTheHeaderOrOverflowing_IsNotTaken_TheNextMessageIs()
		{
			var v1 = new BinMsgIO();
			v1.initWriter();
			v1.writeMessageType(8);
			byte* p;
			int n = v1.getBuffer(&p, true);
			byte[] goodV1 = Take(p, n), goodV2 = V2Bytes(V2Message(8, "ok"), true), goodV4 = V4Message(null).getBuffer(true);
			v1 = new BinMsgIO();
			Assert.Equal(12, v1.addReaderBuf(Header(1, (short)3)));
			Assert.Equal(0, v1.addReaderBuf(goodV1));

			var v2 = new BinMsgIOV2();
			Assert.Equal(14, v2.addReaderBuf(Header(1, 3)));
			Assert.Equal(0, v2.addReaderBuf(goodV2));
			var v3 = new BinMsgIOV3();
			Assert.Equal(14, v3.addReaderBuf(Header(1, 3)));
			Assert.Equal(0, v3.addReaderBuf(goodV2));
			var v3Data = new BinMsgIOV3 { MessageLenghtOnlyFromData = true };
			Assert.Equal(14, v3Data.addReaderBuf(Header(1, int.MaxValue)));
			var v4 = new BinMsgIOV4();
			v4.addReaderBuf(Header(1, 3));
			Assert.Equal(0, v4.addReaderBuf(goodV4));
			var v4Data = new BinMsgIOV4 { MessageLenghtOnlyFromData = true };
			v4Data.addReaderBuf(Header(1, -1));
			Assert.Equal(0, v4Data.addReaderBuf(Header(2, 0)));
			v1.reset();
			v2.reset();
			v3.reset();
			v4.reset();
			Assert.Equal(new short[] { 8, 8, 8, 4, 2 },
				new[] { v1.getMessageType(), v2.getMessageType(), v3.getMessageType(), v4.getMessageType(), v4Data.getMessageType() });
		}

		[Fact]
		public void Readers_NegativeStringLength_ReadsEmpty_AndGoOn()
		{
			var v1 = new BinMsgIO();
			fixed (byte* b = Header(1, (short)8, (short)-2, (short)77)[8..])
				v1.setBuffer(b, 8);
			v1.reset();
			Assert.Equal("", v1.getStringValue());
			Assert.Equal(77, v1.getShortValue());

			var v4 = new BinMsgIOV4();
			v4.setBuffer(Header(1, 14, -4, 77)[8..]);
			v4.reset();
			Assert.Equal("", v4.getStringValue());
			Assert.Equal(77, v4.getIntValue());

			var e = new EBinMsgIO();
			e.initWriter();
			e.writeMessageType(1);
			e.writeShortValue(-2);
			e.reset();
			Assert.Equal("", e.getStringValue());
		}

		[Fact]
		public void Int16Lengths_MessagesPast16KiBGrow_ValuesPast32KiBThrow()
		{
			byte[] blob = new byte[20000];
			blob[^1] = 7;
			var v1 = new BinMsgIO();
			v1.initWriter();
			fixed (byte* b = blob)
				v1.writeBlobValue(b, blob.Length);
			byte* p;
			int n = v1.getBuffer(&p, false);
			var r = new BinMsgIO();
			fixed (byte* b = Take(p, n))
				r.setBuffer(b, n);
			r.reset();
			Assert.Equal(blob, Take(r.getBlobValue(), blob.Length));

			var e = new EBinMsgIO();
			e.initWriter();
			e.writeStringValue(new string('e', 20000));
			e.reset();
			Assert.Equal(new string('e', 20000), e.getStringValue());

			var v2 = new BinMsgIOV2();
			v2.initWriter();
			IntPtr big = Marshal.AllocHGlobal(40000);
			Assert.Throws<OverflowException>(() => v1.writeBlobValue((byte*)big, 40000));
			Assert.Throws<OverflowException>(() => v2.writeBlobValue((byte*)big, 40000));
			Marshal.FreeHGlobal(big);
			Assert.Throws<OverflowException>(() => v2.writeStringValue(new string('x', 20000)));
		}

		[Fact]
		public void Licence_InitializeRefuses_AndMessagesCannotBeMade()
		{
			try
			{
				Assert.Equal("This is not allowed!", Assert.Throws<Exception>(() => PELLERIX.Binary.Common.Initialize()).Message);
				Assert.False(PELLERIX.Binary.Common.Initialized);
				Assert.Equal("NOT INITIALIZED!", Assert.Throws<Exception>(() => new BinMsgIOV2()).Message);
				Assert.Equal("NOT INITIALIZED!", Assert.Throws<Exception>(() => new BinMsgIO()).Message);
			}
			finally
			{
				BehindLicence.Enter();
			}
		}
	}
}
