/*
 * Forwards log text to a sink the caller supplies. Warnings get the prefix "Warnung: " and errors
 * the prefix "Fehler: ", while info and raw lines pass through unchanged.
 */
using System;

namespace DruckerResetAssistent.Helpers
{
    public sealed class Logger
    {
        private readonly Action<string> _append;
        public Logger(Action<string> append) { _append = append; }
        public void Info(string msg) => _append(msg);
        public void Warn(string msg) => _append("Warnung: " + msg);
        public void Error(string msg) => _append("Fehler: " + msg);
        public void Line(string raw) => _append(raw);
    }
}
