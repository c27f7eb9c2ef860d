using System;

namespace ZalraRo.Ports
{
    public partial class SerialPort
    {
        /// <summary>
        /// Opens the port at once; the timeout is the read timeout in ms. Throws when the port
        /// can't be opened.
        /// </summary>
        public SerialPort(string portName, int baudRate, int timeout)
        {
            unsafe {
                m_Impl = Module1.bxa(portName, baudRate, timeout);
                m_newLine = Module1.bxe("\n");
            }
        }

        ~SerialPort()
        {
            Dispose(false);
        }

        public string NewLine
        {
            get {
                unsafe {
                    return Module1.bxf(m_newLine);
                }
            }
            set {
                unsafe {
                    std.aj* newLine = Module1.bxe(value);
                    Module1.bxg(m_newLine);
                    m_newLine = newLine;
                }
            }
        }

        public void Open()
        {
            unsafe {
                Module1.bxb(m_Impl);
            }
        }

        public void Close()
        {
            unsafe {
                Module1.bxc(m_Impl);
            }
        }

        public void WriteLine(string text)
        {
            unsafe {
                std.aj* line = Module1.bxe(text + NewLine);
                try {
                    Module1.bxh(m_Impl, line);
                } finally {
                    Module1.bxg(line);
                }
            }
        }

        /// <summary>
        /// Returns the next line without NewLine, or throws TimeoutException when no whole line
        /// comes within the read timeout.
        /// </summary>
        public string ReadLine()
        {
            unsafe {
                std.aj* line = Module1.bxi(m_Impl, m_newLine);
                try {
                    string text = Module1.bxf(line);
                    string newLine = NewLine;
                    if (!text.EndsWith(newLine, StringComparison.Ordinal))
                        throw new TimeoutException("No whole line came within the read timeout.");
                    return text.Substring(0, text.Length - newLine.Length);
                } finally {
                    Module1.bxg(line);
                }
            }
        }

        // The destructor's body: releases what the finalizer's body releases.
        void bxs()
        {
            bxt();
        }

        // The finalizer's body: deletes the native port and line-ending string.
        void bxt()
        {
            unsafe {
                if (m_Impl != null) {
                    Module1.bxd(m_Impl);
                    m_Impl = null;
                }
                if (m_newLine != null) {
                    Module1.bxg(m_newLine);
                    m_newLine = null;
                }
            }
        }
    }
}
