using System;
using System.ServiceProcess;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Threading;
using System.Security.Cryptography;

namespace Obrotro.RemotePC.Service
{
    public partial class NighthawkSvc : ServiceBase
    {
        private const String ScriptName = "RemotePCAccess.ps1";
        private Config _config;
        private System.Threading.Timer _stateTimer;
        private TimerCallback _timerDelegate;
        private Runspace _runspace;
        private String _script;
        /// <summary>
        /// Set once the metadata script has run in the runspace; it is retried on each tick until
        /// then.
        /// </summary>
        private bool _bSavedMetadata;
        /// <summary>
        /// Holds the last id passed to WriteErrorEvent, so only consecutive repeats are dropped:
        /// 21, 21 logs once; 21, 900, 21 logs three times.
        /// </summary>
        private int _lastError;
        
        public NighthawkSvc()
        {
            InitializeComponent();
            _script = null;
            _bSavedMetadata = false;
            // With AutoLog off, ServiceBase writes no start/stop entries of its own; ids 1000 and
            // 9000 take their place.
            this.AutoLog = false;   // We will generate our own event log entries...
        }

        protected override void OnStart(string[] args)
        {
            // Id 1000 and above is written as Information; logged before configuration is read, so
            // every start leaves an entry.
            WriteErrorEvent(MxError.Started);

            _config = new Config();

            // Load the Configuration and perform Validation. A validation error causes us to exit.
            String errormsg = String.Empty;

            int retVal;

            // A non-zero result is always logged here; 100 means the service is waiting for
            // configuration and keeps running.
            if ((retVal = _config.LoadConfigurationXml(ref errormsg)) != 0)
            {
                WriteErrorEvent(retVal, errormsg);
                if (!_config.bValid)
                {
                    if (retVal != MxError.NotConfigured)        // No need to exit if we are waiting for configuration
                    {
                        // Exiting inside OnStart ends the whole process, so the service never
                        // reaches the running state.
                        Environment.Exit(retVal);
                    }
                }
            }

            if (_config.bValid)
            {
                // Load and Verify the Powershell Script 
                if (!LoadAndVerifyScript(_config.pathname))
                {
                    // Error events are written by LoadAndVerifyScript...
                    Environment.Exit(1);
                }
                WriteErrorEvent(MxError.Monitoring);
            }


            // Create a timer that wakes up the MonitorSessions() method periodically. If state is still bad, then timer won't change
            _timerDelegate = new TimerCallback(MonitorSessions);
            // First tick after 1 s, then every TimerSeconds (e.g. 300 gives 300000 ms), or every
            // 60 s while configuration is still invalid.
            _stateTimer = new System.Threading.Timer(_timerDelegate, null, 1000, (_config.bValid ? _config.TimerSeconds : 60) * 1000);
        } 

        /// <summary>
        /// Runs on a thread-pool thread. A tick that arrives while an earlier run is busy finds the
        /// runspace not Available, and RunScript skips it.
        /// </summary>
        protected void MonitorSessions(Object o)
        {
            if (_config.bValid)
            {
                // Parameters are pushed into the runspace before the main script's first run.
                if (!_bSavedMetadata)
                {
                    SaveConfigAsMetadata();     // Save config parameters (so powershell script can see our changes)
                }

                if (_script == null)
                {
                    // Shouldn't get here, but just in case ...
                    if (!LoadAndVerifyScript(_config.pathname))
                    {
                        // Error events are written by LoadAndVerifyScript...
                        Environment.Exit(1);
                    }
                }

                // Run the powershell script to check the sessions
                RunScript(_script);
            }
            else
            {
                // Load the Configuration and perform Validation. A validation error causes us to exit.
                String errormsg = String.Empty;

                int retVal;

                // Result 100 is not logged again here; the first occurrence was already logged
                // from OnStart. Each read starts from the defaults, as the first one did.
                _config = new Config();
                if ((retVal = _config.LoadConfigurationXml(ref errormsg)) != 0)
                {
                    if (retVal != MxError.NotConfigured)        // No need to exit if we are waiting for configuration
                    {
                        WriteErrorEvent(retVal, errormsg);
                        Environment.Exit(retVal);
                    }
                }
                else
                {
                    WriteErrorEvent(MxError.Monitoring);
                    // Fires at once, then at the configured interval. The script is not loaded
                    // yet, so the next tick loads it in the _script == null branch.
                    _stateTimer.Change(0, _config.TimerSeconds * 1000);     // We shorten the timer interval for faster feedback to Admin.
                }
            }
        }

        protected override void OnStop()
        {
            if (_stateTimer != null)
            {
                // The timer is disposed before the runspace closes, so no new tick begins against
                // a closed runspace.
                _stateTimer.Dispose();
            }

            if (_runspace != null)
            {
                _runspace.Close();
            }

            WriteErrorEvent(MxError.Ended);    // Write SERVICE_STOPPED entry to eventLog
        }

        /// <summary>
        /// Load the PowerShell script into memory, modifying it so Configuration parameters are supplied.
        /// </summary>
        protected bool LoadAndVerifyScript(String pathname)
        {
            try
            {
                // Get path to powershell script
                String scriptPath = pathname + "\\" + ScriptName;
                
                // Ensure that the script exists
                if (!File.Exists(scriptPath))
                {
                    WriteErrorEvent(MxError.ScriptMissing, scriptPath);
                    return false;
                }

                // Ensure the script is signed correctly
                FileStream fs = new FileStream(scriptPath, FileMode.Open, FileAccess.Read);
                // The file must hash to ScriptHash.sha1CheckSum; any edit to the script, even
                // whitespace, needs that constant updated.
                SHA1CryptoServiceProvider SHAProvider = new SHA1CryptoServiceProvider();
                byte[] FileHash = SHAProvider.ComputeHash(fs);
                StringBuilder shaHash = new StringBuilder();

                // Two uppercase hex digits per byte: a 20-byte SHA-1 becomes 40 characters,
                // matching the case of the constant.
                for ( int i = 0; i < FileHash.Length; i++ )
                    shaHash.Append(FileHash[i].ToString("X2"));

                // Read back from the hashed stream, so the file cannot change between check and read.
                fs.Position = 0;

                if ( shaHash.ToString() != ScriptHash.sha1CheckSum )
                {
                    fs.Close();
                    WriteErrorEvent( MxError.ScriptModified );
                    return false;
                }

                StreamReader script = new StreamReader(fs);
                try 
                {
                    // Build a new script: transfer input to output, but skip any comments between <# and #> or after #
                    // Insert the parameter declaration after comments are done...
                    String line;

                    char[] whiteSpace = new char[] { ' ', '\t' };

                    StringBuilder strBuild = new StringBuilder();
                    bool bComment = false;
                    bool bFoundParms = false;

                    while ((line = script.ReadLine()) != null)
                    {
                        // Indentation is stripped from every line that is kept.
                        line = line.Trim( whiteSpace );
                        int len = line.Length;

                        // Checked before the comment state, so the marker is honoured even inside
                        // a block comment. Each occurrence inserts the parameters again.
                        if (len >= 12 && line.Substring(0, 12) == "#INSERTPARMS")
                        {
                            bFoundParms = true;
                            BuildParameterList(strBuild);     // Write Parameters for the PS script
                        }
                        else
                        {
                            // Only lines that begin with <# or #> switch the block state, and the
                            // delimiter line itself is always dropped.
                            if (len > 1 && line.Substring(0, 2) == "<#")   // Check for start of comment
                            {
                                bComment = true;
                            }
                            else if (len > 1 && line.Substring(0, 2) == "#>")  // Check for end of comment
                            {
                                bComment = false;
                            }
                            else
                            {
                                // Blank lines are kept; lines starting with # and everything
                                // inside a block comment are dropped.
                                if (!bComment && (len < 1 || line.Substring(0, 1) != "#"))
                                    strBuild.Append( line + "\r\n");
                            }
                        }
                    }

                    // A missing marker fails the load; _script keeps its previous value.
                    if (!bFoundParms)
                    {
                        // #INSERTPARMS did not appear in the script. 
                        WriteErrorEvent(MxError.ScriptInvalid);
                        return false;
                    }

                    _script = strBuild.ToString();
                   
                }
                finally
                {
                    if (script != null)
                        script.Dispose();
                }
            }
            catch (Exception e)
            {
                // File and read errors are reported as id 22 together with the exception text.
                WriteErrorEvent(MxError.ScriptInvalid, e.Message);    // Write BAD_SCRIPT entry to eventLog
                return false;
            }

            return true;
        }

        //  Write an error event to the Application Event Log
        protected void WriteErrorEvent(int id, String details = "")
        {
            if (id == _lastError)
                return;     // Don't keep writing out duplicate error messages.
            else
                _lastError = id;

            string msg = MxError.GetText(id);
            // With no details the stock text is logged without a suffix.
            if (details != "") msg += " : " + details;

            WriteToEventLog(msg, id);
        }

        // Write to the Event Log: messages supplied by the powershell script are passed through
        protected void WriteToEventLog(String message, int id)
        {
            // Use the error code to decide if this is an error, warning, or informational message
            EventLogEntryType entryType = EventLogEntryType.Information;

            // Ranges: below 100 Error, 100-999 Warning, 1000 and above Information; e.g. 22, 102
            // and 2000.
            if (id < 100)
                entryType = EventLogEntryType.Error;
            else if (id < 1000)     // 100 - 999 == Warning
                entryType = EventLogEntryType.Warning;

            // A failed log write must not stop the service, so it only goes to Trace.
            try
            {
                eventLog1.WriteEntry(message, entryType, id);
            }
            catch (System.Exception log_e)
            {
                Trace.WriteLine("NighthawkSvc: eventLog1.WriteEntry Failed" + log_e);
            }

        }
        
        // Run the PowerShell script: supply any messages it issues to WriteErrorEvent for logging
        private bool RunScript(String scriptText)
        {
            // Created once and reused, so session state set by the metadata script stays visible
            // to later runs.
            if (_runspace == null)
            {
                _runspace = RunspaceFactory.CreateRunspace();
                _runspace.Open();
            }

            // Returning false leaves _bSavedMetadata unset, so the metadata save is retried on a
            // later tick.
            if (_runspace.RunspaceStateInfo.State != RunspaceState.Opened ||
                _runspace.RunspaceAvailability != RunspaceAvailability.Available)
            {
                return false;
            }

            // create a pipeline and feed it the script text 
            using (Pipeline pipeline = _runspace.CreatePipeline())
            {
                pipeline.Commands.AddScript(scriptText);

                // add an extra command to transform the script output objects into nicely formatted strings
                pipeline.Commands.Add("Out-String");

                // execute the script 
                Collection<PSObject> results = new Collection<PSObject>();

                try
                {
                    // On failure the exception text is logged as id 22 and is still parsed below,
                    // but it only matters if it starts with [.
                    results = pipeline.Invoke();
                }
                catch (System.Exception e)
                {
                    WriteToEventLog(e.Message, MxError.ScriptInvalid);
                    results.Add(new PSObject(e.Message));
                }
                finally
                {
                    // Supply log messages sent by powershell script to the WriteErrorEvent function for logging.
                    // We allow only one instance of a message to be logged in our Event log (to avoid flooding).
                    bool invalidMachineOU = false;
                    bool invalidUserSG = false;
                    
                    foreach (PSObject obj in results)
                    {
                        String mess = obj.ToString();

                        if (mess.Length > 2)
                        {
                            String[] lines = Regex.Split(mess, "\r\n|\r|\n");

                            foreach (String line in lines)
                            {
                                String text = line.Trim();

                                if (text.Length < 3)
                                    continue;

                                // Format is [id]text, e.g. "[102]OU not found" logs "OU not found"
                                // as a Warning with id 102.
                                if (text[0] == '[')     // All encoded messages start with [<number>]
                                {
                                    int closepos;

                                    // At least one character must sit between the brackets, and
                                    // a line whose id is no integer in Int16 range is skipped.
                                    short id;
                                    if ((closepos = text.IndexOf("]")) > 1 && Int16.TryParse(text.Substring(1, (closepos - 1)), out id))
                                    {
                                        // 102 and 103 are logged on every line of the run that
                                        // first reports them. The config flags are set after the
                                        // loop, and later runs suppress them.
                                        if (id == MxError.InvalidMachineOU)
                                        {
                                            if (_config.bInvalidMachineOU)
                                            {
                                                continue;
                                            }
                                            else
                                            {
                                                invalidMachineOU = true;
                                            }
                                        }
                                        else if (id == MxError.InvalidUserSecurityGroup)
                                        {
                                            if (_config.bInvalidUserSG)
                                            {
                                                continue;
                                            }
                                            else
                                            {
                                                invalidUserSG = true;
                                            }
                                        }

                                        // Script-supplied text bypasses WriteErrorEvent's
                                        // duplicate check and is logged every time.
                                        if (text.Length > closepos + 1)
                                        {
                                            text = text.Substring(closepos + 1);                    // Truncate encoded id, leaving message only
                                            WriteToEventLog(text, id);                              // Write error/informational message to Event Log
                                        }
                                        else
                                        {
                                            // A bare [id] logs the stock text for that id and is
                                            // subject to duplicate suppression.
                                            WriteErrorEvent(id);
                                        }
                                    }
                               }
                            }
                        }

                    }

                    // If we found an error in the data supplied by Administrator, set a flag to avoid rewriting metadata
                    if (invalidMachineOU)
                        _config.bInvalidMachineOU = true;

                    if (invalidUserSG)
                        _config.bInvalidUserSG = true;

                }
            }

            // True only means the pipeline was started; script errors still return true.
            return true;
        }
        
        // Transfer Configuration settings into the powershell environment as metadata
        protected void SaveConfigAsMetadata()
        {
            try
            {
                StringBuilder strBuild = new StringBuilder();

                // The parameters come first so the embedded script that follows can read them.
                BuildParameterList(strBuild);

              
                // The resource name is the root namespace plus the file name; renaming either
                // breaks this lookup.
                Stream str = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(
                    "Obrotro.RemotePC.Service.SaveConfigAsMetadata.ps1");


                if (str != null)
                {
                    using (StreamReader script = new StreamReader(str))
                    {
                        String line;

                        while ((line = script.ReadLine()) != null)
                        {
                            strBuild.Append(line + "\r\n");
                        }
                    }

                    if (RunScript(strBuild.ToString()))
                    {
                        // The flag is set only if the runspace actually ran the script.
                        _bSavedMetadata = true;
                    }
                }
                else
                {
                    WriteErrorEvent( MxError.ScriptInvalid, "Unable to load SaveConfigAsMetadata.ps1" );
                }
            }
            catch (Exception e)
            {
                WriteErrorEvent(MxError.ScriptInvalid, e.Message);    // Write BAD_SCRIPT entry to eventLog
            }
            
        }
        /// <summary>
        /// Insert the configuration settings as parameters at the front of the script
        /// </summary>
        /// <param name="strBuild">String Builder being used to build the script</param>
        protected void BuildParameterList( StringBuilder strBuild )
        {
            
            // Each value sits inside single quotes with embedded quotes doubled, e.g. O'Brien
            // becomes 'O''Brien'.
            strBuild.Append( "$catName = '" + QuoteValue(_config.CatName) + "'\r\n" );
            strBuild.Append( "$grpName = '" + QuoteValue(_config.GrpName) + "'\r\n" );
            strBuild.Append( "$publishedName = '" + QuoteValue(_config.GrpPubName) + "'\r\n" );
            strBuild.Append( "$publishMachineNames = " + (_config.bPublishMachineNames ? "$True" : "$False") + "\r\n" );

            // Arrays are written as @('A','B'); an empty list gives @(), and the trailing comma is
            // removed only when something was added.
            strBuild.Append( "$machinesIncluded = @(" );
            foreach (String elem in _config.MachinesIncluded)
            {
                strBuild.Append( "'" + QuoteValue(elem) + "'," );
            }
            if ( _config.MachinesIncluded.Count > 0 ) strBuild.Remove( strBuild.Length - 1, 1 );
            strBuild.Append( ")\r\n" );

            strBuild.Append( "$machinesExcluded = @(" );
            foreach (String elem in _config.MachinesExcluded)
            {
                strBuild.Append("'" + QuoteValue(elem) + "',");
            }
            if (_config.MachinesExcluded.Count > 0) strBuild.Remove(strBuild.Length - 1, 1);
            strBuild.Append(")\r\n");

            strBuild.Append( "$machineOU = @(" );
            foreach (String elem in _config.MachineOU)
                strBuild.Append("'" + QuoteValue(elem) + "',");
            if (_config.MachineOU.Count > 0) strBuild.Remove(strBuild.Length - 1, 1);
            strBuild.Append( ")\r\n" );

            strBuild.Append( "$userSG = @(" );
            foreach (String elem in _config.UserSG)
                strBuild.Append("'" + QuoteValue(elem) + "',");
            if (_config.UserSG.Count > 0) strBuild.Remove(strBuild.Length - 1, 1);
            strBuild.Append( ")\r\n" );
        }

        /// <summary>
        /// Escape a value for use inside a single-quoted PowerShell string
        /// </summary>
        private static String QuoteValue( String value )
        {
            // A null value becomes an empty quoted string ''.
            if (value == null)
                return String.Empty;

            StringBuilder escaped = new StringBuilder();
            foreach (char c in value)
            {
                // PowerShell also treats these typographic quotes as single quotes, so each is
                // doubled too: a’b becomes a’’b.
                if (c == '\'' || c == '\u2018' || c == '\u2019' || c == '\u201A' || c == '\u201B')
                    escaped.Append(c);
                escaped.Append(c);
            }
            return escaped.ToString();
        }
    }
}
