// Stand-in for ALNEVIO.JaldaVia.Framework (the maker's library, not to be had): the logging, threading
// and scripting contracts that the butler calls, and a console log for the start.
using System;
using System.Collections.Generic;

namespace ALNEVIO.JaldaVia.Framework.Infrastructure
{
    public interface ILog
    {
        bool ShowInformation { get; set; }

        void Information(string message, string source = null);

        void Error(string message, string source = null);

        void Debug(string message, string source = null);

        void UnhandledException(Exception exception, string source = null);
    }

    public class ConsoleLog : ILog
    {
        public bool ShowInformation { get; set; }

        public void Information(string message, string source = null)
        {
            if (ShowInformation) Write("Information", message, source);
        }

        public void Error(string message, string source = null)
        {
            Write("Error", message, source);
        }

        public void Debug(string message, string source = null)
        {
            Write("Debug", message, source);
        }

        public void UnhandledException(Exception exception, string source = null)
        {
            Write("Exception", exception.ToString(), source);
        }

        private static void Write(string kind, string message, string source)
        {
            Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {kind} [{source}] {message}");
        }
    }
}

namespace ALNEVIO.JaldaVia.Framework.Infrastructure.Threading
{
    public interface IDispatcherHelper
    {
        void InvokeSynchronized(Action action, int timeout = 60000);
    }
}

namespace ALNEVIO.JaldaVia.Framework.Infrastructure.Scripting
{
    public interface IScriptScope
    {
        object GetVariable(string name);

        IEnumerable<string> GetVariableNames();

        void SetVariable(string name, object value);
    }
}

namespace ALNEVIO.JaldaVia.Framework.Scripting
{
    using ALNEVIO.JaldaVia.Framework.Infrastructure.Scripting;

    public interface IPythonHost
    {
        object ExecuteExpression(string expression, IScriptScope scope);

        IScriptScope CreateEmptyScope();
    }
}
