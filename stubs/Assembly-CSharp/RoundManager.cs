// Stand-in for the game's Assembly-CSharp: RoundManager and TimeOfDay.
// Only the members the plugin uses; patched methods are NoInlining so a patch is never bypassed.
using System.Collections;
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; private set; }

    public SelectableLevel currentLevel;
    public Component dungeonGenerator;
    public bool dungeonCompletedGenerating;
    /// <summary>The facility power as SwitchPower last set it.</summary>
    public bool powerOn = true;

    private void Awake()
    {
        Instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateNewLevelClientRpc(int randomSeed, int levelID, int moldIterations = 0, int moldStartPosition = 0, int[] syncDestroyedMold = null)
    {
        // Unlike a generated ClientRpc, this stub does not send on the None stage. Called outside
        // an execute stage, it just returns, where the game's server-side call would send the RPC
        // to clients.
        if (__rpc_exec_stage != __RpcExecStage.Client) return;
        StartOfRound.Instance.randomMapSeed = randomSeed;
        currentLevel = StartOfRound.Instance.levels[levelID];
        dungeonCompletedGenerating = false;
        StartCoroutine(GenerateDungeon());
        SetToCurrentLevelWeather();
    }

    /// <summary>The dungeon takes one frame to generate.</summary>
    private IEnumerator GenerateDungeon()
    {
        yield return null;
        dungeonCompletedGenerating = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetToCurrentLevelWeather()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadNewLevel(int randomSeed, SelectableLevel newLevel)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BeginEnemySpawning()
    {
    }

    public void SwitchPower(bool on)
    {
        powerOn = on;
    }
}

public class TimeOfDay : NetworkBehaviour
{
    public static TimeOfDay Instance { get; private set; }

    public float currentDayTime;
    public float globalTime;
    public bool currentDayTimeStarted;
    public bool movingGlobalTimeForward;
    public WeatherEffect[] effects;

    private void Awake()
    {
        Instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
    }
}

public class WeatherEffect
{
    public bool effectEnabled;
    public GameObject effectPermanentObject;
}

public enum LevelWeatherType
{
    None = -1
}
