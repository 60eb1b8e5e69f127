using System.Linq;
using Xunit;

namespace Obrotro.RemotePC.Service.Tests {
  // A class of its own, so that its minute of waiting runs beside the other tests.
  public class WaitForConfigurationTests {
    [Fact]
    public void StartsMonitoringOnceValidSettingsAreWritten() {
      string broker = ServiceRun.Settings(ServiceRun.EmptyBroker,
        "\"Sessions\": []", "\"Sessions\": [ { \"Machine\": \"PC-1\", \"User\": \"ann\" } ]");
      // The settings written later publish machine names again: nothing of this first read may stay.
      using (ServiceRun run = new ServiceRun(ServiceRun.Settings(ServiceRun.ShippedSettings,
          "<PublishMachineNames>true", "<PublishMachineNames>false"), broker)) {
        run.Start();
        run.WaitFor(log => log.Any(e => e.Id == MxError.NotConfigured));
        run.WriteSettings(ServiceTests.Monitored);

        // The first tick comes after 1 s, later ones every 60 s while the settings are not valid.
        var entries = run.WaitFor(log => log.Any(e => e.Id == 3000), 75);

        Assert.Equal(new[] { MxError.Started, MxError.NotConfigured, MxError.Monitoring }, entries.Take(3).Select(e => e.Id));
        Assert.EndsWith("published as PC-1", entries.Single(e => e.Id == 3000).Message);
      }
    }
  }
}
