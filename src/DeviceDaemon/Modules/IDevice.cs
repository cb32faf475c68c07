/*
 * Defines a disposable device that exposes a type string and a string-keyed table of command
 * definitions.
 */
using System;
using System.Collections.Generic;
using WorkerDaemon.Modules;

namespace DeviceDaemon.Modules
{
    public interface IDevice :IDisposable
    {
        String Type { get; }

        Dictionary<String, CommandDefinition> SupportedCommands { get; }

    }
}
