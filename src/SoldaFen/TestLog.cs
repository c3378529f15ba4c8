/*
 * Passes debug text to subscribers of Listeners. Each line is indented by IndentSize × IndentLevel
 * spaces, and a lock serializes the writes.
 */
using System;

namespace SoldaFen
{
    /// <summary>
    /// Used to create a debug log stream to a listener
    /// </summary>
    public static class TestLog
    {
        public static int IndentSize = 4;
        public static int IndentLevel = 0;
        private static object threadLock = new object();

        /// <summary>
        /// Used to pass messages to listeners
        /// </summary>
        public static event Action<string> Listeners;
        private static bool newLine = true;
        public static void Write(string message)
        {
            // With no subscribers, the message is dropped before any splitting.
            if (Listeners == null) return;
            var lines = message.Split(new string[] { Environment.NewLine }, StringSplitOptions.None);
            lock (threadLock)
            {
                // If the previous write didn't end with a newline, the first line continues it and
                // gets no indent; empty lines also stay bare. With IndentLevel 2 and IndentSize 4,
                // "a" becomes eight spaces followed by "a".
                for (int i = newLine? 0:1; i < lines.Length; i++) if (lines[i] != "") lines[i] = new string(' ', IndentSize * IndentLevel) + lines[i];
                newLine = message.EndsWith(Environment.NewLine);
                Listeners?.Invoke(string.Join(Environment.NewLine, lines));
            }
        }
        public static void WriteLine(string message)
        {
            Write(message + Environment.NewLine);
        }
        public static void WriteIf(bool condition, string message)
        {
            if (condition) Write(message);
        }
        public static void WriteLineIf(bool condition, string message)
        {
            if (condition) WriteLine(message);
        }
        public static void Indent()
        {   
            IndentLevel++;
        }
        public static void Unindent()
        {
            // Stops at zero, so an extra call does nothing.
            if(IndentLevel > 0) IndentLevel--;
        }
    }
}
