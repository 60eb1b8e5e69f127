// Stand-in for the parts of System.Management.Automation (Windows PowerShell's hosting API) that
// the service calls; the real assembly does not run under Mono. A Runspace is one long-lived
// PowerShell 7 process (`pwsh` on PATH) that runs each pipeline in its global scope, so what one
// pipeline leaves behind stays visible to the next, as in a real runspace.
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Text;

namespace System.Management.Automation {
  public class PSObject {
    private readonly object _baseObject;

    /// <summary>
    /// The real PSObject constructor throws ArgumentNullException for a null object; this stub
    /// accepts null and then gives an empty string from ToString.
    /// </summary>
    public PSObject(object obj) {
      _baseObject = obj;
    }

    public override string ToString() {
      return _baseObject == null ? String.Empty : _baseObject.ToString();
    }
  }
}

namespace System.Management.Automation.Runspaces {
  public enum RunspaceState { BeforeOpen, Opened, Closed, Broken }

  public enum RunspaceAvailability { None, Available, Busy }

  public class RunspaceStateInfo {
    public RunspaceState State { get; internal set; }
  }

  public static class RunspaceFactory {
    public static Runspace CreateRunspace() {
      return new Runspace();
    }
  }

  public class Runspace {
    // Read by pwsh from standard input: one line a pipeline, the script and then each command
    // name, Base64-encoded (UTF-8) and separated by spaces. It answers "O <Base64>" for each
    // output object, "E <Base64>" for a terminating error, and "D" when the pipeline is done.
    private const string ReadLoop =
      "$__rsUtf8 = [Text.Encoding]::UTF8\n" +
      "while ($null -ne ($__rsLine = [Console]::In.ReadLine())) {\n" +
      "  $__rsParts = @($__rsLine -split ' ' | ForEach-Object { $__rsUtf8.GetString([Convert]::FromBase64String($_)) })\n" +
      "  try {\n" +
      "    $__rsOut = . ([ScriptBlock]::Create($__rsParts[0])) 3>$null 4>$null 5>$null 6>$null\n" +
      "    foreach ($__rsCommand in ($__rsParts | Select-Object -Skip 1)) { $__rsOut = $__rsOut | & $__rsCommand }\n" +
      "    foreach ($__rsItem in $__rsOut) { [Console]::Out.WriteLine('O ' + [Convert]::ToBase64String($__rsUtf8.GetBytes([string]$__rsItem))) }\n" +
      "  } catch {\n" +
      "    [Console]::Out.WriteLine('E ' + [Convert]::ToBase64String($__rsUtf8.GetBytes($_.Exception.Message)))\n" +
      "  }\n" +
      "  [Console]::Out.WriteLine('D')\n" +
      "  [Console]::Out.Flush()\n" +
      "}\n";

    private readonly object _lock = new object();
    private Process _process;

    internal Runspace() {
      RunspaceStateInfo = new RunspaceStateInfo();
      RunspaceStateInfo.State = RunspaceState.BeforeOpen;
      RunspaceAvailability = RunspaceAvailability.None;
    }

    public RunspaceStateInfo RunspaceStateInfo { get; private set; }

    public RunspaceAvailability RunspaceAvailability { get; private set; }

    public void Open() {
      ProcessStartInfo info = new ProcessStartInfo("pwsh");
      info.Arguments = "-NoLogo -NoProfile -NonInteractive -EncodedCommand " +
        Convert.ToBase64String(Encoding.Unicode.GetBytes(ReadLoop));
      info.UseShellExecute = false;
      info.RedirectStandardInput = true;
      info.RedirectStandardOutput = true;
      info.StandardOutputEncoding = new UTF8Encoding(false);
      _process = Process.Start(info);
      _process.StandardInput.AutoFlush = true;
      RunspaceStateInfo.State = RunspaceState.Opened;
      RunspaceAvailability = RunspaceAvailability.Available;
    }

    public void Close() {
      if (RunspaceStateInfo.State != RunspaceState.Opened) return;
      RunspaceStateInfo.State = RunspaceState.Closed;
      RunspaceAvailability = RunspaceAvailability.None;
      _process.StandardInput.Close();
      if (!_process.WaitForExit(10000)) _process.Kill();
    }

    public Pipeline CreatePipeline() {
      return new Pipeline(this);
    }

    internal Collection<PSObject> Invoke(Collection<string> parts) {
      lock (_lock) {
        if (RunspaceStateInfo.State != RunspaceState.Opened)
          throw new InvalidOperationException("The runspace is not open.");
        RunspaceAvailability = RunspaceAvailability.Busy;
        try {
          StringBuilder request = new StringBuilder();
          foreach (string part in parts) {
            if (request.Length > 0) request.Append(' ');
            request.Append(Convert.ToBase64String(Encoding.UTF8.GetBytes(part)));
          }
          _process.StandardInput.WriteLine(request.ToString());

          Collection<PSObject> results = new Collection<PSObject>();
          string error = null;
          string line;
          while ((line = _process.StandardOutput.ReadLine()) != "D") {
            if (line == null) {
              RunspaceStateInfo.State = RunspaceState.Broken;
              throw new InvalidOperationException("The PowerShell process has ended.");
            }
            if (line.StartsWith("O ")) results.Add(new PSObject(Decode(line)));
            else if (line.StartsWith("E ")) error = Decode(line);
          }
          // A terminating error comes back here as a plain Exception holding only the message,
          // whereas the real Pipeline.Invoke throws a RuntimeException-derived type with the error
          // record attached.
          if (error != null) throw new Exception(error);
          return results;
        } finally {
          if (RunspaceStateInfo.State == RunspaceState.Opened)
            RunspaceAvailability = RunspaceAvailability.Available;
        }
      }
    }

    private static string Decode(string line) {
      return Encoding.UTF8.GetString(Convert.FromBase64String(line.Substring(2)));
    }
  }

  public class Pipeline : IDisposable {
    private readonly Runspace _runspace;

    internal Pipeline(Runspace runspace) {
      _runspace = runspace;
      Commands = new CommandCollection();
    }

    public CommandCollection Commands { get; private set; }

    /// <summary>
    /// The real Pipeline can be invoked only once and throws on a second call; this stub sends the
    /// same commands again each time it is called.
    /// </summary>
    public Collection<PSObject> Invoke() {
      return _runspace.Invoke(Commands.Parts);
    }

    /// <summary>
    /// An empty body in this stub, whereas the real Pipeline.Dispose releases the pipeline's
    /// resources.
    /// </summary>
    public void Dispose() {
    }
  }

  public class CommandCollection {
    internal readonly Collection<string> Parts = new Collection<string>();

    public void AddScript(string scriptContents) {
      Parts.Add(scriptContents);
    }

    public void Add(string command) {
      Parts.Add(command);
    }
  }
}
