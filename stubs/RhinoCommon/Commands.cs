// Stand-in for Rhino's RhinoCommon SDK, written for this project: commands and plug-in loading.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Rhino.Commands
{
    public enum Result { Success, Cancel, Nothing, Failure }
    public enum RunMode { Interactive, Scripted }

    public abstract class Command
    {
        private static readonly Dictionary<string, Command> Registered
            = new Dictionary<string, Command>(StringComparer.OrdinalIgnoreCase);

        public abstract string EnglishName { get; }

        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        /// <summary>The English names of the registered commands, in the order registered.</summary>
        public static string[] GetCommandNames() => Registered.Values.Select(c => c.EnglishName).ToArray();

        /// <summary>
        /// Runs the registered command of that English name (case ignored) in the active document;
        /// false when there is none.
        /// </summary>
        public static bool TryRun(string englishName, out Result result)
        {
            result = Result.Nothing;
            if (!Registered.TryGetValue(englishName, out var command)) return false;
            result = command.RunCommand(RhinoDoc.ActiveDoc, RunMode.Interactive);
            return true;
        }

        internal static void Register(Command command) => Registered[command.EnglishName] = command;
    }
}

namespace Rhino.PlugIns
{
    public enum LoadReturnCode { Success, ErrorShowDialog, ErrorNoDialog }

    public abstract class PlugIn
    {
        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;

        /// <summary>
        /// Loads a plug-in assembly as the host does: creates its PlugIn subclass, calls OnLoad and,
        /// on success, registers one instance of each public non-abstract Command in the assembly.
        /// </summary>
        public static LoadReturnCode LoadPlugIn(Assembly assembly, out string errorMessage)
        {
            errorMessage = "";
            var types = assembly.GetExportedTypes().Where(t => !t.IsAbstract).ToList();
            var plugInType = types.FirstOrDefault(t => typeof(PlugIn).IsAssignableFrom(t));
            if (plugInType == null) { errorMessage = "No plug-in class in " + assembly.GetName().Name; return LoadReturnCode.ErrorNoDialog; }
            var plugIn = (PlugIn)Activator.CreateInstance(plugInType);
            var code = plugIn.OnLoad(ref errorMessage);
            if (code != LoadReturnCode.Success) return code;
            foreach (var t in types.Where(t => typeof(Commands.Command).IsAssignableFrom(t)))
                Commands.Command.Register((Commands.Command)Activator.CreateInstance(t));
            return code;
        }
    }
}
