// The one way the tests start the stand-in game: the companions given and the plug-in loaded
// through the stand-in loader, then a new world, ObjectDB and ZNetScene woken, and the local player
// beside a workbench. Everything after that goes through frames, as the game runs.
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

internal static class Game
{
    internal static StringWriter Log;

    internal static Player Start(bool server = true, bool objectDBFirst = true, params Type[] companions)
    {
        Log = new StringWriter();
        Console.SetOut(Log);
        Chainloader.Load(companions.Append(typeof(Runevault.Plugin)).ToArray());
        var (db, scene) = StandIn.NewWorld(server);
        foreach (GameObject go in objectDBFirst ? new[] { db.gameObject, scene.gameObject } : new[] { scene.gameObject, db.gameObject })
            go.SetActive(true);
        Object.Instantiate(StandIn.Prefab("piece_workbench"), new Vector3(0, 0, -3), Quaternion.identity);
        Player player = StandIn.SpawnPlayer(Vector3.zero);
        Engine.Frame();
        return player;
    }

    /// <summary>Spawns a prefab of the scene, as the game does for a placed or loaded object.</summary>
    internal static GameObject Spawn(string prefab, float x, float z = 0) =>
        Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), new Vector3(x, 0, z), Quaternion.identity);

    /// <summary>Runs frames for a second, past the 0.75 s in which links are rebuilt.</summary>
    internal static void Second() => Engine.Wait(1f);

    internal static ItemDrop.ItemData Item(string prefab, int stack = 1)
    {
        GameObject source = StandIn.Prefab(prefab);
        ItemDrop.ItemData item = source.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = source;
        item.m_stack = stack;
        return item;
    }
}
