/*
 * Turns a stream into a byte array according to its first byte, whose bit 0x1 asks for DES
 * decryption and bit 0x2 for deflate inflation. Decryption runs first, and inflation then reads
 * the decrypted data. The result is the output of the last stage that ran, or the unread rest of
 * the input if neither ran. Both working buffers are static and reused on later calls, so every
 * call runs under one lock.
 */
using System;
using System.Linq;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

namespace App {
    public class PayloadDecoder {
        private static System.IO.MemoryStream desBuffer;
        private static System.IO.MemoryStream inflateBuffer;
        private static object syncRoot;
        private static int desCapacity;
        private static int inflateCapacity;
        /// <summary>
        /// The capacities hold sentinel values that mean "size from the input": int.MaxValue sizes
        /// the DES buffer to the input length, and int.MinValue sizes the inflate buffer to twice
        /// the source length. Each buffer is created lazily on its first use.
        /// </summary>
        static PayloadDecoder() {
            desCapacity = 0x7fffffff;
            inflateCapacity = int.MinValue;
            desBuffer = null;
            inflateBuffer = null;
            syncRoot = new System.Object();
        }

        public static byte[] DecodePayload(System.IO.Stream input) {
            // The static buffers are shared by every caller, so concurrent calls must not
            // interleave.
            lock (syncRoot) {
                System.IO.Stream source = input;
                System.IO.MemoryStream result = null;
                int flags = input.ReadByte();
                if (((byte) flags & 0x1) != 0) {
                    System.Security.Cryptography.DESCryptoServiceProvider des = new System.Security.Cryptography.DESCryptoServiceProvider();
                    // After the flag byte the header holds an 8-byte IV and then an 8-byte key, so
                    // ciphertext starts at offset 17.
                    byte[] iv = new byte[0x8];
                    int ivRead = input.Read(iv, 0x0, 0x8);
                    des.IV = iv;
                    byte[] key = new byte[0x8];
                    int keyRead = input.Read(key, 0x0, 0x8);
                    bool keyIsZero = true;
                    foreach (byte b in key) if (b != 0x0) {
                        keyIsZero = false;
                        break;
                    }
                    if (keyIsZero == true) key = System.Reflection.Assembly.GetExecutingAssembly().GetName().GetPublicKeyToken();
                    des.Key = key;
                    if (desBuffer == null) if (desCapacity == 0x7fffffff) desBuffer = new System.IO.MemoryStream((int) (input.Length)); else desBuffer = new System.IO.MemoryStream(desCapacity);
                    // Position is rewound because the same buffer is written again on every
                    // encrypted call.
                    desBuffer.Position = 0x0;
                    System.Security.Cryptography.ICryptoTransform decryptor = des.CreateDecryptor();
                    // For DES both block sizes are 8 bytes.
                    int blockSize = decryptor.OutputBlockSize;
                    int outputSize = decryptor.InputBlockSize;
                    byte[] block = new byte[blockSize];
                    byte[] outputBlock = new byte[outputSize];
                    int position = (int) input.Position;
                    // Full blocks are fed while more than one block remains, so the last 1 to 8
                    // bytes go to TransformFinalBlock, which handles padding. For a 41-byte input,
                    // position moves from 17 to 25 and then to 33, and the final 8 bytes are
                    // finalized. Only `written` bytes are stored because a decryptor may hold back
                    // a block.
                    while (position + blockSize < input.Length) {
                        input.Read(block, 0x0, blockSize);
                        int written = decryptor.TransformBlock(block, 0x0, blockSize, outputBlock, 0x0);
                        desBuffer.Write(outputBlock, 0x0, written);
                        position += blockSize;
                    }
                    input.Read(block, 0x0, (int) (input.Length - position));
                    byte[] finalBlock = decryptor.TransformFinalBlock(block, 0x0, (int) (input.Length - position));
                    desBuffer.Write(finalBlock, 0x0, finalBlock.Length);
                    // Switching the source lets the inflate step read the plaintext instead of the
                    // raw input.
                    source = desBuffer;
                    source.Position = 0x0;
                    result = desBuffer;
                }
                if (((byte) flags & 0x2) != 0) {
                    // If inflation throws, the catch leaves the result as the decrypted buffer, or
                    // null, which leads to the raw-remainder path.
                    try {
                        if (inflateBuffer == null) if (inflateCapacity == int.MinValue) inflateBuffer = new System.IO.MemoryStream((int) source.Length * 2); else inflateBuffer = new System.IO.MemoryStream(inflateCapacity);
                        inflateBuffer.Position = 0x0;
                        // DeflateStream reads raw deflate data with no zlib header.
                        System.IO.Compression.DeflateStream inflater = new System.IO.Compression.DeflateStream(source, System.IO.Compression.CompressionMode.Decompress);
                        int chunkSize = 1000;
                        byte[] chunk = new byte[chunkSize];
                        int read;
                        do {
                            read = inflater.Read(chunk, 0x0, chunkSize);
                            if (read > 0x0) inflateBuffer.Write(chunk, 0x0, read);
                        } while (read >= chunkSize);
                        result = inflateBuffer;
                    } catch (System.Exception) {
                    }
                }
                if (result != null) return result.ToArray();
                // With neither flag set, the bytes after the flag byte are returned unchanged.
                byte[] remaining = new byte[input.Length - input.Position];
                int remainingRead = input.Read(remaining, 0x0, remaining.Length);
                return remaining;
            }
        }
    }
}
