// The start: plays the loader's and the game's part for the plugin, and no more. Like the loader, it finds the
// [BepInPlugin] class in the plugin assembly, gives it its config file and logger, and calls Awake, Start,
// Update once a frame and OnDestroy. Like the game, it opens one world as the server, with its prefabs, a
// player, a sign and remote peers, and writes what the game would show to the console.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;

namespace Host
{
    public sealed class World
    {
        public const float FrameSeconds = 0.5f;
        public const string PlayerName = "Astrid";

        // Every name in the plugin's default pools, and a few more the game has.
        private static readonly string[] Creatures =
        {
            "Boar", "Neck", "Greyling", "Greydwarf", "Greydwarf_Shaman", "Skeleton", "Draugr", "Leech", "Blob",
            "Troll", "Wolf", "Deer",
        };
        private static readonly string[] Items =
        {
            "Wood", "Stone", "Flint", "Resin", "LeatherScraps", "DeerHide", "Coal", "CopperOre", "Copper", "Tin",
            "Bronze", "Iron", "Honey", "Club",
        };

        private readonly string _dir;
        private readonly bool _headless;
        private readonly Dictionary<string, ZNetPeer> _peers = new();
        private BaseUnityPlugin _plugin;
        private ZNet _znet;
        private Sign _sign;
        private Terminal _terminal;
        private long _nextUid = 100;

        public World(string dir, bool headless)
        {
            _dir = dir;
            _headless = headless;
        }

        public void Start()
        {
            Paths.ConfigPath = Path.Combine(_dir, "config");
            Application.isBatchMode = _headless;
            Time.unscaledTime = 0;
            LoadPlugin();
            OpenWorld();
        }

        private void LoadPlugin()
        {
            var assembly = Assembly.Load("BountyBoard");
            var type = assembly.GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
            _plugin = (BaseUnityPlugin)new GameObject("BepInEx_Manager").AddComponent(type);
            // Awake and Start run back to back here, before OpenWorld creates ZNet and the other
            // singletons; Unity would wait to call Start until just before the plugin's first
            // Update.
            Call("Awake");
            Call("Start");
        }

        private void Call(string method)
        {
            _plugin.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(_plugin, null);
        }

        private void OpenWorld()
        {
            Localization.instance = new Localization();
            ZNetScene.instance = new GameObject("_NetScene").AddComponent<ZNetScene>();
            foreach (var name in Creatures)
            {
                var go = new GameObject(name);
                go.AddComponent<Character>().m_name = "$enemy_" + name.ToLowerInvariant();
                ZNetScene.instance.m_prefabs.Add(go);
                Localization.instance.m_translations["enemy_" + name.ToLowerInvariant()] = name.Replace('_', ' ');
            }
            ObjectDB.instance = new GameObject("_GameMain").AddComponent<ObjectDB>();
            foreach (var name in Items.Append("Coins"))
            {
                var go = new GameObject(name);
                var shared = go.AddComponent<ItemDrop>().m_itemData.m_shared;
                shared.m_name = "$item_" + name.ToLowerInvariant();
                shared.m_maxStackSize = name == "Coins" ? 999 : name == "Club" ? 1 : 50;
                ObjectDB.instance.m_items.Add(go);
                // "LeatherScraps" reads "Leather Scraps".
                Localization.instance.m_translations["item_" + name.ToLowerInvariant()] =
                    string.Concat(name.Select((c, i) => i > 0 && char.IsUpper(c) ? " " + c : c.ToString()));
            }
            MessageHud.instance = new GameObject("Hud").AddComponent<MessageHud>();
            EnvMan.instance = new GameObject("_EnvMan").AddComponent<EnvMan>();
            _terminal = new GameObject("Console").AddComponent<Terminal>();
            _znet = new GameObject("_NetworkManager").AddComponent<ZNet>();
            _znet.m_worldName = "Meadows";
            _znet.Awake();
            if (!_headless)
            {
                var player = new GameObject("Player(Clone)").AddComponent<Player>();
                player.m_playerName = PlayerName;
                Player.m_localPlayer = player;
            }
            _sign = new GameObject("sign(Clone)").AddComponent<Sign>();
            _sign.m_text = "[bounty]";
            Console.WriteLine($"[host] World {_znet.GetWorldName()} is open as the server{(_headless ? " (headless)" : ", player " + PlayerName)}.");
        }

        // Runs one action. False once the world has quit.
        public bool Run(string line)
        {
            var args = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (args.Length == 0) return true;
            try
            {
                switch (args[0])
                {
                    case "frames": Frames(Number(args, 1, 1)); break;
                    case "day": EnvMan.instance.m_day = Number(args, 1, EnvMan.instance.m_day + 1); Console.WriteLine($"[world] Day {EnvMan.instance.m_day}."); break;
                    case "give": Give(args[1], Number(args, 2, 1)); break;
                    case "equip": Equip(args[1]); break;
                    case "inv": Inventory(); break;
                    case "sign": ShowSign(); break;
                    case "text": _sign.m_text = line.Trim().Substring(4).Trim(); Console.WriteLine($"[world] The sign says \"{_sign.m_text}\"."); break;
                    case "use": Use(args[1]); break;
                    case "kill": Kill(args[1], args.Skip(2).ToList()); break;
                    case "join": Join(args[1], args.Length > 2 && args[2] == "vanilla"); break;
                    case "leave": Leave(args[1]); break;
                    case "set": Set(args[1], args[2], string.Join(" ", args.Skip(3))); break;
                    case "console": _terminal.TryRunCommand(line.Trim().Substring(7).Trim()); break;
                    case "quit": Quit(); return false;
                    default: Console.WriteLine($"[host] Unknown action {args[0]}."); break;
                }
            }
            catch (IndexOutOfRangeException) { Console.WriteLine($"[host] {args[0]} needs more words."); }
            catch (Exception e) when (e is FormatException || e is OverflowException) { Console.WriteLine($"[host] {args[0]} needs a whole number."); }
            return true;
        }

        private static int Number(string[] args, int index, int fallback) => args.Length > index ? int.Parse(args[index]) : fallback;

        private void Frames(int count)
        {
            for (var i = 0; i < count; i++)
            {
                // Time advances by a fixed half second per frame, and only here, unlike Unity,
                // where unscaledTime follows the real clock and scripts cannot set it.
                Time.unscaledTime += FrameSeconds;
                Call("Update");
            }
        }

        private Player LocalPlayer()
        {
            if (Player.m_localPlayer == null) Console.WriteLine("[host] There is no local player (headless).");
            return Player.m_localPlayer;
        }

        private ItemDrop.ItemData FirstStack(string item)
            => LocalPlayer()?.GetInventory().GetAllItems().FirstOrDefault(i => string.Equals(i.m_dropPrefab.name, item, StringComparison.OrdinalIgnoreCase));

        private void Give(string item, int amount)
        {
            var player = LocalPlayer();
            if (player == null) return;
            var prefab = ObjectDB.instance.GetItemPrefab(item);
            if (prefab == null) Console.WriteLine($"[host] The game has no item {item}.");
            else if (!player.GetInventory().AddItem(prefab, amount)) Console.WriteLine($"[world] {amount} {item} do not fit.");
            else Console.WriteLine($"[world] {PlayerName} got {amount} {item}.");
        }

        private void Equip(string item)
        {
            var stack = FirstStack(item);
            if (stack == null) { Console.WriteLine($"[host] No {item} in the inventory."); return; }
            stack.m_equipped = true;
            Console.WriteLine($"[world] {PlayerName} equips {item}.");
        }

        private void Inventory()
        {
            var items = LocalPlayer()?.GetInventory().GetAllItems();
            if (items == null) return;
            Console.WriteLine("[inv] " + (items.Count == 0 ? "empty" :
                string.Join(", ", items.Select(i => $"{i.m_dropPrefab.name} x{i.m_stack}{(i.m_equipped ? " (equipped)" : "")}"))));
        }

        private void ShowSign()
        {
            _sign.UpdateText();
            Console.WriteLine("[sign] " + _sign.m_currentText.Replace("\n", "\n[sign] "));
            Console.WriteLine("[hover] " + _sign.GetHoverText().Replace("\n", "\n[hover] "));
        }

        private void Use(string item)
        {
            var stack = FirstStack(item);
            if (stack == null) { Console.WriteLine($"[host] No {item} in the inventory."); return; }
            if (!_sign.UseItem(Player.m_localPlayer, stack)) Console.WriteLine("[world] Nothing happens.");
        }

        // A creature owned here is hit by the players (default the local player) and dies.
        private void Kill(string prefabName, List<string> rest)
        {
            var prefab = ZNetScene.instance.GetPrefab(prefabName);
            if (prefab?.GetComponent<Character>() == null) { Console.WriteLine($"[host] The game has no creature {prefabName}."); return; }
            var go = new GameObject(prefab.name + "(Clone)");
            var creature = go.AddComponent<Character>();
            creature.m_name = prefab.GetComponent<Character>().m_name;
            creature.m_nview = go.AddComponent<ZNetView>();
            creature.m_nview.m_zdo = new ZDO();
            creature.m_tamed = rest.Remove("tamed");
            if (rest.Count == 0 && Player.m_localPlayer != null) rest.Add(Player.m_localPlayer.GetPlayerName());
            foreach (var attacker in rest) creature.Damage(attacker);
            creature.OnDeath();
        }

        // A remote peer runs the same plugin: it answers the first message on its connection with the same
        // message, then sends its peer info. A vanilla peer only sends its peer info.
        private void Join(string name, bool vanilla)
        {
            if (_peers.ContainsKey(name)) { Console.WriteLine($"[host] {name} is already here."); return; }
            var rpc = new ZRpc();
            var peer = new ZNetPeer(rpc, _nextUid++, false);
            (string Method, ZPackage Pkg) first = default;
            rpc.m_send = (method, pkg) =>
            {
                if (first.Method == null) first = (method, pkg);
                Print(name, method, pkg);
            };
            _peers[name] = peer;
            Console.WriteLine($"[host] {name} connects as peer {peer.m_uid}{(vanilla ? " without the plugin" : "")}.");
            _znet.OnNewConnection(peer);
            if (!vanilla && first.Method != null) rpc.HandlePackage(first.Method, new ZPackage(first.Pkg.GetArray()));
            var info = new ZPackage();
            info.Write(name);
            rpc.HandlePackage("PeerInfo", info);
            if (!_znet.GetPeers().Contains(peer)) _peers.Remove(name);
        }

        private static void Print(string name, string method, ZPackage pkg)
        {
            if (method == "RoutedRPC")
            {
                var routed = new ZPackage(pkg.GetArray());
                method = routed.ReadString();
                Console.WriteLine($"[net] -> {name}: {method} ({routed.ReadInt()} bytes)");
            }
            else Console.WriteLine($"[net] -> {name}: {method} ({pkg.Size()} bytes)");
        }

        private void Leave(string name)
        {
            if (!_peers.Remove(name, out var peer)) { Console.WriteLine($"[host] {name} is not here."); return; }
            _znet.Disconnect(peer);
        }

        // A live change, as an in-game settings menu makes it.
        private void Set(string section, string key, string value)
        {
            var entry = _plugin.Config[section, key];
            if (entry == null) { Console.WriteLine($"[host] No setting {section}.{key}."); return; }
            entry.SetSerializedValue(value);
            Console.WriteLine($"[config] {section}.{key} = {entry.GetSerializedValue()}");
        }

        public void Quit()
        {
            // OnDestroy is invoked directly and the plugin's GameObject stays in place, unlike
            // Unity, which calls OnDestroy while destroying the object.
            Call("OnDestroy");
            _znet.OnDestroy();
            Player.m_localPlayer = null;
            Console.WriteLine("[host] The world is closed.");
        }
    }
}
