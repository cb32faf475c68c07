using System;
using System.Collections.Generic;

namespace WorkerDaemon.Modules
{
    /// <summary>
    /// A command's handler and the types of the parameters it expects, in order.
    /// </summary>
    public class CommandDefinition
    {
        public Func<List<object>, Dictionary<string, object>> Handler { get; }
        public List<Type> ParameterTypes { get; }

        public CommandDefinition(Func<List<object>, Dictionary<string, object>> handler, List<Type> parameterTypes)
        {
            Handler = handler;
            ParameterTypes = parameterTypes;
        }
    }
}
