using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;

namespace ZalraRo.Ports
{
    public partial class SerialPort : IDisposable
    {
        unsafe serial.Serial* m_Impl;
        unsafe std.basic_string* m_newLine;

        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsOpen()
        {
            unsafe {
                return Module1.serialIsOpen(m_Impl);
            }
        }

        public int Available()
        {
            unsafe {
                return (int)Module1.serialAvailable(m_Impl);
            }
        }

        /// <summary>
        /// Native reads go through a temporary unmanaged buffer of size bytes; a negative size
        /// converts to a huge ulong (for example, -1 becomes 18446744073709551615).
        /// </summary>
        public ulong Read(byte[] buffer, int size)
        {
            unsafe {
                byte* tmpBuffer;
                int bytesRead = 0;
                ulong len = (ulong)size;

                tmpBuffer = (byte*)Module1.newArray(len);
                try {
                    bytesRead = (int)Module1.serialRead(m_Impl, tmpBuffer, len);
                    // Only bytesRead bytes are copied, starting at index 0, so buffer must hold at
                    // least that many or Marshal.Copy throws.
                    Marshal.Copy(new IntPtr(tmpBuffer), buffer, 0, bytesRead);
                } finally {
                    // Runs even when the read or copy throws, so tmpBuffer is handed to
                    // Module1.deleteArray on every path.
                    Module1.deleteArray(tmpBuffer);
                }
                // Returns the count actually read, which can be less than size.
                return (ulong)bytesRead;
            }
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // An explicit Dispose call takes the Destructor path; finalization takes the Finalizer
            // path.
            if (disposing) {
                Destructor();
            } else {
                Finalizer();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // After explicit disposal the finalizer is skipped, so cleanup does not run a second
            // time.
            GC.SuppressFinalize(this);
        }
    }
}
