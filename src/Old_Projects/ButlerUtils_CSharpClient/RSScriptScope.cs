/*
 * Dictionary-backed variable store that serves as the caller-side scope for the Python host.
 */
using ALNEVIO.JaldaVia.Framework.Infrastructure.Scripting;
using System.Collections.Generic;

namespace ALNEVIO.JaldaVia.Framework.Scripting
{
    public class RSScriptScope : IScriptScope
    {
        private Dictionary<string, object> _variables = new Dictionary<string, object>();

        public object GetVariable(string name)
        {
            // An unknown name throws KeyNotFoundException.
            return _variables[name];
        }

        public IEnumerable<string> GetVariableNames()
        {
            return _variables.Keys;
        }

        /// <summary>
        /// Adds the name or replaces its value, so when a name is set twice, the last value wins.
        /// </summary>
        public void SetVariable(string name, object value)
        {
            if (_variables.ContainsKey(name))
            {
                _variables[name] = value;
            }
            else
            {
                _variables.Add(name, value);
            }
        }
    }
}
