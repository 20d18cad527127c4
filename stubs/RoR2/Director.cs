// Stand-in for Risk of Rain 2 (no registry serves it): only what AiqueOdio calls.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
namespace RoR2;
public class SpawnCard : ScriptableObject
{
    public static event Action<SpawnResult> onSpawnedServerGlobal;
    public GameObject prefab;
    public int directorCreditCost;
    public struct SpawnResult { public GameObject spawnedInstance; public DirectorSpawnRequest spawnRequest; public bool success; }
    public SpawnResult DoSpawn(Vector3 position, Quaternion rotation, DirectorSpawnRequest spawnRequest)
    {
        var r = new SpawnResult { spawnRequest = spawnRequest };
        if (prefab)
        {
            var g = r.spawnedInstance = Instantiate(prefab);
            g.transform.position = position; g.transform.rotation = rotation;
            NetworkServer.Spawn(g);
            r.success = true;
        }
        onSpawnedServerGlobal?.Invoke(r);
        return r;
    }
}
/// <summary>
/// Only the spawn cost and prefab come from the card. None of the placement flags declared here is
/// read by any code in this file, so they have no effect.
/// </summary>
public class InteractableSpawnCard : SpawnCard { public int maxSpawnsPerStage = -1; public bool skipSpawnWhenSacrificeArtifactEnabled, orientToFloor = true, slightlyRandomizeOrientation = true; }
public class UnlockableDef : ScriptableObject { }
public class DirectorCore { public enum MonsterSpawnDistance { Standard, Close, Far } }
public class DirectorCard
{
    public SpawnCard spawnCard;
    public int selectionWeight, minimumStageCompletions;
    public DirectorCore.MonsterSpawnDistance spawnDistance;
    public bool preventOverhead;
    public UnlockableDef requiredUnlockableDef, forbiddenUnlockableDef;
}
public class DirectorCardCategorySelection : ScriptableObject
{
    [Serializable] public struct Category { public string name; public DirectorCard[] cards; public float selectionWeight; }
    public Category[] categories = new Category[0];
}
public class DirectorPlacementRule
{
    public enum PlacementMode { Direct, Approximate, Random }
    public PlacementMode placementMode;
    public Vector3 position;
    public Quaternion rotation = Quaternion.identity;
}
public class DirectorSpawnRequest
{
    public SpawnCard spawnCard; public DirectorPlacementRule placementRule; public Xoroshiro128Plus rng;
    public DirectorSpawnRequest(SpawnCard spawnCard, DirectorPlacementRule placementRule, Xoroshiro128Plus rng) { this.spawnCard = spawnCard; this.placementRule = placementRule; this.rng = rng; }
}
public class SceneDirector : MonoBehaviour
{
    public static event Action<SceneDirector, DirectorCardCategorySelection> onGenerateInteractableCardSelection;
    public int interactableCredit = 200;
    // Host step: lets the handlers edit the selection, then spends the credit on weighted draws of affordable cards, spawned at random spots.
    public List<GameObject> PopulateScene(DirectorCardCategorySelection interactableCardSelection)
    {
        onGenerateInteractableCardSelection?.Invoke(this, interactableCardSelection);
        // Each chosen card is spawned straight at a random point on a flat 100 by 100 square
        // around the origin, at height zero and with identity rotation. The game's scene director
        // instead places interactables through DirectorCore and the stage's node graph.
        var rng = Run.instance.stageRng;
        var spawned = new List<GameObject>();
        for (int credit = interactableCredit; ;)
        {
            var cards = interactableCardSelection.categories.SelectMany(c => c.cards).Where(d => d.spawnCard && d.selectionWeight > 0
                && d.spawnCard.directorCreditCost <= credit && d.minimumStageCompletions <= Run.instance.stageClearCount).ToList();
            if (cards.Count == 0) return spawned;
            float roll = rng.nextNormalizedFloat * cards.Sum(d => d.selectionWeight);
            var card = cards.FirstOrDefault(d => (roll -= d.selectionWeight) < 0f) ?? cards[cards.Count - 1];
            credit -= Math.Max(1, card.spawnCard.directorCreditCost);
            var at = new Vector3(rng.nextNormalizedFloat * 100f - 50f, 0f, rng.nextNormalizedFloat * 100f - 50f);
            var r = card.spawnCard.DoSpawn(at, Quaternion.identity, new DirectorSpawnRequest(card.spawnCard, new DirectorPlacementRule { position = at }, rng));
            if (r.success) spawned.Add(r.spawnedInstance);
        }
    }
}
/// <summary>
/// This only holds the event. Nothing here watches for players, so the action fires only when some
/// other code invokes it, whereas the game's component invokes it when a player's body enters its
/// trigger.
/// </summary>
public class OnPlayerEnterEvent : MonoBehaviour { public UnityEvent action = new UnityEvent(); }
public class MealPrepController : NetworkBehaviour { }
public struct LayerIndex
{
    public static readonly LayerIndex world = new LayerIndex { intVal = 11 };
    public int intVal;
    public int mask => 1 << intVal;
}
