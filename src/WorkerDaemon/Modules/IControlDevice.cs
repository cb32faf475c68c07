/*
 * Contract for a disposable device exposing a type label and named command handlers.
 */
using System;
using System.Collections.Generic;

namespace WorkerDaemon.Modules
{
    public interface IControlDevice : IDisposable
    {
        string Type { get; }
        Dictionary<string, CommandDefinition> SupportedCommands { get; }
    }
}
