namespace SPEC.Util.IO
{
	/// <summary>The XOR transform that AppData element data is stored through; applied twice it gives the data back.</summary>
	public static class XORStream
	{
		public static byte[] TransformData(byte[] data)
		{
			byte[] result = new byte[data.Length];
			for (int i = 0; i < data.Length; i++)
				result[i] = (byte)(data[i] ^ 0xA5 ^ i);
			return result;
		}
	}
}
