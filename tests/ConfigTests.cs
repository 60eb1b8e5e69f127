/*
 * These tests load a settings file through Config and check the MxError code it returns, the
 * element it names in errormsg, its bValid flag and the values it parsed. Each test writes
 * RemotePCAccessConfig.xml into a fresh temp folder and points Config.pathname at that folder.
 * Most settings are built by applying (old, new) text replacements to the shipped file or to
 * ServiceTests.Monitored.
 */
using System;
using System.IO;
using Xunit;

namespace Obrotro.RemotePC.Service.Tests {
  /// <summary>Config.LoadConfigurationXml on settings files the tests write (needs MONO_IOMAP=all).</summary>
  public class ConfigTests : IDisposable {
    /// <summary>
    /// xUnit builds a new instance for each test, so a Guid-named folder gives every test its own
    /// file, and Dispose removes it.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "remotepc-config-" + Guid.NewGuid().ToString("N"));
    private readonly Config _config = new Config();

    public ConfigTests() {
      Directory.CreateDirectory(_folder);
      _config.pathname = _folder;
    }

    public void Dispose() {
      Directory.Delete(_folder, true);
    }

    /// <summary>
    /// The file is overwritten on each call. errormsg is reset before it is passed by ref, so a
    /// load that leaves it untouched reads as "".
    /// </summary>
    private int Load(string settings, out string errormsg) {
      File.WriteAllText(Path.Combine(_folder, "RemotePCAccessConfig.xml"), settings);
      errormsg = "";
      return _config.LoadConfigurationXml(ref errormsg);
    }

    /// <summary>
    /// Settings throws ArgumentException when an old text is absent, so a change to the shipped
    /// file makes these tests fail loudly rather than test unchanged settings.
    /// </summary>
    private int Load(params string[] replacements) {
      string errormsg;
      return Load(ServiceRun.Settings(ServiceRun.ShippedSettings, replacements), out errormsg);
    }

    [Fact]
    public void MissingFileIsNotFound() {
      string errormsg = "";
      Assert.Equal(MxError.NotFound, _config.LoadConfigurationXml(ref errormsg));
    }

    /// <summary>
    /// A mismatched closing tag breaks the XML itself. The added Colour element is well-formed but
    /// unknown, and it is still rejected with the same code.
    /// </summary>
    [Theory]
    [InlineData("<Enabled>false</Enabled>", "<Enabled>false</Enable>")]
    [InlineData("<Enabled>false</Enabled>", "<Enabled>false</Enabled>\n  <Colour>red</Colour>")]
    public void MalformedFileOrUnknownElementIsInvalidXml(string oldText, string newText) {
      string errormsg;
      Assert.Equal(MxError.InvalidXml, Load(ServiceRun.Settings(ServiceRun.ShippedSettings, oldText, newText), out errormsg));
      Assert.NotEqual("", errormsg);
    }

    [Fact]
    public void MissingElementIsReported() {
      // Replacing the empty UserSecurityGroup element with "" removes the element altogether.
      Assert.Equal(MxError.MissingElement, Load("<UserSecurityGroup></UserSecurityGroup>", ""));
    }

    /// <summary>
    /// Each case spoils one value, and errormsg must be exactly the element's opening tag. For
    /// example, Enabled set to "yes" gives "&lt;Enabled&gt;".
    /// </summary>
    [Theory]
    [InlineData("<Enabled>false", "<Enabled>yes", "<Enabled>")]
    [InlineData("<PublishMachineNames>true", "<PublishMachineNames>1", "<PublishMachineNames>")]
    [InlineData("<CatalogName>RemotePCs", "<CatalogName>Remote.PCs", "<CatalogName>")]
    [InlineData("<DesktopGroupPublishedName>Remote PC Access", "<DesktopGroupPublishedName>", "<DesktopGroupPublishedName>")]
    public void InvalidValueNamesItsElement(string oldText, string newText, string element) {
      string errormsg;
      Assert.Equal(MxError.InvalidValue, Load(ServiceRun.Settings(ServiceRun.ShippedSettings, oldText, newText), out errormsg));
      Assert.Equal(element, errormsg);
      Assert.False(_config.bValid);
    }

    [Fact]
    public void DisabledOrUnrestrictedIsNotConfigured() {
      // The shipped file as it is gives NotConfigured, and so does enabling it while setting
      // MachinesExcluded to *.
      Assert.Equal(MxError.NotConfigured, Load());
      Assert.Equal(MxError.NotConfigured, Load("<Enabled>false", "<Enabled>true",
        "<MachinesExcluded></MachinesExcluded>", "<MachinesExcluded>*</MachinesExcluded>"));
      Assert.False(_config.bValid);
    }

    [Theory]
    [InlineData(">\n  <")]
    [InlineData("><")]
    public void RestrictedAndEnabledIsValidAndListsMayRepeat(string betweenElements) {
      string errormsg;
      // Every ">\n  <" in Monitored is replaced, so the first case loads the file unchanged and
      // the second loads it with no whitespace between any elements. Both MachinesIncluded values
      // must survive in file order.
      Assert.Equal(0, Load(ServiceRun.Settings(ServiceTests.Monitored, ">\n  <", betweenElements), out errormsg));
      Assert.True(_config.bValid);
      Assert.Equal(new[] { "PC-*", "LAB-*" }, _config.MachinesIncluded);
    }

    [Fact]
    public void TimerBelowOneFallsBackToTenSeconds() {
      // UserSecurityGroup is also filled in so that only the 0.5 timer is at fault. The load
      // reports TimerOutOfRange, yet it still leaves the settings valid with the timer at 10.
      Assert.Equal(MxError.TimerOutOfRange, Load("<Enabled>false", "<Enabled>true", "<TimerSeconds>10", "<TimerSeconds>0.5",
        "<UserSecurityGroup></UserSecurityGroup>", "<UserSecurityGroup>RemoteUsers</UserSecurityGroup>"));
      Assert.True(_config.bValid);
      Assert.Equal(10, _config.TimerSeconds);
    }
  }
}
