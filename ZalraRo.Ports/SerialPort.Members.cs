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
                m_Impl = Module1.newSerial(portName, baudRate, timeout);
                m_newLine = Module1.newString("\n");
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
                    return Module1.toManagedString(m_newLine);
                }
            }
            set {
                unsafe {
                    std.basic_string* newLine = Module1.newString(value);
                    Module1.deleteString(m_newLine);
                    m_newLine = newLine;
                }
            }
        }

        public void Open()
        {
            unsafe {
                Module1.serialOpen(m_Impl);
            }
        }

        public void Close()
        {
            unsafe {
                Module1.serialClose(m_Impl);
            }
        }

        public void WriteLine(string text)
        {
            unsafe {
                std.basic_string* line = Module1.newString(text + NewLine);
                try {
                    Module1.serialWrite(m_Impl, line);
                } finally {
                    Module1.deleteString(line);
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
                std.basic_string* line = Module1.serialReadline(m_Impl, m_newLine);
                try {
                    string text = Module1.toManagedString(line);
                    string newLine = NewLine;
                    if (!text.EndsWith(newLine, StringComparison.Ordinal))
                        throw new TimeoutException("No whole line came within the read timeout.");
                    return text.Substring(0, text.Length - newLine.Length);
                } finally {
                    Module1.deleteString(line);
                }
            }
        }

        // The destructor's body: releases what the finalizer's body releases.
        void Destructor()
        {
            Finalizer();
        }

        // The finalizer's body: deletes the native port and line-ending string.
        void Finalizer()
        {
            unsafe {
                if (m_Impl != null) {
                    Module1.deleteSerial(m_Impl);
                    m_Impl = null;
                }
                if (m_newLine != null) {
                    Module1.deleteString(m_newLine);
                    m_newLine = null;
                }
            }
        }
    }
}
