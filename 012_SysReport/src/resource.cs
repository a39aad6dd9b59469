/*
 * Fills four static report strings from application data, using key names read from an embedded
 * byte blob. InitializeStrings asks ResourceStringReader for those names at fixed offsets, which
 * triggers that class's one-time load, and the load calls DecodeResource. DecodeResource reads a
 * flag byte and then may DES-decrypt and deflate-decompress the rest of the stream, reusing static
 * buffers under a lock.
 */
namespace SysReport
{
    using App.Instances;
    using static DalnoLio.StartupBase;
    using System;
    using System.Diagnostics;

    static class Res
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private static string _M_PAGE_F_REP;
        internal static string M_PAGE_F_REP
        {
            get { return _M_PAGE_F_REP; }
            set { _M_PAGE_F_REP = value; }
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private static string _ReportPreparer;
        internal static string ReportPreparer
        {
            get { return _ReportPreparer; }
            set { _ReportPreparer = value; }
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private static string _M_RSFONT;
        internal static string M_RSFONT
        {
            get { return _M_RSFONT; }
            set { _M_RSFONT = value; }
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private static string _M_RTFONT;
        internal static string M_RTFONT
        {
            get { return _M_RTFONT; }
            set { _M_RTFONT = value; }
        }

        /// <summary>
        /// Each column or variable name used here is read from the decoded blob at the given byte
        /// offset.
        /// </summary>
        internal static void InitializeStrings()
        {
            // With no user rows, ReportPreparer keeps its previous value, which is null on the
            // first call.
            if (SysObj.UserInfo.Rows.Count > 0)
                ReportPreparer = Convert.ToString(
                    SysObj.UserInfo.Rows[0][ResourceStringReader.ReadCompressedString(5410)]).Trim();
            // Convert.ToString turns null into an empty string, so a missing or empty GetData
            // value falls back to the system variable; otherwise GetData is read a second time to
            // get the value.
            if (Convert.ToString(SysObj.GetData(ResourceStringReader.ReadCompressedString(5425))) == "")
                M_PAGE_F_REP = Convert.ToString(SysObj.GetSysVar(ResourceStringReader.ReadCompressedString(5460)));
            else
                M_PAGE_F_REP = Convert.ToString(SysObj.GetData(ResourceStringReader.ReadCompressedString(5425)));
            M_RSFONT = Convert.ToString(SysObj.GetSysVar(ResourceStringReader.ReadCompressedString(5485)));
            M_RTFONT = Convert.ToString(SysObj.GetSysVar(ResourceStringReader.ReadCompressedString(5502)));
        }
    }
}

namespace App.Instances
{
    using System;
    using System.IO;
    using System.IO.Compression;
    using System.Reflection;
    using System.Security.Cryptography;

    internal class ResourceDecoder
    {
        private static MemoryStream memoryStream1;
        private static MemoryStream memoryStream2;
        private static object _readerLock;
        /// <summary>
        /// int.MaxValue and int.MinValue act as markers for no fixed capacity, so the buffers are
        /// sized from the input instead.
        /// </summary>
        private static int _readerWriterSize;
        private static int _RWbuffersize;
        static ResourceDecoder()
        {
            _readerWriterSize = int.MaxValue;
            _RWbuffersize = int.MinValue;
            memoryStream1 = null;
            memoryStream2 = null;
            _readerLock = new object();
        }

        internal static byte[] DecodeResource(Stream stream)
        {
            // The lock serializes decoding because both memory streams are static and are reused
            // by each call.
            lock (_readerLock)
            {
                Stream dataStream = stream;
                MemoryStream memoryStream = null;
                // Bit 0 of the first byte selects decryption and bit 1 selects decompression; with
                // both bits set, the decrypted bytes are then decompressed.
                byte flags = (byte)stream.ReadByte();
                int bytesRead;
                if ((flags & 1) != 0)
                {
                    DESCryptoServiceProvider _DESCryptoService = new DESCryptoServiceProvider();
                    byte[] rgbkey = new byte[8];
                    stream.Read(rgbkey, 0, 8);
                    _DESCryptoService.Key = rgbkey;
                    byte[] iv = new byte[8];
                    stream.Read(iv, 0, 8);
                    bool zeroIv = true;
                    for (int j = 0; j < iv.Length; j++)
                    {
                        if (iv[j] != 0)
                        {
                            zeroIv = false;
                            break;
                        }
                    }
                    // An IV made only of zero bytes is replaced by the executing assembly's public
                    // key token.
                    if (zeroIv)
                    {
                        iv = Assembly.GetExecutingAssembly().GetName().GetPublicKeyToken();
                    }
                    _DESCryptoService.IV = iv;
                    if (memoryStream1 == null)
                        if (_readerWriterSize == int.MaxValue)
                            memoryStream1 = new MemoryStream((int)stream.Length);
                        else
                            memoryStream1 = new MemoryStream(_readerWriterSize);
                    // Rewinding lets a buffer left from an earlier call be written again from the
                    // start.
                    memoryStream1.Position = 0L;
                    ICryptoTransform cryptoTransform = _DESCryptoService.CreateDecryptor();
                    int inputBlockSize = cryptoTransform.InputBlockSize;
                    byte[] outputTextBlock = new byte[cryptoTransform.OutputBlockSize];
                    byte[] inputText = new byte[cryptoTransform.InputBlockSize];
                    int i = (int)stream.Position;
                    // The loop stops while more than a full block is left, so the last block of up
                    // to eight bytes goes to TransformFinalBlock, which strips the padding. For
                    // example, with a 41-byte stream whose payload starts at 17, blocks at 17 and
                    // 25 are transformed here and the block at 33 is final.
                    while (i + inputBlockSize < stream.Length)
                    {
                        stream.Read(inputText, 0, inputBlockSize);
                        int blockLength = cryptoTransform.TransformBlock(inputText, 0, inputBlockSize, outputTextBlock, 0);
                        memoryStream1.Write(outputTextBlock, 0, blockLength);
                        i += inputBlockSize;
                    }
                    stream.Read(inputText, 0, (int)(stream.Length - i));
                    byte[] finalBlock = cryptoTransform.TransformFinalBlock(inputText, 0, (int)(stream.Length - i));
                    memoryStream1.Write(finalBlock, 0, finalBlock.Length);
                    // Later steps read the decrypted bytes instead of the original stream.
                    dataStream = memoryStream1;
                    dataStream.Position = 0L;
                    memoryStream = memoryStream1;
                }
                if ((flags & 2) != 0)
                {
                    try
                    {
                        if (memoryStream2 == null)
                            if (_RWbuffersize == int.MinValue)
                                memoryStream2 = new MemoryStream((int)dataStream.Length * 2);
                            else
                                memoryStream2 = new MemoryStream(_RWbuffersize);
                        memoryStream2.Position = 0L;
                        DeflateStream deflateStream = new DeflateStream(dataStream, CompressionMode.Decompress);
                        int buffersize = 1000;
                        byte[] buffer = new byte[buffersize];
                        do
                        {
                            // Reads in 1000-byte chunks until Read returns 0 at the end of the
                            // deflate data.
                            bytesRead = deflateStream.Read(buffer, 0, buffersize);
                            if (bytesRead > 0)
                                memoryStream2.Write(buffer, 0, bytesRead);
                        } while (bytesRead > 0);
                        // This is set only after the whole stream has been decompressed. If any
                        // step throws, the exception is swallowed and memoryStream keeps the
                        // decrypted buffer, or stays null when nothing was decrypted.
                        memoryStream = memoryStream2;
                    }
                    catch (Exception)
                    {
                    }
                }
                if (memoryStream != null)
                {
                    return memoryStream.ToArray();
                }
                // With neither flag set, the bytes after the flag byte are returned unchanged.
                byte[] rest = new byte[stream.Length - stream.Position];
                stream.Read(rest, 0, rest.Length);
                return rest;
            }
        }
    }
}
