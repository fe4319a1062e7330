// Stand-in for the game's Assembly-CSharp: levels, their spawn lists, enemy types and enemy AI.
// Only the members the plugin uses.
using System.Collections.Generic;
using Dawn.Interfaces;
using Unity.Netcode;
using UnityEngine;

public class SelectableLevel : ScriptableObject
{
    public List<SpawnableEnemyWithRarity> Enemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> OutsideEnemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> DaytimeEnemies = new List<SpawnableEnemyWithRarity>();
    public LevelWeatherType currentWeather = LevelWeatherType.None;
    public bool planetHasTime = true;
    public bool spawnEnemiesAndScrap = true;
    public int moldSpreadIterations;
    public int moldStartPosition;
}

public class SpawnableEnemyWithRarity
{
    public EnemyType enemyType;
}

/// <summary>Implements IDawnObject as DawnLib's preloader makes the game's type do.</summary>
public class EnemyType : ScriptableObject, IDawnObject
{
    public string enemyName;
    public GameObject enemyPrefab;
    public int numberSpawned;

    public object DawnInfo { get; set; }
}

public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public UnityEngine.AI.NavMeshAgent agent;
    public bool isEnemyDead;
    public int currentBehaviourStateIndex;
    public bool moveTowardsDestination = true;

    public void SwitchToBehaviourClientRpc(int stateIndex)
    {
        currentBehaviourStateIndex = stateIndex;
    }
}
