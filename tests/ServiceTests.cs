/*
 * Each test runs the built service end to end through ServiceRun: a temp folder holds the service,
 * the script, a settings file and a broker JSON file named by BROKER_DATA. The test starts the
 * service under mono-service, polls the entries that Mono's local EventLog writes, and stops it
 * with a TERM signal. It then checks the order of entry ids and types, the exit code, or the
 * broker JSON as it is left after the run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

namespace Obrotro.RemotePC.Service.Tests {
  public class ServiceTests {
    /// <summary>
    /// These are the numeric EventLogEntryType values that Entry.Type parses from each log file.
    /// </summary>
    private const int Information = 4, Warning = 2, Error = 1;

    /// <summary>
    /// Monitored is shared with ConfigTests and WaitForConfigurationTests. It enables the service
    /// with a one-second timer and two include patterns written on separate lines.
    /// </summary>
    internal static readonly string Monitored = ServiceRun.Settings(ServiceRun.ShippedSettings,
      "<Enabled>false", "<Enabled>true",
      "<TimerSeconds>10", "<TimerSeconds>1",
      "<MachinesIncluded>*</MachinesIncluded>", "<MachinesIncluded>PC-*</MachinesIncluded>\n  <MachinesIncluded>LAB-*</MachinesIncluded>");

    [Fact]
    public void StartsWaitsForConfigurationAndStops() {
      using (ServiceRun run = new ServiceRun(ServiceRun.ShippedSettings)) {
        run.Start();
        run.WaitFor(log => log.Count >= 2);
        run.Stop();

        // Each string pairs an id with its entry type, so "100/2" is id 100 logged as a Warning.
        // The third entry appears only after Stop.
        Assert.Equal(new[] { "1000/4", "100/2", "9000/4" }, run.Log().Select(e => e.Id + "/" + e.Type));
      }
    }

    [Fact]
    public void RefusesRepeatedSettingAndExitsWithItsCode() {
      // Repeating TimerSeconds makes the service exit by itself: its exit code is the DupeElement
      // value, and that entry is logged as an Error right after Started.
      using (ServiceRun run = new ServiceRun(ServiceRun.Settings(ServiceRun.ShippedSettings,
          "<TimerSeconds>10</TimerSeconds>", "<TimerSeconds>10</TimerSeconds>\n  <TimerSeconds>20</TimerSeconds>"))) {
        run.Start();

        Assert.True(run.WaitForExit());
        Assert.Equal(MxError.DupeElement, run.ExitCode);
        Assert.Equal(new[] { MxError.Started, MxError.DupeElement }, run.Log().Select(e => e.Id));
        Assert.Equal(Error, run.Log()[1].Type);
      }
    }

    [Fact]
    public void AssignsAndPublishesOnlyQualifyingMachines() {
      const string broker = @"{
        ""OUs"": [ ""OU=Desktops"", ""OU=Labs"" ],
        ""Groups"": [ { ""Name"": ""RemoteUsers"", ""Members"": [ ""alice"", ""dave"" ] },
                      { ""Name"": ""Contractors"", ""Members"": [ ""carol"" ] } ],
        ""Computers"": [ { ""Name"": ""PC-ALICE"", ""OU"": ""OU=Desktops"" }, { ""Name"": ""PC-DAVE"", ""OU"": ""OU=Desktops"" },
                         { ""Name"": ""PC-SPARE"", ""OU"": ""OU=Desktops"" }, { ""Name"": ""PC-CAROL"", ""OU"": ""OU=Desktops"" },
                         { ""Name"": ""LAB-01"", ""OU"": ""OU=Labs"" }, { ""Name"": ""SRV-01"", ""OU"": ""OU=Desktops"" } ],
        ""Sessions"": [ { ""Machine"": ""PC-ALICE"", ""User"": ""alice"" }, { ""Machine"": ""PC-SPARE"", ""User"": ""alice"" },
                        { ""Machine"": ""LAB-01"", ""User"": ""dave"" }, { ""Machine"": ""PC-CAROL"", ""User"": ""carol"" },
                        { ""Machine"": ""SRV-01"", ""User"": ""alice"" }, { ""Machine"": ""PC-DAVE"", ""User"": ""dave"" } ],
        ""Catalogs"": [], ""DesktopGroups"": [], ""Machines"": [] }";
      // The expected result follows from this trace over the broker data. PC-ALICE and PC-DAVE
      // match PC-*, lie in OU=Desktops and are used by members of RemoteUsers. PC-SPARE matches
      // *-SPARE, PC-CAROL's user carol is outside the group, LAB-01 lies in OU=Labs, and SRV-01
      // matches no include pattern.
      string settings = ServiceRun.Settings(ServiceRun.ShippedSettings,
        "<Enabled>false", "<Enabled>true",
        "<TimerSeconds>10", "<TimerSeconds>1",
        "<CatalogName>RemotePCs", "<CatalogName>Office PCs",
        "<DesktopGroupPublishedName>Remote PC Access", "<DesktopGroupPublishedName>Office Desktop",
        "<PublishMachineNames>true", "<PublishMachineNames>false",
        "<MachinesIncluded>*</MachinesIncluded>", "<MachinesIncluded>PC-*</MachinesIncluded>\n  <MachinesIncluded>LAB-*</MachinesIncluded>",
        "<MachinesExcluded></MachinesExcluded>", "<MachinesExcluded>*-SPARE</MachinesExcluded>",
        "<MachineOU></MachineOU>", "<MachineOU>OU=Desktops</MachineOU>",
        "<UserSecurityGroup></UserSecurityGroup>", "<UserSecurityGroup>RemoteUsers</UserSecurityGroup>");

      using (ServiceRun run = new ServiceRun(settings, broker)) {
        run.Start();
        // Any Information entry other than Started, Monitoring and Ended counts as an assignment.
        Func<ServiceRun.Entry, bool> assignment = e => e.Type == Information &&
          e.Id != MxError.Started && e.Id != MxError.Monitoring && e.Id != MxError.Ended;
        run.WaitFor(log => log.Count(assignment) >= 2);
        Thread.Sleep(3000);   // later ticks find both machines in the catalog and stay quiet
        run.Stop();

        List<ServiceRun.Entry> assigned = run.Log().Where(assignment).ToList();
        Assert.Equal(2, assigned.Count);
        Assert.Contains(assigned, e => e.Message.Contains("PC-ALICE") && e.Message.Contains("alice"));
        Assert.Contains(assigned, e => e.Message.Contains("PC-DAVE") && e.Message.Contains("dave"));

        // JavaScriptSerializer gives JSON objects as Dictionary<string, object> and arrays as
        // object[], hence the casts.
        var data = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(run.BrokerData));
        // Each machine is flattened to five space-joined fields and sorted, so the order of the
        // Machines array does not matter.
        Assert.Equal(new[] { "PC-ALICE Office PCs RemotePCs alice Office Desktop", "PC-DAVE Office PCs RemotePCs dave Office Desktop" },
          ((object[])data["Machines"]).Cast<Dictionary<string, object>>().Select(m =>
            string.Join(" ", m["Name"], m["Catalog"], m["DesktopGroup"], m["AssignedUser"], m["PublishedName"])).OrderBy(m => m));

        var catalog = (Dictionary<string, object>)((object[])data["Catalogs"]).Single();
        var group = (Dictionary<string, object>)((object[])data["DesktopGroups"]).Single();
        Assert.Equal("Office PCs", catalog["Name"]);
        Assert.Equal("RemotePCs", group["Name"]);
        Assert.Equal("Office Desktop", group["PublishedName"]);
        // Catalog and desktop group must carry equal metadata. The boolean is stored as the string
        // "False", and the include patterns are joined with ";".
        var metadata = (Dictionary<string, object>)catalog["Metadata"];
        Assert.Equal(metadata, (Dictionary<string, object>)group["Metadata"]);
        Assert.Equal("False", metadata["PublishMachineNames"]);
        Assert.Equal("PC-*;LAB-*", metadata["MachinesIncluded"]);
        Assert.Equal("*-SPARE", metadata["MachinesExcluded"]);
        Assert.Equal("OU=Desktops", metadata["MachineOU"]);
        Assert.Equal("RemoteUsers", metadata["UserSecurityGroup"]);
      }
    }

    [Fact]
    public void ReportsUnknownOUAndGroupOnce() {
      string settings = ServiceRun.Settings(Monitored,
        "<MachineOU></MachineOU>", "<MachineOU>OU=Gone</MachineOU>",
        // the group's second line looks like an id but holds none: it is skipped and the service goes on
        "<UserSecurityGroup></UserSecurityGroup>", "<UserSecurityGroup>Nobody\n[Lab] Users</UserSecurityGroup>");

      using (ServiceRun run = new ServiceRun(settings)) {
        run.Start();
        run.WaitFor(log => log.Any(e => e.Id == MxError.InvalidUserSecurityGroup));
        Thread.Sleep(4000);   // several more ticks
        run.Stop();

        List<ServiceRun.Entry> entries = run.Log();
        // Single fails on zero or several matches, so the extra ticks must not repeat either
        // warning. The last word of each message is the name that was not found.
        Assert.Equal("OU=Gone", entries.Single(e => e.Id == MxError.InvalidMachineOU && e.Type == Warning).Message.Split(' ').Last());
        Assert.Equal("Nobody", entries.Single(e => e.Id == MxError.InvalidUserSecurityGroup && e.Type == Warning).Message.Split(' ').Last());
        // Ended as the final entry shows the service kept running until Stop.
        Assert.Equal(MxError.Ended, entries.Last().Id);
      }
    }

    [Theory]
    [InlineData(true, MxError.ScriptModified)]
    [InlineData(false, MxError.ScriptMissing)]
    public void RefusesChangedOrMissingScript(bool scriptThere, int logged) {
      using (ServiceRun run = new ServiceRun(Monitored)) {
        string script = Path.Combine(run.Folder, "RemotePCAccess.ps1");
        if (scriptThere) {
          byte[] bytes = File.ReadAllBytes(script);
          // Flipping the lowest bit of one byte changes the script's content but not its length.
          bytes[bytes.Length - 2] ^= 1;
          File.WriteAllBytes(script, bytes);
        } else {
          File.Delete(script);
        }
        run.Start();

        Assert.True(run.WaitForExit());
        // Both a changed script and a missing script end the run with exit code 1, and the entry
        // that names which of the two happened is logged right after Started.
        Assert.Equal(1, run.ExitCode);
        Assert.Equal(new[] { MxError.Started, logged }, run.Log().Select(e => e.Id));
      }
    }
  }
}
