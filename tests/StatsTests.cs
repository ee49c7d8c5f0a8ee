/*
 * Tests MatchStats.Parse on JSON text: ids and codes given as numbers or strings come out as
 * strings, missing team and player names get defaults, incomplete list entries are dropped, a bad
 * token throws FormatException, and a document without two teams gives null.
 */
using Xunit;

public class StatsTests
{
    /// <summary>
    /// Ids appear both as numbers and as strings, the second team and the second player lack most
    /// fields, and the second shot holds only a side.
    /// </summary>
    const string Doc = @"{ ""gameCode"": ""G1"", ""dur"": 1800, ""mvp"": 12345, ""codes"": [""AB-123"", 456],
      ""teams"": [ { ""name"": ""Reds"", ""score"": 2, ""poss"": 0.6, ""shots"": 7 }, { ""score"": 1 } ],
      ""players"": [ { ""id"": 12345, ""name"": ""Ann"", ""number"": 7, ""side"": 1, ""rating"": 8.5, ""passes"": 30, ""heat"": [0, 99] },
                     { ""id"": ""s-9"", ""number"": ""10"" } ],
      ""shots"": [ { ""side"": 1, ""pid"": ""s-9"", ""x"": 3, ""z"": 4, ""xg"": 0.25, ""res"": ""goal"" }, { ""side"": 0 } ],
      ""goals"": [ { ""side"": 1, ""pid"": 12345, ""min"": 12 } ],
      ""threeMen"": [ { ""side"": 0, ""victim"": 5, ""pids"": [1, ""2"", 3] } ] }";

    [Fact]
    public void ParsesIdsCodesTeamsAndLists()
    {
        var s = MatchStats.Parse(Doc);
        Assert.Equal(("G1", 1800.0, "12345", 2), (s.gameCode, s.dur, s.mvp, s.replays));
        // "AB-123" comes out as "123" and the number 456 as "456"; two codes make replays = 2.
        Assert.Equal(new[] { "123", "456" }, s.codeList);
        Assert.Equal(("Reds", 2, 7.0), (s.teams[0].name, s.teams[0].score, s.teams[0].N("shots")));
        // A missing name becomes "Away" for the second team and "Home" for the first.
        Assert.Equal(("Away", 1), (s.teams[1].name, s.teams[1].score));
        var a = s.Find("12345");
        Assert.Equal(("Ann", "7", 1, 8.5, 30.0), (a.name, a.number, a.side, a.rating, a.N("passes")));
        Assert.Equal(new[] { 0, 99 }, a.heat);
        Assert.Equal(("?", "10"), (s.Find("s-9").name, s.Find("s-9").number));
        Assert.Single(s.shots);
        Assert.Equal(("s-9", 0.25, "goal"), (s.shots[0].pid, s.shots[0].xg, s.shots[0].res));
        Assert.Equal("12345", s.goals[0].pid);
        Assert.Equal(new[] { "1", "2", "3" }, s.threeMen[0].pids);
        Assert.Equal(("5", 9.0), (s.threeMen[0].victim, s.threeMen[0].close));
    }

    [Fact]
    public void NoCodesMeansOneReplay()
    {
        var s = MatchStats.Parse(@"{ ""teams"": [ {}, {} ] }");
        Assert.Equal((1, 0, "Home"), (s.replays, s.codeList.Count, s.teams[0].name));
    }

    [Fact]
    public async System.Threading.Tasks.Task ControlEscapesAndABadToken()
    {
        Assert.Equal("Reds\r\nFC\f\b", MatchStats.Parse(@"{ ""teams"": [ { ""name"": ""Reds\r\nFC\f\b"" }, {} ] }").teams[0].name);
        // Runs on a task so that a parse which never returns fails the five-second wait instead of
        // hanging the test run.
        var bad = System.Threading.Tasks.Task.Run(() => MatchStats.Parse(@"{ ""teams"": [ {}, {} ], ""codes"": [1, x] }"));
        Assert.Same(bad, await System.Threading.Tasks.Task.WhenAny(bad, System.Threading.Tasks.Task.Delay(5000)));   // it ends
        await Assert.ThrowsAsync<System.FormatException>(() => bad);
    }

    [Fact]
    public void MissingTeamGivesNull()
    {
        // One team, no teams and a top-level array each give null.
        Assert.Null(MatchStats.Parse(@"{ ""teams"": [ { ""name"": ""Reds"" } ] }"));
        Assert.Null(MatchStats.Parse(@"{ ""codes"": [1] }"));
        Assert.Null(MatchStats.Parse("[]"));
    }
}
