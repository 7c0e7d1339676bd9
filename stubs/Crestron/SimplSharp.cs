// Stand-in for the Crestron SDK's Crestron.SimplSharp namespace (the processor's SDK is not served):
// only the members this project calls, doing the real work on this machine.
using System;
using System.Threading;

namespace Crestron.SimplSharp
{
    public delegate void CTimerCallbackFunction(object userSpecific);

    public delegate void CrestronSharpHelperDelegate(object userSpecific);

    /// <summary>A re-entrant lock, like a monitor.</summary>
    public class CCriticalSection : IDisposable
    {
        private readonly object sync = new object();

        public void Enter()
        {
            Monitor.Enter(this.sync);
        }

        public void Leave()
        {
            Monitor.Exit(this.sync);
        }

        public void Dispose()
        {
        }
    }

    /// <summary>A one-shot timer that calls back once after dueTime milliseconds.</summary>
    public class CTimer : IDisposable
    {
        private readonly Timer timer;

        public CTimer(CTimerCallbackFunction callback, long dueTime)
        {
            this.timer = new Timer(state => CrestronInvoke.Run(callback.Invoke, null), null, dueTime, Timeout.Infinite);
        }

        public void Stop()
        {
            this.timer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        public void Dispose()
        {
            this.timer.Dispose();
        }
    }

    public static class CrestronInvoke
    {
        /// <summary>Runs the callback on a background thread of its own.</summary>
        public static void BeginInvoke(CrestronSharpHelperDelegate callback)
        {
            new Thread(() => Run(callback.Invoke, null)) { IsBackground = true }.Start();
        }

        /// <summary>As the processor does, a fault in a callback is logged and ends only that call.</summary>
        internal static void Run(Action<object> callback, object state)
        {
            try
            {
                callback(state);
            }
            catch (Exception ex)
            {
                ErrorLog.Error("Unhandled exception in callback: {0}", ex);
            }
        }
    }

    public enum eDevicePlatform
    {
        Appliance,
        Server,
    }

    public static class CrestronEnvironment
    {
        /// <summary>This stand-in runs as a control processor (an appliance).</summary>
        public static eDevicePlatform DevicePlatform
        {
            get { return eDevicePlatform.Appliance; }
        }

        public static void Sleep(int milliseconds)
        {
            Thread.Sleep(milliseconds);
        }
    }

    /// <summary>The processor's error log, written to standard output.</summary>
    public static class ErrorLog
    {
        public static void Notice(string message, params object[] args)
        {
            CrestronConsole.Write("Notice: ", message, args);
        }

        public static void Warn(string message, params object[] args)
        {
            CrestronConsole.Write("Warning: ", message, args);
        }

        public static void Error(string message, params object[] args)
        {
            CrestronConsole.Write("Error: ", message, args);
        }
    }

    public static class CrestronConsole
    {
        public static void PrintLine(string message, params object[] args)
        {
            Write(string.Empty, message, args);
        }

        /// <summary>Without arguments the message is printed as it is, braces included.</summary>
        internal static void Write(string prefix, string message, object[] args)
        {
            Console.WriteLine(prefix + (args == null || args.Length == 0 ? message : string.Format(message, args)));
        }
    }

    /// <summary>The string type that SIMPL+ hands to and takes from SIMPL# code.</summary>
    public class SimplSharpString
    {
        private readonly string value;

        public SimplSharpString(string value)
        {
            this.value = value;
        }

        public static implicit operator SimplSharpString(string value)
        {
            return new SimplSharpString(value);
        }

        public override string ToString()
        {
            return this.value;
        }
    }
}
