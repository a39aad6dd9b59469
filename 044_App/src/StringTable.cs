namespace App
{
    using System.IO;
    using System.Reflection;
    using Microsoft.Win32.SafeHandles;
    using DalnoLio;
    using ZalveMex;
    using GarviDor;
    using SmcbnvLib;
    using System.Text;

	internal class StringTable
	{
		internal static readonly byte[] stringData;

		static StringTable()
		{
			bool flag = StringTable.stringData == null;
			if (flag)
			{
				Assembly assembly = Assembly.GetExecutingAssembly();
				Stream stream = assembly.GetManifestResourceStream(string.Concat(assembly.GetName().Name, assembly.GetName().Name));
				StringTable.stringData = PayloadDecoder.DecodePayload(stream);
			}
		}

		/// <summary>
		/// index is a byte offset into stringData, not an ordinal. Each entry is a length prefix
		/// followed by the encoded bytes.
		/// </summary>
		internal static string GetString(int index)
		{
			int num = 0;

            // When the top bit is clear, a single byte holds the length, from 0 to 127.
            bool flag = (stringData[index] & 128) == 0;
			if (flag)
			{
				num = (int)StringTable.stringData[index];
				index++;
			}
			else
			{
				// A 10 prefix gives a 14-bit length in two bytes. For example, 0x81 0x02 gives
				// (0x01 << 8) | 0x02 = 258.
				bool flag2 = (stringData[index] & 64) == 0;
				if (flag2)
				{
					num = ((int)stringData[index] & -129) << 8;
					num |= (int)stringData[index + 1];
					index += 2;
				}
				else
				{
					// An 11 prefix gives a 30-bit length in four bytes. The mask -193 clears the
					// two flag bits.
					num = ((int)stringData[index] & -193) << 24;
					num |= (int)stringData[index + 1] << 16;
					num |= (int)stringData[index + 2] << 8;
					num |= (int)stringData[index + 3];
					index += 4;
				}
			}
			// A length of zero returns the empty string without decoding.
			bool flag3 = num < 1;
			string result;
			if (flag3)
			{
				result = string.Empty;
			}
			else
			{
				string @string = Encoding.Unicode.GetString(stringData, index, num);
				result = string.Intern(@string);
			}
			return result;
		}
	}

}
