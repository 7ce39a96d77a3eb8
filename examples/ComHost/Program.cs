using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

// Does the Delphi host's part: creates a COM class of the parts beside it by its ProgId,
// prints its OnLog and OnProgress events, hands it the settings and calls one verb.
// Usage: mono ComHost.exe <ProgId> "<settings>" test | preview N | export FILE
static class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 3)
        {
            Console.Error.WriteLine("usage: ComHost.exe <ProgId> \"<settings>\" test | preview N | export FILE");
            return 2;
        }
        Type type = FindClass(args[0]);
        if (type == null)
        {
            Console.Error.WriteLine("No class with ProgId " + args[0]);
            return 2;
        }
        object instance = Activator.CreateInstance(type);
        Hook(instance, "OnLog", nameof(Log));
        Hook(instance, "OnProgress", nameof(Progress));
        // Settings are handed over before any verb runs.
        Call(instance, "SetSettings", args[1]);
        object result;
        switch (args[2])
        {
            case "test": result = Call(instance, "Test"); break;
            // preview and export need a fourth argument; without it args[3] throws.
            case "preview": result = Call(instance, "RequestData", int.Parse(args[3])); break;
            case "export": result = Call(instance, "ExportData", args[3]); break;
            default: Console.Error.WriteLine("Unknown verb " + args[2]); return 2;
        }
        Console.WriteLine("Result: " + result);
        return 0;
    }

    static Type FindClass(string progId)
    {
        string folder = AppDomain.CurrentDomain.BaseDirectory;
        foreach (string file in Directory.GetFiles(folder, "*.dll"))
        {
            Type[] types;
            // DLLs that fail partly still offer the types that did load. Files that are not .NET
            // assemblies are skipped.
            try { types = Assembly.LoadFrom(file).GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            catch (BadImageFormatException) { continue; }
            // The first file in GetFiles order with a matching ProgId wins. That order is not
            // guaranteed, so a ProgId should occur only once.
            Type match = types.FirstOrDefault(t => t.GetCustomAttribute<ProgIdAttribute>()?.Value == progId);
            if (match != null)
                return match;
        }
        return null;
    }

    static void Hook(object instance, string eventName, string handler)
    {
        EventInfo e = instance.GetType().GetEvent(eventName);
        // A missing event is silently skipped. The handler is a private static method found by
        // name, whose parameters must fit the event's delegate type or CreateDelegate throws.
        e?.AddEventHandler(instance, Delegate.CreateDelegate(e.EventHandlerType, typeof(Program).GetMethod(handler, BindingFlags.Static | BindingFlags.NonPublic)));
    }

    static object Call(object instance, string method, params object[] arguments)
    {
        // Lookup by name only: an overloaded method throws AmbiguousMatchException and a missing
        // one a NullReferenceException. The invoked method's own exception is rethrown instead of
        // the reflection wrapper.
        try { return instance.GetType().GetMethod(method).Invoke(instance, arguments); }
        catch (TargetInvocationException e) { throw e.InnerException; }
    }

    static void Log(string log) => Console.WriteLine("OnLog: " + log);

    static void Progress(int exportIndex, int recordCount) => Console.WriteLine("OnProgress: " + exportIndex + "/" + recordCount);
}
