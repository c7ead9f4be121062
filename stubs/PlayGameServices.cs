// Stand-in for the Google Play Games plugin and the service behind it: the player named by the
// PLAYER_NAME environment variable signs in, and scores are kept in memory for the process. Each
// answer is raised on GPGManager before the call returns.
using System;
using System.Collections.Generic;
using System.Linq;

public enum GPGLeaderboardTimeScope
{
    Today,
    ThisWeek,
    AllTime
}

public class GPGScore
{
    public long value;
    public long rank;
    public string formattedScore;
    public string displayName;
}

public class GPGPlayerInfo
{
    public string name;
}

public static class GPGManager
{
    public static event Action<string> authenticationSucceededEvent;
    public static event Action<string> authenticationFailedEvent;
    public static event Action<string, Dictionary<string, object>> submitScoreSucceededEvent;
    public static event Action<string, string> submitScoreFailedEvent;
    public static event Action<List<GPGScore>> loadScoresSucceededEvent;
    public static event Action<string, string> loadScoresFailedEvent;

    internal static void RaiseAuthenticationSucceeded(string userId)
    {
        if (authenticationSucceededEvent != null)
        {
            authenticationSucceededEvent(userId);
        }
    }

    internal static void RaiseAuthenticationFailed(string error)
    {
        if (authenticationFailedEvent != null)
        {
            authenticationFailedEvent(error);
        }
    }

    internal static void RaiseSubmitScoreSucceeded(string leaderboardId)
    {
        if (submitScoreSucceededEvent != null)
        {
            submitScoreSucceededEvent(leaderboardId, new Dictionary<string, object>());
        }
    }

    internal static void RaiseSubmitScoreFailed(string leaderboardId, string error)
    {
        if (submitScoreFailedEvent != null)
        {
            submitScoreFailedEvent(leaderboardId, error);
        }
    }

    internal static void RaiseLoadScoresSucceeded(List<GPGScore> scores)
    {
        if (loadScoresSucceededEvent != null)
        {
            loadScoresSucceededEvent(scores);
        }
    }

    internal static void RaiseLoadScoresFailed(string leaderboardId, string error)
    {
        if (loadScoresFailedEvent != null)
        {
            loadScoresFailedEvent(leaderboardId, error);
        }
    }
}

public static class PlayGameServices
{
    private const string NotSignedIn = "Nobody is signed in";

    private static string player = null;
    private static Dictionary<string, List<GPGScore>> boards = new Dictionary<string, List<GPGScore>>();

    public static void authenticate()
    {
        player = Environment.GetEnvironmentVariable("PLAYER_NAME");
        if (string.IsNullOrEmpty(player))
        {
            player = null;
            GPGManager.RaiseAuthenticationFailed("PLAYER_NAME is not set");
            return;
        }
        GPGManager.RaiseAuthenticationSucceeded(player);
    }

    public static bool isSignedIn()
    {
        return player != null;
    }

    public static GPGPlayerInfo getLocalPlayerInfo()
    {
        GPGPlayerInfo info = new GPGPlayerInfo();
        info.name = player;
        return info;
    }

    /// <summary>
    /// Prints the board as text to standard output, where the real plugin opens the Play Games
    /// leaderboard screen; the time scope only appears in the heading.
    /// </summary>
    public static void showLeaderboard(string leaderboardId, GPGLeaderboardTimeScope timeScope)
    {
        if (!isSignedIn())
        {
            Console.WriteLine(NotSignedIn);
            return;
        }
        Console.WriteLine("Leaderboard " + leaderboardId + " (" + timeScope + ")");
        foreach (GPGScore score in RankedScores(leaderboardId))
        {
            Console.WriteLine(score.rank + " " + score.displayName + " " + score.formattedScore);
        }
    }

    public static void submitScore(string leaderboardId, long score)
    {
        if (!isSignedIn())
        {
            GPGManager.RaiseSubmitScoreFailed(leaderboardId, NotSignedIn);
            return;
        }
        if (!boards.ContainsKey(leaderboardId))
        {
            boards[leaderboardId] = new List<GPGScore>();
        }
        // Every submission is kept as its own entry, so one player can hold several ranks, while
        // the Play Games service keeps only a player's best score for each leaderboard and time
        // span.
        GPGScore kept = new GPGScore();
        kept.value = score;
        kept.formattedScore = score.ToString();
        kept.displayName = player;
        boards[leaderboardId].Add(kept);
        GPGManager.RaiseSubmitScoreSucceeded(leaderboardId);
    }

    /// <summary>
    /// The scope and both flags are ignored: every score the board holds is loaded.
    /// </summary>
    public static void loadScoresForLeaderboard(string leaderboardId, GPGLeaderboardTimeScope timeScope, bool friendsOnly, bool playerCentered)
    {
        if (!isSignedIn())
        {
            GPGManager.RaiseLoadScoresFailed(leaderboardId, NotSignedIn);
            return;
        }
        GPGManager.RaiseLoadScoresSucceeded(RankedScores(leaderboardId));
    }

    /// <summary>
    /// The board's scores, highest first, ranked from 1.
    /// </summary>
    private static List<GPGScore> RankedScores(string leaderboardId)
    {
        List<GPGScore> ranked = new List<GPGScore>();
        if (boards.ContainsKey(leaderboardId))
        {
            ranked = boards[leaderboardId].OrderByDescending(score => score.value).ToList();
        }
        for (int i = 0; i < ranked.Count; i++)
        {
            ranked[i].rank = i + 1;
        }
        return ranked;
    }
}
