using System;
using System.IO;
using Wildblood.Host;
using Xunit;

namespace Wildblood.Tests;

/// <summary>Host sessions share the stand-ins' static state, so their tests run one at a time, alone.</summary>
[CollectionDefinition("Host", DisableParallelization = true)]
public sealed class HostCollection { }

/// <summary>
/// A host session in a scratch root, stopped and removed on dispose. One per test, in a
/// [Collection("Host")] class: <c>using var host = new HostFixture();</c>
/// </summary>
public sealed class HostFixture : IDisposable
{
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "wb-host-" + Guid.NewGuid().ToString("N"));
    public HostSession Session { get; }
    /// <summary>What the start printed.</summary>
    public string Started { get; }

    /// <param name="otherPlugins">Ids of further installed mods in the loader's list.</param>
    public HostFixture(params string[] otherPlugins)
    {
        Session = HostSession.Start(Root, otherPlugins);
        Started = Session.Output();
    }

    public string Run(string line) => Session.Run(line);

    public void Dispose()
    {
        Session.Stop();
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
