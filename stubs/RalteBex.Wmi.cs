// Stand-in for System.Management (WMI), compiled into RalteBex off Windows only (see RalteBex.csproj).
// Answers what RalteBex asks of WMI from this machine's /proc: the event queries Win32_ProcessStartTrace,
// Win32_ProcessStopTrace and Win32_ModuleLoadTrace (by polling /proc), and
// "SELECT ... FROM Win32_Process WHERE ProcessId = n". Only the members RalteBex calls.
using System.Text.RegularExpressions;

namespace System.Management;

public class WqlEventQuery
{
    public WqlEventQuery(string queryOrEventClassName) => QueryString = queryOrEventClassName;

    public string QueryString { get; }
}

public class ManagementBaseObject
{
    internal readonly Dictionary<string, object?> Properties = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A property the object lacks gives null here, where System.Management throws
    /// ManagementException.
    /// </summary>
    public object? this[string propertyName] => Properties.TryGetValue(propertyName, out var value) ? value : null;
}

public class ManagementObject : ManagementBaseObject
{
    /// <summary>A Win32_Process instance read from /proc/&lt;pid&gt;, or null when the process is gone.</summary>
    internal static ManagementObject? Win32Process(int pid)
    {
        try
        {
            var stat = File.ReadAllText($"/proc/{pid}/stat"); // "pid (comm) state ppid ..."
            var process = new ManagementObject();
            process.Properties["ProcessId"] = (uint)pid;
            // Name is the kernel's comm field, which Linux cuts to at most 15 characters, unlike
            // Win32_Process.Name.
            process.Properties["Name"] = stat.Substring(stat.IndexOf('(') + 1, stat.LastIndexOf(')') - stat.IndexOf('(') - 1);
            process.Properties["ParentProcessId"] = uint.Parse(stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[1]);
            process.Properties["CommandLine"] = File.ReadAllText($"/proc/{pid}/cmdline").Replace('\0', ' ').TrimEnd();
            return process;
        }
        catch (Exception) // gone or going: no stat/cmdline to read
        {
            return null;
        }
    }
}

public class ManagementObjectSearcher : IDisposable
{
    private readonly string _query;

    public ManagementObjectSearcher(string queryString) => _query = queryString;

    public IEnumerable<ManagementObject> Get()
    {
        // Only this query form is answered; any other WQL throws NotSupportedException, where
        // System.Management would run it against WMI.
        var match = Regex.Match(_query, @"FROM\s+Win32_Process\s+WHERE\s+ProcessId\s*=\s*(\d+)", RegexOptions.IgnoreCase);
        if (!match.Success)
            throw new NotSupportedException("The WMI stand-in answers only Win32_Process WHERE ProcessId = n: " + _query);
        var process = ManagementObject.Win32Process(int.Parse(match.Groups[1].Value));
        return process == null ? Array.Empty<ManagementObject>() : new[] { process };
    }

    public void Dispose()
    {
    }
}

public class EventArrivedEventArgs : EventArgs
{
    internal EventArrivedEventArgs(ManagementBaseObject newEvent) => NewEvent = newEvent;

    public ManagementBaseObject NewEvent { get; }
}

public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

public class ManagementEventWatcher : IDisposable
{
    private readonly string _eventClass;
    private CancellationTokenSource? _stop;

    public event EventArrivedEventHandler? EventArrived;

    public ManagementEventWatcher(WqlEventQuery query) =>
        _eventClass = Regex.Match(query.QueryString, @"FROM\s+(\w+)", RegexOptions.IgnoreCase).Groups[1].Value;

    public void Start()
    {
        var stop = _stop = new CancellationTokenSource();
        var moduleLoads = _eventClass.Equals("Win32_ModuleLoadTrace", StringComparison.OrdinalIgnoreCase);
        Func<Dictionary<int, HashSet<string>>> poll = _eventClass.ToLowerInvariant() switch
        {
            "win32_processstarttrace" or "win32_processstoptrace" => Processes,
            "win32_moduleloadtrace" => Modules,
            _ => throw new NotSupportedException("The WMI stand-in has no event class " + _eventClass)
        };
        var known = poll();
        _ = Task.Run(async () =>
        {
            while (!stop.IsCancellationRequested)
            {
                // With polls 200 ms or 1 s apart, a process or module that comes and goes between
                // two polls raises nothing, where WMI trace events report each one.
                await Task.Delay(moduleLoads ? 1000 : 200);
                var now = poll();
                if (_eventClass.Equals("Win32_ProcessStopTrace", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (var gone in known.Where(p => !now.ContainsKey(p.Key)))
                        Raise(("ProcessID", (uint)gone.Key), ("ProcessName", gone.Value.First()));
                }
                else
                {
                    foreach (var process in now)
                        foreach (var name in known.TryGetValue(process.Key, out var old) ? process.Value.Except(old) : process.Value)
                            Raise(("ProcessID", (uint)process.Key), (moduleLoads ? "FileName" : "ProcessName", name));
                }
                known = now;
            }
        });
    }

    public void Stop() => _stop?.Cancel();

    public void Dispose() => Stop();

    private void Raise(params (string Name, object Value)[] properties)
    {
        var newEvent = new ManagementBaseObject();
        foreach (var (name, value) in properties)
            newEvent.Properties[name] = value;
        EventArrived?.Invoke(this, new EventArrivedEventArgs(newEvent));
    }

    private static IEnumerable<int> ProcessIds() =>
        Directory.EnumerateDirectories("/proc").Select(Path.GetFileName).Where(n => n!.All(char.IsDigit)).Select(n => int.Parse(n!));

    /// <summary>pid → { process name }. A pid that exec'd another image shows a new name and counts as started.</summary>
    private static Dictionary<int, HashSet<string>> Processes()
    {
        var now = new Dictionary<int, HashSet<string>>();
        foreach (var pid in ProcessIds())
        {
            if (ManagementObject.Win32Process(pid)?["Name"] is string name)
                now[pid] = new HashSet<string> { name };
        }
        return now;
    }

    /// <summary>pid → the executable files mapped into it (/proc/&lt;pid&gt;/maps).</summary>
    private static Dictionary<int, HashSet<string>> Modules()
    {
        var now = new Dictionary<int, HashSet<string>>();
        foreach (var pid in ProcessIds())
        {
            try
            {
                now[pid] = File.ReadLines($"/proc/{pid}/maps").Select(l => l.Split(' ', 6, StringSplitOptions.RemoveEmptyEntries))
                    .Where(f => f.Length == 6 && f[1][2] == 'x' && f[5].StartsWith('/')).Select(f => f[5]).ToHashSet();
            }
            catch (Exception) // gone, or not ours to read
            {
            }
        }
        return now;
    }
}
