using System;

namespace SPEC.Util
{
	/// <summary>
	/// Bits packed eight to a byte, lowest bit first. CompressedBits leaves out the trailing bytes that
	/// hold no set bit; fromByteArray reads such bytes back.
	/// </summary>
	public class BitArray
	{
		private readonly byte[] bits;

		private BitArray(byte[] bits)
		{
			this.bits = bits;
		}

		public byte[] CompressedBits
		{
			get
			{
				int length = bits.Length;
				while (length > 0 && bits[length - 1] == 0)
					length--;
				byte[] compressed = new byte[length];
				Array.Copy(bits, compressed, length);
				return compressed;
			}
		}

		public static BitArray fromByteArray(int offset, byte[] bytes)
		{
			byte[] bits = new byte[bytes.Length - offset];
			Array.Copy(bytes, offset, bits, 0, bits.Length);
			return new BitArray(bits);
		}
	}
}
