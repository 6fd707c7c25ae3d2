// Stand-in for the game's world: objects, creatures, players, items, signs, the HUD and the console. Only the
// members this project calls, plus what the host needs to play the game's part. What the game would show on
// screen is written to the console. The methods that patches target are kept out of inlining.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class ZDOMan
{
    public static long s_sessionID = 1;
    public static long GetSessionID() => s_sessionID;
}

public struct ZDOID
{
    public long UserID;
    public uint ID;

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }
}

public class ZDO
{
    private static uint s_nextID = 1;
    private readonly Dictionary<string, bool> _bools = new();
    public ZDOID m_uid = new ZDOID(ZDOMan.GetSessionID(), s_nextID++);
    public long m_owner = ZDOMan.GetSessionID();

    public bool GetBool(string name) => _bools.TryGetValue(name, out var value) && value;
    public void Set(string name, bool value) => _bools[name] = value;
}

public static class ZDOVars
{
    public static readonly string s_attackers = "attacker_";
}

public class ZNetView : MonoBehaviour
{
    public ZDO m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.m_owner == ZDOMan.GetSessionID();
    public ZDO GetZDO() => m_zdo;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new();

    public GameObject GetPrefab(string name) => m_prefabs.Find(p => p.name == name);
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new();

    public GameObject GetItemPrefab(string name) => m_items.Find(p => p.name == name);
}

public static class Utils
{
    // A spawned object is named after its prefab, with " (Clone)" or "(Clone)" behind.
    public static string GetPrefabName(GameObject go)
    {
        var name = go.name;
        var clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone < 0 ? name : name.Substring(0, clone).TrimEnd();
    }
}

public static class Game
{
    public static int m_worldLevel;
}

public class Character : MonoBehaviour
{
    public string m_name;
    public ZNetView m_nview;
    public bool m_tamed;

    public virtual bool IsPlayer() => false;
    public bool IsTamed() => m_tamed;

    // A hit from a player marks that player as an attacker on the creature's ZDO.
    public void Damage(string attacker) => m_nview.GetZDO().Set(ZDOVars.s_attackers + attacker, true);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath() => Console.WriteLine($"[world] {gameObject.name} died.");
}

public class Humanoid : Character { }

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public string m_playerName = "Player";
    public Inventory m_inventory = new Inventory(8, 4);

    public override bool IsPlayer() => true;
    public string GetPlayerName() => m_playerName;
    public Inventory GetInventory() => m_inventory;
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class SharedData
    {
        public string m_name;
        public int m_maxStackSize = 1;
    }

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public int m_stack = 1;
        public bool m_equipped;
        public int m_worldLevel;

        public ItemData Clone() => (ItemData)MemberwiseClone();
    }

    // Spawns the items on the ground.
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        var go = new GameObject(item.m_dropPrefab.name + "(Clone)");
        go.transform.position = position;
        go.transform.rotation = rotation;
        var drop = go.AddComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        Console.WriteLine($"[world] {amount} {Utils.GetPrefabName(go)} dropped at {position}.");
        return drop;
    }
}

// A fixed number of slots, each holding one stack of up to the item's max stack size.
public class Inventory
{
    private readonly List<ItemDrop.ItemData> _items = new();
    private readonly int _slots;

    public Inventory(int width, int height) { _slots = width * height; }

    public List<ItemDrop.ItemData> GetAllItems() => _items;
    public bool ContainsItem(ItemDrop.ItemData item) => _items.Contains(item);

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!_items.Contains(item) || amount < 1 || item.m_stack < amount) return false;
        item.m_stack -= amount;
        if (item.m_stack == 0) _items.Remove(item);
        return true;
    }

    public bool CanAddItem(GameObject prefab, int amount) => amount <= Room(prefab);

    public bool AddItem(GameObject prefab, int amount)
    {
        if (amount < 1 || !CanAddItem(prefab, amount)) return false;
        var shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
        foreach (var item in _items)
        {
            if (item.m_dropPrefab != prefab) continue;
            var add = Math.Min(amount, shared.m_maxStackSize - item.m_stack);
            if (add <= 0) continue;
            item.m_stack += add;
            amount -= add;
        }
        while (amount > 0)
        {
            var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = Math.Min(amount, shared.m_maxStackSize);
            amount -= item.m_stack;
            _items.Add(item);
        }
        return true;
    }

    private int Room(GameObject prefab)
    {
        var drop = prefab?.GetComponent<ItemDrop>();
        if (drop == null) return 0;
        var max = Math.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
        var room = (_slots - _items.Count) * max;
        foreach (var item in _items)
            if (item.m_dropPrefab == prefab) room += Math.Max(0, max - item.m_stack);
        return room;
    }
}

// Turns $tokens into the words of the chosen language.
public class Localization
{
    public static Localization instance;
    public Dictionary<string, string> m_translations = new();

    public string Localize(string text)
    {
        var words = text.Split(' ');
        for (var i = 0; i < words.Length; i++)
            if (words[i].StartsWith("$") && m_translations.TryGetValue(words[i].Substring(1), out var word)) words[i] = word;
        return string.Join(" ", words);
    }
}

public class MessageHud : MonoBehaviour
{
    public static MessageHud instance;

    public enum MessageType { TopLeft = 1, Center = 2 }

    public void ShowMessage(MessageType type, string text) => Console.WriteLine($"[hud {type}] {text}");
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public int m_day = 1;

    /// <summary>
    /// Returns a field set by the host; the game works out the day from its world time.
    /// </summary>
    public int GetCurrentDay() => m_day;
}

// A sign: the text it stores, the text it shows, and a hover text.
public class Sign : MonoBehaviour
{
    public string m_text = "";
    public string m_currentText = "";

    public string GetText() => m_text;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateText() => m_currentText = GetText();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => "\"" + GetText() + "\"\n[E] Write";

    // A plain sign takes no items.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

// The in-game console: commands registered by name, run from a typed line.
public class Terminal : MonoBehaviour
{
    private static readonly Dictionary<string, ConsoleCommand> s_commands = new();

    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public string[] Args;
        public Terminal Context;
        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public ConsoleEvent Action;

        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            Command = command;
            Description = description;
            Action = action;
            s_commands[command.ToLowerInvariant()] = this;
        }
    }

    public void AddString(string text) => Console.WriteLine("[console] " + text);

    public void TryRunCommand(string text)
    {
        var args = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (args.Length == 0) return;
        if (!s_commands.TryGetValue(args[0].ToLowerInvariant(), out var command)) { AddString("Unknown command " + args[0]); return; }
        try { command.Action(new ConsoleEventArgs { Args = args, Context = this }); }
        catch (Exception e) { AddString("Error: " + e.Message); }
    }
}
