using System;
using System.IO;
using System.Runtime.InteropServices;
using Zentarix.Client;

namespace Zentarix.FileSystem.SystemStorage
{
    /// <summary>
    /// Extends system FileStream for more percormance
    /// using native read/write API calls
    /// </summary>
    internal class BinaryFileStream : FileStream
    {
        #region P/Invoke
        /// <summary>
        /// ReadFile system api interop call
        /// </summary>
        /// <param name="hFile">Safe file handle.</param>
        /// <param name="pBuffer">Pointer to data buffer.</param>
        /// <param name="numberOfBytesToRead">Number of bytes to read.</param>
        /// <param name="numberOfBytesRead">Number of bytes read.</param>
        /// <param name="overlapped">Overlapped structure.</param>
        /// <returns>True if the read succeeded</returns>
        [DllImport("kernel32", EntryPoint = "ReadFile", SetLastError = true)]
        unsafe static extern bool ReadFile(Microsoft.Win32.SafeHandles.SafeFileHandle hFile,
            void* pBuffer, int numberOfBytesToRead,out int numberOfBytesRead,int overlapped);

        /// <summary>
        /// WriteFile system api interop call
        /// </summary>
        /// <param name="handle">File safe handle.</param>
        /// <param name="bytes">Bytes to write.</param>
        /// <param name="numBytesToWrite">Number of bytes to write.</param>
        /// <param name="numBytesWritten">Number of bytes written.</param>
        /// <param name="overlapped">Overlapped structure.</param>
        /// <returns>True if the write succeeded</returns>
        [DllImport("kernel32.dll", EntryPoint = "WriteFile", SetLastError = true)]
        static extern unsafe bool WriteFile(Microsoft.Win32.SafeHandles.SafeFileHandle handle, void* bytes, int numBytesToWrite, out int numBytesWritten, int overlapped);
        #endregion

        /// <summary>
        /// Default file stream constructor
        /// </summary>
        /// <returns>FileStream isntance</returns>
        internal BinaryFileStream(string path, FileMode mode) 
            : base(path, mode, FileAccess.ReadWrite, FileShare.ReadWrite, 8, FileOptions.RandomAccess) { }

        /// <summary>
        /// Default file stream constructor
        /// </summary>
        /// <returns>FileStream isntance</returns>
        internal BinaryFileStream(string path, FileMode mode,FileAccess access)
            : base(path, mode, access, FileShare.ReadWrite, 8, FileOptions.RandomAccess) { }

        /// <summary>
        /// Default file stream constructor
        /// </summary>
        /// <returns>FileStream isntance</returns>
        internal BinaryFileStream(string path)
            : base(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 8, FileOptions.RandomAccess) { }

        /// <summary>
        /// Reads struct
        /// </summary>
        /// <typeparam name="StructType">Struct type</typeparam>
        /// <param name="buffer">Untyped pointer to struct that will obtains read values</param>
        /// <returns>Number of bytes actually read</returns>
        internal unsafe int Read<StructType>(void* buffer) where StructType:struct
        {
            // The struct size comes from marshalling layout, so the buffer must be at least that
            // large and laid out to match.
            return Read(buffer, Marshal.SizeOf(typeof(StructType)));
        }

        /// <summary>
        /// Writes struct
        /// </summary>
        /// <typeparam name="StructType">Struct type</typeparam>
        /// <param name="buffer">Untyped pointers to writes struct callbak</param>
        internal unsafe void Write<StructType>(void* buffer) where StructType:struct
        {
            // Exactly the marshalled size of the struct is written from the pointer.
            Write(buffer, Marshal.SizeOf(typeof(StructType)));
        }

        /// <summary>
        /// Reads fixes structs from file associed with that stream
        /// </summary>
        /// <param name="buffer">Pointer to struct that will contain read values</param>
        /// <param name="count">Number of bytes to read</param>
        /// <returns>Number of bytes actually was read from disk</returns>
        protected unsafe int Read(void* buffer, int count)
        {
            int bytesRead = 0;
            // This call bypasses FileStream's own buffer and position tracking and uses the
            // handle's current file position directly, so mixing it with the base Read or Seek
            // needs care. Passing 0 for the overlapped argument makes the read synchronous.
            if (!ReadFile(this.SafeFileHandle,buffer, count, out bytesRead, 0))
            {
                // The Win32 error code is captured because SetLastError is enabled on the import.
                throw new ZentarixException(string.Format(LogicalTable.Text.Error0ReadingFromFile,Marshal.GetLastWin32Error()));
            }
            // The count can be smaller than requested at end of file; a read of zero bytes is not
            // an error.
            return bytesRead;
        }

        /// <summary>
        /// Writes struct to file
        /// </summary>
        /// <param name="buffer">Untyped pointer to struct that will be written</param>
        /// <param name="count">Number of bytes to write</param>
        protected unsafe void Write(void* buffer,int count)
        {
            int bytesWritten = 0;
            // The number of bytes written is not checked, so a partial write goes unreported.
            if (!WriteFile(this.SafeFileHandle,buffer, count, out bytesWritten, 0))
            {
                throw new ZentarixException(String.Format(LogicalTable.Text.Error0WritingToFile,Marshal.GetLastWin32Error()));
            }
        }
    }
}
