/*
 * Hosts an IronPython engine that evaluates scripts and expressions against .NET objects. The
 * constructor builds a script runtime with a custom host type and loads System.Core plus every
 * assembly already in the AppDomain, so scripts can reach those types. Each call creates a fresh
 * Python scope, so no variables survive between calls except those copied back into a
 * caller-supplied IScriptScope. Current gives a shared instance.
 */
using ALNEVIO.JaldaVia.Framework.Infrastructure.Scripting;
using IronPython.Hosting;
using Microsoft.Scripting;
using Microsoft.Scripting.Hosting;
using System;
using System.Linq;

namespace ALNEVIO.JaldaVia.Framework.Scripting
{
    public class PythonHost : IPythonHost
    {
        private static IPythonHost _current = null;

        private ScriptRuntime _runtime;
        private ScriptEngine _python;

        public static IPythonHost Current
        {
            get
            {
                // Created on the first read; every later read returns the same instance.
                if (_current == null)
                {
                    _current = new PythonHost();
                }

                return _current;
            }
        }

        public PythonHost()
        {
            // _python is always null in a new instance, so this block runs on every construction.
            if (_python == null)
            {
                _runtime = Python.CreateRuntime();

                ScriptRuntimeSetup setup = Python.CreateRuntimeSetup(null);

                setup.HostType = typeof(ScriptHost);
                setup.Options["SearchPaths"] = new[] { "" };

                Microsoft.Scripting.Hosting.ScriptRuntime runtimeTemp = new Microsoft.Scripting.Hosting.ScriptRuntime(setup);

                string[] assemblyNames =
                {
                "System.Core, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089"
                };


                // The engine comes from runtimeTemp, which is built from the setup above, so the
                // assemblies loaded below are the ones scripts can see.
                _python = runtimeTemp.GetEngine("Python");

                foreach (var asmName in assemblyNames)
                {
                    runtimeTemp.LoadAssembly(runtimeTemp.Host.PlatformAdaptationLayer.LoadAssembly(asmName));
                }


                // Assemblies that fail to load are skipped; assemblies loaded after construction
                // are not added.
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    try
                    {
                        runtimeTemp.LoadAssembly(runtimeTemp.Host.PlatformAdaptationLayer.LoadAssembly(asm.FullName));
                    }
                    catch (Exception e)
                    {

                    }
                }
            }
        }

        public object ExecuteStatements(string expression)
        {
            ScriptScope scope = _python.CreateScope();

            ScriptSource script = _python.CreateScriptSourceFromString(expression);
            object result = script.Execute(scope);
            return result;
        }

        #region IScriptHostPython Members

        public object ExecuteExpression(string expression, object param)
        {
            ScriptScope scope = _python.CreateScope();
            // The argument is visible to the expression as the Python variable item, so "item * 2"
            // with param 21 returns 42; the next overload also exposes customObject as object.
            scope.SetVariable("item", param);

            object result = _python.Execute(expression, scope);
            return result;
        }

        public object ExecuteExpression(string expression, object param, object customObject)
        {
            ScriptScope scope = _python.CreateScope();
            scope.SetVariable("item", param);
            scope.SetVariable("object", customObject);

            object result = _python.Execute(expression, scope);
            return result;
        }


        public object ExecuteExpression(string expression, IScriptScope scope)
        {
            try
            {
                // Copies every variable from the caller's scope into a new Python scope, runs the
                // expression, then writes the values back.
                var pythonScope = ConvertScope(scope);

                var exp = _python.Execute(expression, pythonScope);
                UpdateScope(pythonScope, scope);
                return exp;

            }
            catch (Exception x)
            {
                throw x;
            }
        }

        private Microsoft.Scripting.Hosting.ScriptScope ConvertScope(IScriptScope scope)
        {
            ScriptScope pythonScope = _python.CreateScope();
            foreach (var variableName in scope.GetVariableNames())
            {
                pythonScope.SetVariable(variableName, scope.GetVariable(variableName));
            }
            return pythonScope;
        }

        private void UpdateScope(ScriptScope pythonScope, IScriptScope scope)
        {
            // Only names already in the caller's scope are copied back, so variables the script
            // creates are dropped; ToList takes a snapshot of the names before any value is
            // written.
            foreach (var variableName in scope.GetVariableNames().ToList())
            {
                scope.SetVariable(variableName, pythonScope.GetVariable(variableName));
            }
        }

        public IScriptScope CreateEmptyScope()
        {
            return new RSScriptScope();
        }

        public IScriptScope CreateEmptyScopeWithEnvironment()
        {
            // Both this and the console scope are empty RSScriptScope instances with nothing
            // added.
            var scope = this.CreateEmptyScope();
            return scope;
        }


        public IScriptScope CreateConsoleScope()
        {
            var scope = CreateEmptyScopeWithEnvironment();
            return scope;
        }

        #endregion

        #region IPythonHost Members


        public void InitializePythonEngine()
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
