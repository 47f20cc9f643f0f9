using System;
using System.IO;

namespace PLC.Data
{
    /// <summary>
    /// A named block of values. With a file, the block is saved under its name in the program's
    /// folder, so its values survive a restart.
    /// </summary>
    public class PlcBase<T> where T : struct
    {
        private readonly string Name;
        /// <summary>
        /// The values of the block, index 0 to Count - 1.
        /// </summary>
        public readonly T[] Bit_Base;
        /// <summary>
        /// When false, WriteFile saves nothing.
        /// </summary>
        private readonly bool SaveFile;
        /// <summary>
        /// Blocks of one name share a file, and their owners write it from several threads.
        /// </summary>
        private static readonly object FileLock = new object();

        /// <param name="ShareType">Local: the block lives in this process.</param>
        /// <param name="ReadFile">Load the block from its file when that file exists.</param>
        /// <param name="SaveFile">WriteFile saves the block to its file.</param>
        public PlcBase(PLC.ShareMemoryType ShareType, string Name, ushort Count, bool ReadFile, bool SaveFile)
        {
            this.Name = Name;
            this.SaveFile = SaveFile;
            Bit_Base = new T[Count];
            lock (FileLock)
            {
                if (ReadFile && File.Exists(FilePath))
                {
                    byte[] bytes = File.ReadAllBytes(FilePath);
                    // A file from a block of another size loads as far as both reach.
                    Buffer.BlockCopy(bytes, 0, Bit_Base, 0, Math.Min(bytes.Length, Buffer.ByteLength(Bit_Base)));
                }
            }
        }

        /// <summary>
        /// The block's file: its name in the program's folder.
        /// </summary>
        private string FilePath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Name + ".dat");

        public void WriteFile()
        {
            if (!SaveFile)
                return;
            lock (FileLock)
            {
                byte[] bytes = new byte[Buffer.ByteLength(Bit_Base)];
                Buffer.BlockCopy(Bit_Base, 0, bytes, 0, bytes.Length);
                File.WriteAllBytes(FilePath, bytes);
            }
        }
    }
}
