// Stand-in for RoR2.Console and its command attribute (the game can't be had here): commands are found by
// reflection through HG's searchable attributes when the console wakes, as the game does; SubmitCmd runs one by
// name with arguments, and the Debug.Log lines it writes become "console" entries.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using HG.Reflection;
using UnityEngine;

namespace RoR2
{
    [Flags]
    public enum ConVarFlags
    {
        None = 0,
        ExecuteOnServer = 1
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class ConCommandAttribute : SearchableAttribute
    {
        public string commandName;
        public ConVarFlags flags;
        public string helpText = "";
    }

    public class ConCommandException : Exception
    {
        public ConCommandException(string message) : base(message) { }
    }

    public struct ConCommandArgs
    {
        public List<string> userArgs;
        public NetworkUser sender;
        public string commandName;

        public string this[int i] => userArgs[i];
        public int Count => userArgs.Count;

        public int GetArgInt(int index) => TryGetArgInt(index) ?? throw new ConCommandException($"Argument {index} must be an integer.");

        public float GetArgFloat(int index) => TryGetArgFloat(index) ?? throw new ConCommandException($"Argument {index} must be a number.");

        public int? TryGetArgInt(int index) =>
            index < userArgs.Count && int.TryParse(userArgs[index], NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : (int?)null;

        public float? TryGetArgFloat(int index) =>
            index < userArgs.Count && float.TryParse(userArgs[index], NumberStyles.Float, CultureInfo.InvariantCulture, out float value) ? value : (float?)null;
    }

    public class Console : MonoBehaviour
    {
        public delegate void ConCommandDelegate(ConCommandArgs args);

        public class ConCommand
        {
            public ConVarFlags flags;
            public ConCommandDelegate action;
            public string helpText;
        }

        public static Console instance { get; private set; }

        private readonly Dictionary<string, ConCommand> concommandCatalog = new Dictionary<string, ConCommand>();

        private void Awake()
        {
            instance = this;
            foreach (SearchableAttribute found in SearchableAttribute.GetInstances<ConCommandAttribute>())
            {
                ConCommandAttribute attribute = (ConCommandAttribute)found;
                if (!(attribute.target is System.Reflection.MethodInfo method)) continue;
                concommandCatalog[attribute.commandName.ToLowerInvariant()] = new ConCommand
                {
                    flags = attribute.flags,
                    helpText = attribute.helpText,
                    action = (ConCommandDelegate)Delegate.CreateDelegate(typeof(ConCommandDelegate), method)
                };
            }
        }

        private void OnDestroy()
        {
            if (instance == this) instance = null;
        }

        // Runs a command line such as `spboss_tails 3` for the sender (the first local user's network user when null).
        public void SubmitCmd(NetworkUser sender, string cmd, bool recordSubmit = false)
        {
            List<string> args = Split(cmd);
            if (args.Count == 0) return;
            string name = args[0].ToLowerInvariant();
            args.RemoveAt(0);
            int before = StandIn.Report.entries.Count;
            // Only commands are looked up, because there are no ConVars in this stub, so a ConVar
            // name also gets this message where the game would set or print that variable.
            if (!concommandCatalog.TryGetValue(name, out ConCommand command)) Debug.LogFormat("\"{0}\" is not a recognized ConCommand or ConVar.", name);
            else
            {
                // The command always runs at once on this side: recordSubmit and the
                // ExecuteOnServer flag are ignored here, while the game keeps recorded lines in
                // its submit history and sends server commands from a client to the server.
                try
                {
                    command.action(new ConCommandArgs { sender = sender ? sender : LocalUserManager.GetFirstLocalUser()?.currentNetworkUser, commandName = name, userArgs = args });
                }
                catch (Exception e)
                {
                    Debug.LogFormat("Command \"{0}\" failed: {1}", name, e.InnerException?.Message ?? e.Message);
                }
            }
            for (int i = before, count = StandIn.Report.entries.Count; i < count; i++)
                if (StandIn.Report.entries[i].kind == "log") StandIn.Report.Add("console", StandIn.Report.entries[i].text);
        }

        private static List<string> Split(string cmd)
        {
            List<string> args = new List<string>();
            StringBuilder current = null;
            bool quoted = false;
            foreach (char c in cmd)
            {
                if (c == '"') { quoted = !quoted; current = current ?? new StringBuilder(); }
                else if (char.IsWhiteSpace(c) && !quoted) { if (current != null) args.Add(current.ToString()); current = null; }
                else (current = current ?? new StringBuilder()).Append(c);
            }
            if (current != null) args.Add(current.ToString());
            return args;
        }
    }
}
