// The host's part and no more. "splus" does what a SIMPL+ program does with CLinkSPlus: every
// Update* output bound to a printed line, then each typed line calls one of its members. "pro" does
// what a SIMPL# Pro program does with CLinkClient, and with CrestronGlobalStorageHelper for lines
// that start with "storage". A line is a member's name, then its arguments separated by commas; a
// generic member takes its type first ("storage Set int, volume, 12").
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Crestron.SimplSharp;
using Newtonsoft.Json;
using Zenvatix.Protocol.CompanionLink;
using Zenvatix.SimplSharp;
using Zenvatix.SimplSharp.CompanionLink;

public static class Program
{
    private static readonly Dictionary<string, Type> TypeNames = new Dictionary<string, Type>
    {
        { "int", typeof(int) }, { "uint", typeof(uint) }, { "long", typeof(long) }, { "ulong", typeof(ulong) },
        { "double", typeof(double) }, { "bool", typeof(bool) }, { "string", typeof(string) }, { "DateTime", typeof(DateTime) },
    };

    public static void Main(string[] args)
    {
        // The settings point discovery and the artwork URL at this machine; the processor's files
        // (user/Zenvatix/licence.json) are beside the program.
        var settings = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "settings.json")));
        settings["CRESTRON_FS_ROOT"] = AppContext.BaseDirectory;
        foreach (var setting in settings.Where(s => Environment.GetEnvironmentVariable(s.Key) == null))
        {
            Environment.SetEnvironmentVariable(setting.Key, setting.Value);
        }

        bool pro = args.Length > 0 && args[0] == "pro";
        object module = pro ? (object)new CLinkClient(ProcessorType.Native) : new CLinkSPlus();
        var storage = new CrestronGlobalStorageHelper();
        if (pro)
        {
            var client = (CLinkClient)module;
            client.Logger = Console.WriteLine;
            client.TextFocusChanged += (text, focus) => Console.WriteLine("TextFocusChanged: '{0}', focus {1}", text, focus);
        }
        else
        {
            foreach (var output in typeof(CLinkSPlus).GetProperties().Where(p => p.Name.StartsWith("Update")))
            {
                string name = output.Name;
                output.SetValue(module, output.PropertyType == typeof(CLinkSPlus.SPlusUshortDelegate)
                    ? (object)new CLinkSPlus.SPlusUshortDelegate(value => Console.WriteLine("{0} = {1}", name, value))
                    : new CLinkSPlus.SPlusStringDelegate(value => Console.WriteLine("{0} = '{1}'", name, value)));
            }
        }

        Console.WriteLine(pro ? "SIMPL# Pro: type e.g. 'Identify Living Room, \\user\\Zenvatix\\licence.json'" : "SIMPL+: type e.g. 'Initialise Living Room'");
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            try
            {
                bool toStorage = line.StartsWith("storage ");
                Call(toStorage ? storage : module, toStorage ? line.Substring(8) : line);
            }
            catch (Exception ex)
            {
                Console.WriteLine("! {0}", (ex.InnerException ?? ex).Message);
            }
        }

        ((IDisposable)module).Dispose();
    }

    private static void Call(object target, string line)
    {
        string[] words = line.Trim().Split(new[] { ' ' }, 2);
        var arguments = words.Length > 1 ? words[1].Split(',').Select(a => a.Trim()).ToList() : new List<string>();
        var property = target.GetType().GetProperty(words[0]);
        if (property != null)
        {
            if (arguments.Count > 0)
            {
                property.SetValue(target, Convert(arguments[0], property.PropertyType));
            }
            else
            {
                Print(property.GetValue(target));
            }

            return;
        }

        // The most derived member first, as a call through the object's own type would pick it.
        var candidates = target.GetType().GetMethods().Where(m => m.Name == words[0]).OrderBy(m => m.DeclaringType == target.GetType() ? 0 : 1).ToList();
        var method = candidates.FirstOrDefault(m => m.GetParameters().Length + (m.IsGenericMethod ? 1 : 0) == arguments.Count) ?? candidates.First();
        if (method.IsGenericMethod)
        {
            method = method.MakeGenericMethod(TypeNames[arguments[0]]);
            arguments.RemoveAt(0);
        }

        // A member of one parameter takes the whole rest of the line, commas and all.
        var parameters = method.GetParameters();
        if (parameters.Length == 1 && !method.ContainsGenericParameters && words.Length > 1 && arguments.Count != 1)
        {
            arguments = new List<string> { words[1].Trim() };
        }

        object result = method.Invoke(target, parameters.Select((p, i) => Convert(arguments[i], p.ParameterType)).ToArray());
        if (method.ReturnType != typeof(void))
        {
            Print(result);
        }
    }

    private static object Convert(string text, Type type)
    {
        if (type.IsEnum)
        {
            return Enum.Parse(type, text, true);
        }

        return type == typeof(SimplSharpString) ? new SimplSharpString(text) : System.Convert.ChangeType(text, type);
    }

    private static void Print(object value)
    {
        var list = value as IEnumerable;
        Console.WriteLine("= {0}", list != null && !(value is string) ? string.Join(", ", list.Cast<object>()) : value);
    }
}
