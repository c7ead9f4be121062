/*
 * Wraps the Play Games plugin (PlayGameServices calls and GPGManager events) behind a static
 * leaderboard API that returns request objects callers can poll or yield on. Posting or loading
 * scores takes a shared busy flag, builds a handler, subscribes its methods to the plugin's
 * events, starts the plugin call and returns the handler's result. When the plugin raises success
 * or failure, the handler updates that result and calls an unregister method, which detaches the
 * handler and clears the flag. While one post or load is pending, another fails at once. An
 * optional converter turns plugin data, such as GPGScore lists, into LeaderboardScore objects.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;

public class LeaderboardManager
{
    /// <summary>
    /// Shared by every request. It is true while a post or load waits on a plugin event, so a
    /// second request cannot attach more handlers to the same events.
    /// </summary>
    private static bool busy = false;

    /// <summary>
    /// Tries to take the flag. It returns false and changes nothing if the flag is already set;
    /// otherwise it sets the flag and returns true.
    /// </summary>
    private static bool EnterBusy()
    {
        if (busy)
        {
            return false;
        }
        busy = true;
        return true;
    }

    public static void ExitBusy()
    {
        busy = false;
    }

    /// <summary>
    /// Coroutine that yields one frame at a time until the flag is clear, then sets the flag
    /// itself. The caller therefore leaves owning the flag and must release it with ExitBusy.
    /// </summary>
    public static IEnumerator WaitToBeIdle()
    {
        while (busy)
        {
            yield return null;
        }
        busy = true;
    }

    /// <summary>
    /// Always true; the plugin is not consulted.
    /// </summary>
    public static bool IsLeaderboardAvailable()
    {
        return true;
    }

    public static bool IsPlayerLoggedIn()
    {
        return PlayGameServices.isSignedIn();
    }

    public static void GameCenterLogout()
    {
    }    

    public static void ShowLeaderboard(string category, LeaderboardTimeScope scope)
    {
        PlayGameServices.showLeaderboard(category, ConvertToGooglePlayTimeScope(scope));
    }

    public static void Init()
    {
        Debug.Log("[LEADERBOARD] Authenticating user");
        // Handlers are added on every call, so calling Init twice logs each authentication result
        // twice.
        GPGManager.authenticationSucceededEvent += AuthenticationSucceeded;
        GPGManager.authenticationFailedEvent += AuthenticationFailed;
        PlayGameServices.authenticate();
    }

    static void AuthenticationSucceeded(string userId)
    {
        Debug.Log("[LEADERBOARD] Authentication Successfull. User id:" + userId);
    }

    static void AuthenticationFailed(string error)
    {
        Debug.Log("[LEADERBOARD] Authentication Failed. Error:" + error);
    }

    static public string GetLocalPlayerName()
    {
        return PlayGameServices.getLocalPlayerInfo().name;
    }

    /// <summary>
    /// True only when both aliases are equal, non-null and not the literal "Anonymous". For
    /// example, ("Anonymous", "Anonymous") gives false, so unnamed players never match.
    /// </summary>
    static public bool AreAliasesEqual(string alias1, string alias2)
    {
        return alias1 == alias2 && alias1 != null && alias1 != "Anonymous";
    }

    private static string StringStringConverter(string response)
    {
        return response;
    }

    /// <summary>
    /// Maps each plugin score to a LeaderboardScore, keeping the order. A null list yields an empty
    /// list rather than null.
    /// </summary>
    private static List<LeaderboardScore> GPGSScoreListConverter(List<GPGScore> response)
    {
        if (response == null)
        {
            return new List<LeaderboardScore>();
        }

        List<LeaderboardScore> convertedList = new List<LeaderboardScore>(response.Count);

        foreach (GPGScore score in response)
        {
            convertedList.Add(new LeaderboardScore(score));
        }

        return convertedList;
    }
    
    /// <summary>
    /// Returns a request that has already failed, so anything waiting on it finishes at once.
    /// </summary>
    static public LeaderboardRequestAction AskPlayerLogin()
    {
        return LeaderboardRequestAction.CreateFailedRequest("AskPlayerLogin not supported");
    }


    /// <summary>
    /// An empty name fails before the busy flag is taken; a null name passes this check. On success
    /// the result has no value, because no converter is given.
    /// </summary>
    static public LeaderboardRequestResult<string> PostScore(long score, string displayText, string leaderboardName)
    {
        if (leaderboardName == string.Empty)
        {
            return LeaderboardRequestResult<string>.CreateFailedRequest("No leaderboard to post to");
        }
        if (!EnterBusy())
        {
            return LeaderboardRequestResult<string>.CreateFailedRequest("LeaderboardManager is busy");
        }

        LeaderboardRequestHandlerSimple<string, string> handler = new LeaderboardRequestHandlerSimple<string, string>();

        // Subscribed before submitScore starts, so an event raised during that call is still
        // handled.
        GPGManager.submitScoreSucceededEvent += handler.OnScoreSubmitSucceeded;
        GPGManager.submitScoreFailedEvent += handler.OnFailed;

        // The callback passed here runs on success or failure and is what clears the busy flag.
        // Without it, every later request would report busy.
        LeaderboardRequestResult<string> requestResult = handler.Setup(null, PostScoreUnregisterCallbacks);

        // The score is scaled by ten before it is sent; for example, 42 is submitted as 420.
        long longScore = score * 10;
        Debug.Log("[LEADERBOARD] Submiting score of " + longScore + " for leaderboard " + leaderboardName);
        PlayGameServices.submitScore(leaderboardName, longScore);

        return requestResult;
    }

    /// <summary>
    /// Removes the same delegates PostScore added, then releases the busy flag. It runs from the
    /// handler once a submit event fires.
    /// </summary>
    private static void PostScoreUnregisterCallbacks(LeaderboardRequestHandlerSimple<string, string> handler)
    {
        GPGManager.submitScoreSucceededEvent -= handler.OnScoreSubmitSucceeded;
        GPGManager.submitScoreFailedEvent -= handler.OnFailed;
        ExitBusy();
    }

    /// <summary>
    /// Takes the busy flag, wires the load events to a handler that converts GPGScore lists, and
    /// starts the load. The result holds the converted list once the load succeeds.
    /// </summary>
    static public LeaderboardRequestResult<List<LeaderboardScore>> RetrieveScores(bool friendsOnly, string leaderboardName, LeaderboardTimeScope timeScope, int start, int end)
    {
        if (!EnterBusy())
        {
            return LeaderboardRequestResult<List<LeaderboardScore>>.CreateFailedRequest("LeaderboardManager is busy");
        }

        LeaderboardRequestHandlerSimple<List<LeaderboardScore>, List<GPGScore>> handler = new LeaderboardRequestHandlerSimple<List<LeaderboardScore>, List<GPGScore>>();

        GPGManager.loadScoresSucceededEvent += handler.OnSuccess;
        GPGManager.loadScoresFailedEvent += handler.OnFailed;

        LeaderboardRequestResult<List<LeaderboardScore>> result = handler.Setup(GPGSScoreListConverter, RetrieveScoresUnregisterCallbacks);

        PlayGameServices.loadScoresForLeaderboard(leaderboardName, ConvertToGooglePlayTimeScope(timeScope), friendsOnly, false);
       
        return result;
    }

    private static void RetrieveScoresUnregisterCallbacks(LeaderboardRequestHandlerSimple<List<LeaderboardScore>, List<GPGScore>> handler)
    {
        GPGManager.loadScoresSucceededEvent -= handler.OnSuccess;
        GPGManager.loadScoresFailedEvent -= handler.OnFailed;
        ExitBusy();
    }

    /// <summary>
    /// Week maps to ThisWeek and AllTime to AllTime. Today, and any other value, falls through to
    /// Today.
    /// </summary>
    private static GPGLeaderboardTimeScope ConvertToGooglePlayTimeScope(LeaderboardTimeScope timeScope)
    {
        if (timeScope == LeaderboardTimeScope.AllTime)
        {
            return GPGLeaderboardTimeScope.AllTime;
        }

        if (timeScope == LeaderboardTimeScope.Week)
        {
            return GPGLeaderboardTimeScope.ThisWeek;
        }

        return GPGLeaderboardTimeScope.Today;

    }
}


/// <summary>
/// Request with no payload, for actions that only succeed or fail.
/// </summary>
public class LeaderboardRequestAction : LeaderboardRequestBase
{
    static public LeaderboardRequestAction CreateFailedRequest(string error)
    {
        LeaderboardRequestAction result = new LeaderboardRequestAction();
        result.SetFailed(error);
        return result;
    }
}

/// <summary>
/// Value-less counterpart of LeaderboardRequestHandlerSimple. Setup creates the result, and either
/// event handler sets its state and then passes this handler to the finish callback.
/// </summary>
public class LeaderboardRequestActionHandler
{
    public LeaderboardRequestAction result = null;
    public LeaderboardRequestActionHandlerFinished finishedRequest = null;

    public LeaderboardRequestAction Setup(LeaderboardRequestActionHandlerFinished finishedCallback)
    {
        result = new LeaderboardRequestAction();
        finishedRequest = finishedCallback;
        return result;
    }

    /// <summary>
    /// Must follow Setup, because result is null before it.
    /// </summary>
    public void OnSuccess()
    {
        result.SetSucceed();

        if (finishedRequest != null)
        {
            finishedRequest(this);
        }
    }

    public void OnFailed(string error)
    {
        result.SetFailed(error);

        if (finishedRequest != null)
        {
            finishedRequest(this);
        }
    }

}

/// <summary>
/// The state starts Undefined and moves to Succeed or Failed through SetSucceed or SetFailed.
/// errorMessage stays empty unless a failure set it.
/// </summary>
public abstract class LeaderboardRequestBase
{
    private LeaderboardRequestState _requestState = LeaderboardRequestState.Undefined;
    private string _errorMessage = string.Empty;

    public LeaderboardRequestState requestState
    {
        get { return _requestState; }
        protected set { _requestState = value; }
    }
    
    public string errorMessage
    {
        get { return _errorMessage; }
        protected set { _errorMessage = value; }
    }

    /// <summary>
    /// Coroutine a caller can yield on. It returns on the first frame where the state is no longer
    /// Undefined, whether the request succeeded or failed.
    /// </summary>
    public IEnumerator WaitForCompletion()
    {
        while (requestState == LeaderboardRequestState.Undefined)
        {
            yield return null;
        }
    }

    public void SetSucceed()
    {
        _requestState = LeaderboardRequestState.Succeed;
    }

    public void SetFailed(string error)
    {
        _errorMessage = error;
        _requestState = LeaderboardRequestState.Failed;
    }

    public bool HasFinished()
    {
        return requestState == LeaderboardRequestState.Succeed || requestState == LeaderboardRequestState.Failed;
    }

    public bool HasSucceed()
    {
        return requestState == LeaderboardRequestState.Succeed;
    }

    
}

/// <summary>
/// Bridges one plugin request to a LeaderboardRequestResult: WrapperType is what callers see, and
/// PluginType is what the plugin event delivers. Setup must run before any event handler, since
/// each handler writes to result.
/// </summary>
public class LeaderboardRequestHandlerSimple<WrapperType, PluginType>
{
    public LeaderboardRequestResult<WrapperType> result = null;
    public Converter<WrapperType, PluginType> converterFunction = null;
    public LeaderboardRequestHandlerSimpleFinished<WrapperType, PluginType> finishedRequest = null;

    /// <summary>
    /// The converter may be null, in which case a success leaves the result's value at its default.
    /// </summary>
    public LeaderboardRequestResult<WrapperType> Setup(Converter<WrapperType,PluginType> converter, LeaderboardRequestHandlerSimpleFinished<WrapperType, PluginType> finishedCallback)
    {
        result = new LeaderboardRequestResult<WrapperType>();
        converterFunction = converter;
        finishedRequest = finishedCallback;
        return result;
    }

    public void OnBooleanResponse(bool response)
    {
        if(response)
        {
            OnSuccess(default(PluginType));
        }
        else
        {
            OnFailed(String.Empty, "OnBooleanResponse " + response.ToString());
        }

        if (finishedRequest != null)
        {
            finishedRequest(this);
        }
    }

    /// <summary>
    /// Converts the response before marking success, so a poller that sees Succeed already sees the
    /// value. The finish callback runs last.
    /// </summary>
    public void OnSuccess(PluginType response)
    {

        if (converterFunction != null)
        {
            result.SetResult(converterFunction(response));
        }

        result.SetSucceed();

        if (finishedRequest != null)
        {
            finishedRequest(this);
        }
    }

    /// <summary>
    /// leaderboardId is ignored; only the error text is kept.
    /// </summary>
    public void OnFailed(string leaderboardId, string error)
    {

        result.SetFailed(error);

        if (finishedRequest != null)
        {
            finishedRequest(this);
        }
    }

    /// <summary>
    /// Matches the plugin's submit-success event. The id and extra data are not kept, so the
    /// result's value stays at its default.
    /// </summary>
    public void OnScoreSubmitSucceeded(string leaderboardId, Dictionary<string, object> extraData)
    {
        result.SetSucceed();

        if (finishedRequest != null)
        {
            finishedRequest(this);
        }
    }
}

/// <summary>
/// Adds a typed value to the request state; the value is only filled in by a successful request
/// that has a converter.
/// </summary>
public class LeaderboardRequestResult<T> : LeaderboardRequestBase
{

    T _result;

    static public LeaderboardRequestResult<T> CreateFailedRequest(string error)
    {
        LeaderboardRequestResult<T> result = new LeaderboardRequestResult<T>();
        result.SetFailed(error);
        return result;
    }

    public T result 
    { 
        get { return _result; }
        protected set {_result = value;}
    }

    public void SetResult(T result)
    {
        _result = result;
    }
}

public class LeaderboardScore
{
    public string formattedValue;
    public int scoreValue;
    public int rank;
    public string alias;

    /// <summary>
    /// The plugin's value and rank are cast to int; the formatted text and display name are copied
    /// as given.
    /// </summary>
    public LeaderboardScore(GPGScore score)
    {
        scoreValue = (int)score.value;
        formattedValue = score.formattedScore;
        rank = (int)score.rank;
        alias = score.displayName;
    }

    public LeaderboardScore(int scoreValue, string formattedValue, int rank, string alias)
    {
        this.scoreValue = scoreValue;
        this.formattedValue = formattedValue;
        this.rank = rank;
        this.alias = alias;
    }
}

public enum LeaderboardTimeScope
{
    Today,
    Week,
    AllTime
}

public enum LeaderboardRequestState
{
    Undefined,
    Succeed,
    Failed
}

public delegate void LeaderboardRequestActionHandlerFinished(LeaderboardRequestActionHandler handler);

/// <summary>
/// Called by the handler when its request ends, so the owner can detach the handler's event
/// subscriptions.
/// </summary>
public delegate void LeaderboardRequestHandlerSimpleFinished<WrapperType, PluginType>(LeaderboardRequestHandlerSimple<WrapperType, PluginType> handler);

/// <summary>
/// Turns the plugin's response into the wrapper's result; declared here because System.Converter
/// takes its type arguments the other way round.
/// </summary>
public delegate WrapperType Converter<WrapperType, PluginType>(PluginType response);
