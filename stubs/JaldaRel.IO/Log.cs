// Stand-in for the maker's JaldaRel.IO.Log, written from its callers in ZallaVo: a thread-safe
// text log file with levels, asserts and nested timings.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace JaldaRel.IO
{
    public class Log
    {
        public enum EMode { Disable = 0, Enable = 1 }

        public enum ELogHeader { None = 0, Auto = 1 }

        private static readonly object s_lock = new object();
        private readonly string m_sFilename;
        private readonly bool m_bDetail;
        private readonly ThreadLocal<Stack<long>> m_timings = new ThreadLocal<Stack<long>>(() => new Stack<long>());

        /// <summary>Full name of the log file, or null when logging is disabled.</summary>
        public string Filename { get { return m_sFilename; } }

        /// <summary>
        /// The log file is LocalApplicationData\company\product\module.log. bDetail also writes the
        /// detail levels (the methods ending in a digit). ELogHeader.Auto starts each run with a
        /// header line naming the process and the calling assembly.
        /// </summary>
        public Log(string sAssemblyLocation, string sCompany, string sProduct, string sModule, EMode eMode, bool bDetail, ELogHeader eHeader)
        {
            if (eMode != EMode.Enable)
                return;
            m_bDetail = bDetail;
            string sDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), sCompany, sProduct);
            Directory.CreateDirectory(sDir);
            m_sFilename = Path.Combine(sDir, sModule + ".log");
            if (eHeader == ELogHeader.Auto)
                Write("START", sModule, string.Format("{0} ({1}), {2}", Process.GetCurrentProcess().ProcessName, Process.GetCurrentProcess().Id, sAssemblyLocation));
        }

        public void Error(string sContext, Exception ex, string sNote = null)
        {
            Write("ERROR", sContext, (sNote == null ? "" : sNote + ": ") + ex);
        }

        public void Error(string sContext, int nCode, string sMessage)
        {
            Write("ERROR", sContext, string.Format("({0}) {1}", nCode, sMessage));
        }

        public void Error(string sContext, string sMessage) { Write("ERROR", sContext, sMessage); }

        public void ErrorFormat(string sContext, int nCode, string sFormat, params object[] args)
        {
            Error(sContext, nCode, string.Format(sFormat, args));
        }

        public void Warning(string sContext, string sMessage) { Write("WARN", sContext, sMessage); }

        public void Info(string sContext, string sMessage) { Write("INFO", sContext, sMessage); }

        public void Info1(string sContext, string sMessage) { if (m_bDetail) Write("INFO1", sContext, sMessage); }

        public void InfoFormat(string sContext, string sFormat, params object[] args) { Info(sContext, string.Format(sFormat, args)); }

        public void InfoFormat1(string sContext, string sFormat, params object[] args) { Info1(sContext, string.Format(sFormat, args)); }

        public void InfoFormat3(string sContext, string sFormat, params object[] args) { if (m_bDetail) Write("INFO3", sContext, string.Format(sFormat, args)); }

        /// <summary>Logs only a false condition.</summary>
        public void Assert(bool bCondition, string sContext, string sMessage)
        {
            if (!bCondition)
                Write("ASSERT", sContext, sMessage);
        }

        public void TimingStart() { m_timings.Value.Push(Stopwatch.GetTimestamp()); }

        public void TimingEnd(string sContext, string sNote = null) { WriteTiming("TIME", sContext, sNote); }

        public void TimingEnd1(string sContext, string sNote = null)
        {
            if (m_bDetail)
                WriteTiming("TIME1", sContext, sNote);
            else if (m_timings.Value.Count > 0)
                m_timings.Value.Pop();
        }

        private void WriteTiming(string sLevel, string sContext, string sNote)
        {
            Stack<long> stack = m_timings.Value;
            if (stack.Count == 0)
            {
                Write(sLevel, sContext, "TimingEnd without TimingStart");
                return;
            }
            double fMs = (Stopwatch.GetTimestamp() - stack.Pop()) * 1000.0 / Stopwatch.Frequency;
            Write(sLevel, sContext, string.Format("{0:0.0} ms{1}", fMs, sNote == null ? "" : " " + sNote));
        }

        private void Write(string sLevel, string sContext, string sMessage)
        {
            if (m_sFilename == null)
                return;
            string sLine = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2} {3}: {4}{5}",
                DateTime.Now, Thread.CurrentThread.ManagedThreadId, sLevel, sContext, sMessage, Environment.NewLine);
            lock (s_lock)
            {
                File.AppendAllText(m_sFilename, sLine);
            }
        }
    }
}
