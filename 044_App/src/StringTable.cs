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
			bool notLoaded = StringTable.stringData == null;
			if (notLoaded)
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
			int length = 0;

            // When the top bit is clear, a single byte holds the length, from 0 to 127.
            bool oneByte = (stringData[index] & 128) == 0;
			if (oneByte)
			{
				length = (int)StringTable.stringData[index];
				index++;
			}
			else
			{
				// A 10 prefix gives a 14-bit length in two bytes. For example, 0x81 0x02 gives
				// (0x01 << 8) | 0x02 = 258.
				bool twoBytes = (stringData[index] & 64) == 0;
				if (twoBytes)
				{
					length = ((int)stringData[index] & -129) << 8;
					length |= (int)stringData[index + 1];
					index += 2;
				}
				else
				{
					// An 11 prefix gives a 30-bit length in four bytes. The mask -193 clears the
					// two flag bits.
					length = ((int)stringData[index] & -193) << 24;
					length |= (int)stringData[index + 1] << 16;
					length |= (int)stringData[index + 2] << 8;
					length |= (int)stringData[index + 3];
					index += 4;
				}
			}
			// A length of zero returns the empty string without decoding.
			bool isEmpty = length < 1;
			string result;
			if (isEmpty)
			{
				result = string.Empty;
			}
			else
			{
				string decoded = Encoding.Unicode.GetString(stringData, index, length);
				result = string.Intern(decoded);
			}
			return result;
		}
	}

}
