using System;
using System.Linq;
using Xunit;
using Xunit.Abstractions;
namespace Tests;
public class H003Debug
{
    private readonly ITestOutputHelper o;
    public H003Debug(ITestOutputHelper o) => this.o = o;
    [Fact]
    public void Dump()
    {
        try { typeof(MovePostersTests).GetMethod("Ship", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.Invoke(null, new object[] { "dbg", new (string, byte[])[0] }); }
        catch (Exception e) { o.WriteLine(e.InnerException?.Message); }
        foreach (var l in Game.Log) o.WriteLine(l);
        o.WriteLine("posters: " + string.Join(",", CustomPosters.PosterManager.CreatedPosters.Select(p => p ? p.name : "null")));
        o.WriteLine("round started: " + (StartOfRound.Instance != null));
    }
}
