using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace Obrotro.RemotePC.Service.Tests {
  /// <summary>
  /// One run of the built service under mono-service, started as the README starts it, from a
  /// folder of its own that holds the service, its script and the settings file the test writes.
  /// </summary>
  internal sealed class ServiceRun : IDisposable {
    public static readonly string BinFolder = AppDomain.CurrentDomain.BaseDirectory;
    public static readonly string ShippedSettings =
      File.ReadAllText(Path.Combine(BinFolder, "RemotePCAccessConfig.xml"));

    public const string EmptyBroker =
      "{ \"OUs\": [], \"Groups\": [], \"Computers\": [], \"Sessions\": [], \"Catalogs\": [], \"DesktopGroups\": [], \"Machines\": [] }";

    /// <summary>The settings with each (old, new) pair of texts replaced.</summary>
    public static string Settings(string settings, params string[] replacements) {
      for (int i = 0; i < replacements.Length; i += 2) {
        if (!settings.Contains(replacements[i])) throw new ArgumentException(replacements[i]);
        settings = settings.Replace(replacements[i], replacements[i + 1]);
      }
      return settings;
    }

    public readonly string Folder;
    private Process _process;

    public ServiceRun(string settings, string brokerData = EmptyBroker) {
      Folder = Path.Combine(Path.GetTempPath(), "remotepc-" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(Folder);
      foreach (string name in new[] { "Obrotro.RemotePC.Service.exe", "System.Management.Automation.dll", "RemotePCAccess.ps1" })
        File.Copy(Path.Combine(BinFolder, name), Path.Combine(Folder, name));
      File.Copy("/usr/lib/mono/4.5/mono-service.exe", Path.Combine(Folder, "mono-service.exe"));
      WriteSettings(settings);
      File.WriteAllText(BrokerData, brokerData);
    }

    public string BrokerData { get { return Path.Combine(Folder, "broker.json"); } }

    public int ExitCode { get { return _process.ExitCode; } }

    public void WriteSettings(string settings) {
      File.WriteAllText(Path.Combine(Folder, "RemotePCAccessConfig.xml"), settings);
    }

    public void Start() {
      ProcessStartInfo info = new ProcessStartInfo("mono",
        "mono-service.exe -l:" + Path.Combine(Folder, "lock") + " Obrotro.RemotePC.Service.exe");
      info.WorkingDirectory = Folder;
      info.UseShellExecute = false;
      info.EnvironmentVariables["MONO_IOMAP"] = "all";
      info.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + Path.Combine(Folder, "log");
      info.EnvironmentVariables["PSModulePath"] = BinFolder;
      info.EnvironmentVariables["BROKER_DATA"] = BrokerData;
      _process = Process.Start(info);
    }

    /// <summary>Waits until the log satisfies done or the service exits; returns the log.</summary>
    public List<Entry> WaitFor(Func<List<Entry>, bool> done, int seconds = 30) {
      DateTime end = DateTime.Now.AddSeconds(seconds);
      while (!done(Log()) && !_process.HasExited && DateTime.Now < end)
        Thread.Sleep(200);
      return Log();
    }

    public bool WaitForExit() {
      return _process.WaitForExit(30000);
    }

    /// <summary>Stops the service as the README does, with a TERM signal, and waits for it.</summary>
    public void Stop() {
      Process.Start("kill", _process.Id.ToString()).WaitForExit();
      WaitForExit();
    }

    /// <summary>The entries that Mono's local EventLog wrote, in order.</summary>
    public List<Entry> Log() {
      string dir = Path.Combine(Folder, "log", "Application");
      if (!Directory.Exists(dir)) return new List<Entry>();
      return Directory.GetFiles(dir, "*.log")
        .OrderBy(f => int.Parse(Path.GetFileNameWithoutExtension(f)))
        .Select(f => File.ReadAllText(f))
        .TakeWhile(text => text.EndsWith("\0"))   // an entry still being written ends the list
        .Select(text => new Entry(text))
        .ToList();
    }

    public void Dispose() {
      if (_process != null && !_process.HasExited) Stop();
      Directory.Delete(Folder, true);
    }

    public sealed class Entry {
      public readonly int Id;
      public readonly int Type;
      public readonly string Message;

      public Entry(string file) {
        string[] lines = file.Split(new[] { '\n' }, 7);
        Id = int.Parse(lines[0].Substring("InstanceID: ".Length));
        Type = int.Parse(lines[1].Substring("EntryType: ".Length));
        Message = lines.Length > 6 ? lines[6].TrimEnd('\0') : "";
      }
    }
  }
}
