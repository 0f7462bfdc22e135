using System.Linq;
using MM3Example;
using MM3Guidance;
using Xunit;

public class StartTests
{
    [Fact]
    public void StartReachesFlightWithGuidanceComputer()
    {
        Session s = Session.Start();
        Assert.Contains(UnityEngine.Host.Log, l => l.Contains("[MM3Nuke] warhead module added to 1 part(s)"));
        MM3GuidanceModule m = MM3GuidanceModule.Instances.Single();
        Assert.NotNull(m.computer);
        Assert.Same(s.Vessel, m.computer.vessel);
        Assert.Equal(3, s.Parts.Count(p => p.Modules.Contains("MM3NukeWarhead")));
    }
}
