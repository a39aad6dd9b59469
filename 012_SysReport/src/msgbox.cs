/*
 * Keeps a static registry of open WinForms forms keyed by a list ID, with helpers to replace,
 * close or forget them. It also reads strings out of a byte blob that ResourceStringReader's
 * static constructor loads once from an embedded resource and passes through ResourceDecoder. Each
 * string in the blob is found by its byte offset and stored as a length prefix followed by UTF-16
 * bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

namespace SysReport
{
    class Act
    {
        /// <summary>
        /// Shared by all Act methods; an entry stays until ReplaceForm overwrites it, or
        /// CloseAllForms or ClearForms empties the dictionary.
        /// </summary>
        private static Dictionary<string, Form> _dicOpened = new Dictionary<string, Form>();

        internal static void ReplaceForm(string strListID, Form fForm)
        {
            var listId = strListID;
            var query = _dicOpened
                .FirstOrDefault(c => c.Key == listId);

            // FirstOrDefault returns a default pair when the ID is absent, so a matching key means
            // an entry exists. Removing it first keeps Add from throwing on a duplicate key, and
            // the replaced form is dropped without being closed.
            if (query.Key == listId)
            {
                _dicOpened.Remove(listId);
            }

            _dicOpened.Add(listId, fForm);
        }

        public static void CloseForm(string strListID, int iPageNo)
        {
            var listId = strListID;
            Form fForm = null;
            // Only page 1 closes anything, and any other page number does nothing; the closed and
            // disposed form stays in the dictionary.
            switch (iPageNo)
            {
                case 1:
                    var query = _dicOpened
                        .FirstOrDefault(c => c.Key == listId);

                    if (query.Key != listId) return;
                    else
                    {
                        fForm = query.Value;
                        fForm.Close();
                        fForm.Dispose();
                    }
                    break;
            }
        }
        public static void DisposeAllForms()
        {
            // Closes each stored form and ignores any exception from it; unlike CloseAllForms, the
            // entries stay in the dictionary.
            foreach (var sForm in _dicOpened)
            {
                try
                {
                    Form fForm = sForm.Value;
                    fForm.Close();
                }
                catch (Exception)
                {
                }
            }
        }

        public static void CloseAllForms()
        {
            foreach (var sForm in _dicOpened)
            {
                try
                {
                    Form fForm = sForm.Value;
                    fForm.Close();
                }
                catch (Exception)
                {
                }
            }
            // Emptying after the loop, not inside it, avoids changing the dictionary while it is
            // being enumerated.
            _dicOpened.Clear();
        }
        public static void ClearForms()
        {
            // Forgets every form without closing it.
            _dicOpened.Clear();
        }
    }
}

namespace App.Instances
{
    internal class ResourceStringReader
    {
        internal static readonly byte[] stringData;

        static ResourceStringReader()
        {
            if (stringData == null)
            {
                Assembly executingAssembly = Assembly.GetExecutingAssembly();
                Stream stream = executingAssembly.GetManifestResourceStream(
                    string.Concat(executingAssembly.GetName().Name, executingAssembly.GetName().Name));
                stringData = ResourceDecoder.DecodeResource(stream);
            }
        }

        internal static string ReadCompressedString(int offset)
        {
            int num = 0;
            // The top bits of the first byte pick the prefix size: 0 gives a 1-byte length (0 to
            // 127), 10 a 2-byte 14-bit length, and 11 a 4-byte 30-bit length. For example, 0x81
            // 0x04 clears bit 7 to get 0x01, shifts it to 256 and ORs in 4, so 260 bytes follow at
            // offset+2.
            if ((stringData[offset] & 128) == 0)
            {
                num = (int)stringData[offset];
                offset++;
            }
            else if ((stringData[offset] & 64) == 0)
            {
                num = ((int)stringData[offset] & -129) << 8;
                num |= (int)stringData[offset + 1];
                offset += 2;
            }
            else
            {
                num = ((int)stringData[offset] & -193) << 24;
                num |= (int)stringData[offset + 1] << 16;
                num |= (int)stringData[offset + 2] << 8;
                num |= (int)stringData[offset + 3];
                offset += 4;
            }
            if (num < 1)
            {
                return string.Empty;
            }
            // num counts bytes, not characters, so 260 bytes give 130 UTF-16 characters; interning
            // makes equal results share one string instance.
            string @string = Encoding.Unicode.GetString(stringData, offset, num);
            return string.Intern(@string);
        }
    }
}
