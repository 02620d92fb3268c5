// Stand-in for ALNEVIO.JaldaVia.Framework's workflows (the maker's library, not to be had): a component
// is built from a workflow definition {"Properties": {"Name": "default value"}, "Script": "python source"}
// and run by handing its properties, the parameters and the context to the script.
using ALNEVIO.JaldaVia.Framework.Infrastructure;
using ALNEVIO.JaldaVia.Framework.Infrastructure.Threading;
using ALNEVIO.JaldaVia.Framework.Scripting;
using ALNEVIO.JaldaVia.Framework.Workflow.ComponentModel;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using Unity;

namespace ALNEVIO.JaldaVia.Framework.Workflow.ComponentModel
{
    public interface ITypeResolver
    {
    }

    public interface IProperty
    {
        string Name { get; }

        object Value { get; set; }
    }

    public class Property : IProperty
    {
        public Property(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public object Value { get; set; }
    }

    public class PropertyCollection : List<IProperty>
    {
        public IProperty ByName(string name)
        {
            return this.FirstOrDefault(p => p.Name == name);
        }
    }

    public interface IComponent
    {
        PropertyCollection Properties { get; }

        string Script { get; }
    }
}

namespace ALNEVIO.JaldaVia.Framework.Workflow
{
    public class Component : IComponent
    {
        public PropertyCollection Properties { get; } = new PropertyCollection();

        public string Script { get; set; }
    }

    public interface IComponentFactory
    {
        IComponent CreateComponent(string name, string definition);
    }

    public class ComponentFactory : IComponentFactory
    {
        public ComponentFactory(IUnityContainer container)
        {
        }

        public IComponent CreateComponent(string name, string definition)
        {
            var json = JObject.Parse(definition);
            var component = new Component { Script = (string)json["Script"] };
            foreach (var property in (JObject)json["Properties"] ?? new JObject())
            {
                component.Properties.Add(new Property(property.Key, property.Value.ToString()));
            }
            return component;
        }
    }

    public class ExecutionResult
    {
        public Exception UnhandledException { get; set; }
    }

    public interface IExecutor
    {
        ExecutionResult Execute(IComponent component, object context, IEnumerable<IProperty> parameters);
    }

    public class Executor : IExecutor
    {
        private IPythonHost _pythonHost;
        private ILog _log;
        private IDispatcherHelper _dispatcherHelper;

        public Executor(IUnityContainer container, IPythonHost pythonHost, IComponentFactory factory, ILog log, IDispatcherHelper dispatcherHelper)
        {
            _pythonHost = pythonHost;
            _log = log;
            _dispatcherHelper = dispatcherHelper;
        }

        public ExecutionResult Execute(IComponent component, object context, IEnumerable<IProperty> parameters)
        {
            var result = new ExecutionResult();
            var scope = _pythonHost.CreateEmptyScope();
            foreach (var property in component.Properties.Concat(parameters))
            {
                scope.SetVariable(property.Name, property.Value);
            }
            scope.SetVariable("context", context);

            try
            {
                _dispatcherHelper.InvokeSynchronized(() => _pythonHost.ExecuteExpression(component.Script, scope));
            }
            catch (Exception ex)
            {
                _log.Error(ex.Message, nameof(Execute));
                result.UnhandledException = ex;
            }
            return result;
        }
    }
}
