using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Xunit;

// The manager and the stand-ins keep static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class LeaderboardManagerTests
{
    /// <summary>
    /// Runs the action with Console.Out swapped for a StringWriter and returns what it wrote; the
    /// finally restores the writer even when the action throws, so later tests do not print into a
    /// dead buffer.
    /// </summary>
    private static string Capture(Action action)
    {
        TextWriter original = Console.Out;
        StringWriter output = new StringWriter();
        Console.SetOut(output);
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(original);
        }
        return output.ToString();
    }

    /// <summary>
    /// Signs in through the plugin, so that only the sign-in test calls Init and its first call
    /// shows whether Init listens before it authenticates.
    /// </summary>
    private static void SignIn(string playerName)
    {
        // An empty name makes authenticate fail and clear the player, so SignIn("") is how these
        // tests sign out.
        Environment.SetEnvironmentVariable("PLAYER_NAME", playerName);
        PlayGameServices.authenticate();
    }

    [Fact]
    public void InitSignsInThePlayerNamedBySettingAndLogsTheOutcome()
    {
        Environment.SetEnvironmentVariable("PLAYER_NAME", "Ann");
        string log = Capture(LeaderboardManager.Init);
        Assert.Contains("[LEADERBOARD] Authentication Successfull. User id:Ann", log);
        Assert.True(LeaderboardManager.IsPlayerLoggedIn());
        Assert.Equal("Ann", LeaderboardManager.GetLocalPlayerName());

        // A second Init with an empty name checks that a failed sign-in is logged and leaves the
        // manager reporting nobody logged in, even right after a success.
        Environment.SetEnvironmentVariable("PLAYER_NAME", "");
        log = Capture(LeaderboardManager.Init);
        Assert.Contains("[LEADERBOARD] Authentication Failed. Error:", log);
        Assert.False(LeaderboardManager.IsPlayerLoggedIn());
    }

    [Fact]
    public void PostScoreSubmitsTenTimesTheScore()
    {
        SignIn("Ann");
        LeaderboardRequestResult<string> post = LeaderboardManager.PostScore(42, "42", "post-board");
        Assert.True(post.HasSucceed());
        // A successful post carries no result value; only its state is checked.
        Assert.Null(post.result);

        LeaderboardRequestResult<List<LeaderboardScore>> fetch = LeaderboardManager.RetrieveScores(false, "post-board", LeaderboardTimeScope.AllTime, 1, 10);
        // Posting 42 leaves a stored value of 420, which is what the single retrieved entry
        // reports.
        Assert.Equal(420, Assert.Single(fetch.result).scoreValue);
    }

    [Fact]
    public void PostScoreFailsWithoutBoardOrPlayerAndFreesTheManager()
    {
        SignIn("Ann");
        // An empty board id fails before anything reaches the plugin, with the manager's own
        // message.
        LeaderboardRequestResult<string> post = LeaderboardManager.PostScore(42, "42", "");
        Assert.Equal(LeaderboardRequestState.Failed, post.requestState);
        Assert.Equal("No leaderboard to post to", post.errorMessage);

        SignIn("");
        post = LeaderboardManager.PostScore(42, "42", "signed-out-board");
        Assert.Equal(LeaderboardRequestState.Failed, post.requestState);
        Assert.Equal("Nobody is signed in", post.errorMessage);

        SignIn("Ann");
        // The final post on the same board succeeds, showing that both failures released the
        // manager instead of leaving it busy.
        Assert.True(LeaderboardManager.PostScore(42, "42", "signed-out-board").HasSucceed());
    }

    [Fact]
    public void RetrieveScoresListsTheBoardHighestFirst()
    {
        SignIn("Ann");
        LeaderboardManager.PostScore(17, "17", "fetch-board");
        SignIn("Bob");
        LeaderboardManager.PostScore(42, "42", "fetch-board");

        LeaderboardRequestResult<List<LeaderboardScore>> fetch = LeaderboardManager.RetrieveScores(false, "fetch-board", LeaderboardTimeScope.Week, 1, 10);
        Assert.True(fetch.HasSucceed());
        Assert.Collection(fetch.result,
            score => Assert.Equal((1, "Bob", 420, "420"), (score.rank, score.alias, score.scoreValue, score.formattedValue)),
            score => Assert.Equal((2, "Ann", 170, "170"), (score.rank, score.alias, score.scoreValue, score.formattedValue)));

        SignIn("");
        fetch = LeaderboardManager.RetrieveScores(false, "fetch-board", LeaderboardTimeScope.Week, 1, 10);
        Assert.Equal(LeaderboardRequestState.Failed, fetch.requestState);
        Assert.Equal("Nobody is signed in", fetch.errorMessage);
    }

    [Fact]
    public void WaitToBeIdleKeepsTheManagerBusyUntilExitBusy()
    {
        SignIn("Ann");
        IEnumerator wait = LeaderboardManager.WaitToBeIdle();
        // Runs WaitToBeIdle to completion; the test expects the manager to be left busy
        // afterwards, so both request kinds are refused until ExitBusy.
        while (wait.MoveNext())
        {
        }
        try
        {
            Assert.Equal("LeaderboardManager is busy", LeaderboardManager.PostScore(1, "1", "busy-board").errorMessage);
            Assert.Equal("LeaderboardManager is busy", LeaderboardManager.RetrieveScores(false, "busy-board", LeaderboardTimeScope.AllTime, 1, 10).errorMessage);
        }
        finally
        {
            // ExitBusy sits in finally so that a failed assertion cannot leave the shared manager
            // busy for the tests that follow.
            LeaderboardManager.ExitBusy();
        }
        Assert.True(LeaderboardManager.PostScore(1, "1", "busy-board").HasSucceed());
    }

    [Theory]
    [InlineData(LeaderboardTimeScope.Week, "(ThisWeek)")]
    [InlineData(LeaderboardTimeScope.AllTime, "(AllTime)")]
    [InlineData(LeaderboardTimeScope.Today, "(Today)")]
    public void ShowLeaderboardConvertsTheScope(LeaderboardTimeScope scope, string pluginScope)
    {
        SignIn("Ann");
        string shown = Capture(() => LeaderboardManager.ShowLeaderboard("show-board", scope));
        Assert.Contains("show-board " + pluginScope, shown);
    }

    [Fact]
    public void AskPlayerLoginHasAlreadyFailed()
    {
        // No sign-in is needed; the request comes back already failed, and its WaitForCompletion
        // yields nothing.
        LeaderboardRequestAction request = LeaderboardManager.AskPlayerLogin();
        Assert.Equal(LeaderboardRequestState.Failed, request.requestState);
        Assert.Equal("AskPlayerLogin not supported", request.errorMessage);
        Assert.False(request.WaitForCompletion().MoveNext());
    }

    [Fact]
    public void AliasesAreEqualOnlyWhenNamedAndNotAnonymous()
    {
        // Two null aliases and two "Anonymous" aliases both count as unequal, so only two matching
        // real names compare equal.
        Assert.True(LeaderboardManager.AreAliasesEqual("Ann", "Ann"));
        Assert.False(LeaderboardManager.AreAliasesEqual("Ann", "Bob"));
        Assert.False(LeaderboardManager.AreAliasesEqual(null, null));
        Assert.False(LeaderboardManager.AreAliasesEqual("Anonymous", "Anonymous"));
    }

    [Fact]
    public void ActionHandlerSetsTheRequestAndReportsItsEnd()
    {
        List<LeaderboardRequestActionHandler> finished = new List<LeaderboardRequestActionHandler>();
        LeaderboardRequestActionHandler handler = new LeaderboardRequestActionHandler();

        // The same handler is set up twice; each Setup returns the request it will complete, and
        // each end adds the handler to the list once, giving two entries.
        LeaderboardRequestAction request = handler.Setup(finished.Add);
        handler.OnSuccess();
        Assert.True(request.HasSucceed());

        request = handler.Setup(finished.Add);
        handler.OnFailed("lost");
        Assert.Equal(LeaderboardRequestState.Failed, request.requestState);
        Assert.Equal("lost", request.errorMessage);
        Assert.Equal(new[] { handler, handler }, finished);
    }

    [Fact]
    public void BooleanResponseSetsTheRequestAndReportsItsEnd()
    {
        List<LeaderboardRequestHandlerSimple<string, string>> finished = new List<LeaderboardRequestHandlerSimple<string, string>>();
        LeaderboardRequestHandlerSimple<string, string> handler = new LeaderboardRequestHandlerSimple<string, string>();

        // The converter turns the boolean response into the request's result; on a false response
        // the request fails with a fixed message and the handler is still reported as finished.
        LeaderboardRequestResult<string> request = handler.Setup(response => "converted", finished.Add);
        handler.OnBooleanResponse(true);
        Assert.True(request.HasSucceed());
        Assert.Equal("converted", request.result);
        Assert.Contains(handler, finished);

        finished.Clear();
        request = handler.Setup(null, finished.Add);
        handler.OnBooleanResponse(false);
        Assert.Equal(LeaderboardRequestState.Failed, request.requestState);
        Assert.Equal("OnBooleanResponse False", request.errorMessage);
        Assert.Contains(handler, finished);
    }
}
