using System;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// Does the game's part: signs in, posts each score, lists the board and shows it.
/// Usage: LEADERBOARD SCORE...
/// </summary>
public class Program
{
    /// <summary>
    /// Steps a coroutine the way Unity runs one, until it ends.
    /// </summary>
    private static void Run(IEnumerator coroutine)
    {
        while (coroutine.MoveNext())
        {
        }
    }

    public static void Main(string[] args)
    {
        string leaderboard = args[0];
        LeaderboardManager.Init();

        for (int i = 1; i < args.Length; i++)
        {
            LeaderboardRequestResult<string> post = LeaderboardManager.PostScore(long.Parse(args[i]), args[i], leaderboard);
            Run(post.WaitForCompletion());
            if (post.HasSucceed())
            {
                Console.WriteLine("Posted " + args[i]);
            }
            else
            {
                Console.WriteLine("Posting " + args[i] + " failed: " + post.errorMessage);
            }
        }

        LeaderboardRequestResult<List<LeaderboardScore>> fetch = LeaderboardManager.RetrieveScores(false, leaderboard, LeaderboardTimeScope.AllTime, 1, 10);
        Run(fetch.WaitForCompletion());
        if (fetch.HasSucceed())
        {
            foreach (LeaderboardScore score in fetch.result)
            {
                Console.WriteLine(score.rank + " " + score.alias + " " + score.formattedValue);
            }
        }
        else
        {
            Console.WriteLine("Fetching scores failed: " + fetch.errorMessage);
        }

        LeaderboardManager.ShowLeaderboard(leaderboard, LeaderboardTimeScope.Week);
    }
}
