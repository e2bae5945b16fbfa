using System;
using System.Threading.Tasks;
using DormeVia.Host.Engine;
using Xunit;

namespace DormeVia.Tests;

public class EngineTests
{
    [Fact]
    public async Task The_engine_refuses_a_client_with_the_wrong_key()
    {
        var pipe = "dormevia-test-" + Guid.NewGuid().ToString("N");
        var engine = Task.Run(() => EngineHost.Run(pipe, "right-key"));
        Assert.Null(PipeCapture.TryConnect(pipe, "wrong-key", 0, 5000));
        Assert.Equal(1, await engine.WaitAsync(TimeSpan.FromSeconds(10)));

        engine = Task.Run(() => EngineHost.Run(pipe, "right-key"));
        var client = PipeCapture.TryConnect(pipe, "right-key", 0, 5000);
        Assert.NotNull(client);
        client!.Dispose();
        Assert.Equal(0, await engine.WaitAsync(TimeSpan.FromSeconds(10)));
    }
}
