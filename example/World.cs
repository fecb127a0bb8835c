using System;
using System.Collections.Generic;
using System.Linq;
using GorilaChestMod;
using UnityEngine;
using ValheimHopper.Logic;
using VikingsVillage;

namespace LockedCargo.Example
{
    /// <summary>
    /// The host's part, as ../shared/design.md sets it out: loads the plug-ins as BepInEx would, builds a
    /// small world around this client and runs one typed command at a time, each followed by a frame.
    /// </summary>
    public sealed class World : IDisposable
    {
        /// <summary>
        /// ZNetView.Awake gives each new ZDO the owner ZNet.GetUID(), which is this value, so RPCs
        /// on the ship's view pass IsOwner and run here.
        /// </summary>
        private const long ClientUid = 1000L;
        public const long ServerUid = 1L;

        private readonly GameObject m_game = new GameObject("Game");
        private readonly GameObject m_plugins = new GameObject("BepInEx_Manager");
        private readonly Dictionary<string, Player> m_players = new Dictionary<string, Player>();
        private readonly Dictionary<string, long> m_sessions = new Dictionary<string, long>();
        /// <summary>
        /// Holds only the newest ship's hull, chest, helm, ladder and bed; a name not in it makes
        /// Part throw KeyNotFoundException.
        /// </summary>
        private readonly Dictionary<string, GameObject> m_parts = new Dictionary<string, GameObject>();
        private readonly PrivateArea m_guardStone;
        private readonly Hud m_hud;
        private readonly Smelter m_kiln;
        private readonly VillagerAI m_villager;
        private int m_berths;

        public World()
        {
            ZNet net = Add("ZNet", default).AddComponent<ZNet>();
            net.m_uid = ClientUid;
            net.m_serverPeer = new ZNetPeer { m_uid = ServerUid };
            // Admin checks compare lowercase user ids, the same ones "as" writes to m_localUserID,
            // so only carol counts as admin.
            net.m_adminList.Add("carol");
            ZRoutedRpc.instance = new ZRoutedRpc(ServerUid);
            Add("ZNetScene", default).AddComponent<ZNetScene>();
            Add("InventoryGui", default).AddComponent<InventoryGui>();
            Add("GameCamera", default).AddComponent<GameCamera>();
            m_hud = Add("Hud", default).AddComponent<Hud>();

            // With no ZNetView, PrivateArea.Awake leaves this prefab out of m_allAreas, so it
            // guards nothing; PlaceWard borrows its flash effect.
            m_guardStone = Add("guard_stone", default).AddComponent<PrivateArea>();
            m_guardStone.m_flashEffect.m_effectPrefabs = new[] { "vfx_guardstone_flash" };
            ZNetScene.instance.m_prefabs.Add(m_guardStone.gameObject);

            foreach (string name in new[] { "alice", "bob", "carol" })
            {
                // Count is read before the player is stored: alice gets session 2001 and id 101,
                // bob 2002 and 102, carol 2003 and 103.
                long session = 2001L + m_players.Count;
                string shown = char.ToUpperInvariant(name[0]) + name.Substring(1);
                Player player = Add(shown, default).AddComponent<Player>();
                player.m_playerID = 101L + m_players.Count;
                player.m_playerName = shown;
                // The character ZDO is owned by the player's session and carries the player id,
                // and the session list points to it through m_characterID.
                ZDO character = ZDOMan.instance.CreateNewZDO(session);
                character.Set(ZDOVars.s_playerID, player.m_playerID);
                net.m_players.Add(new ZNet.PlayerInfo
                {
                    m_name = player.m_playerName,
                    m_characterID = character.m_uid,
                    m_userInfo = new ZNet.UserInfo { m_id = name },
                });
                m_players[name] = player;
                m_sessions[name] = session;
            }

            // BepInEx loads the ward mod before this plug-in, which depends on it softly.
            m_plugins.AddComponent<ProtectiveWards.ProtectiveWards>();
            m_plugins.AddComponent<LockedCargoPlugin>();

            // ZNetView goes on before Container, whose Awake registers its RPCs on a view found in
            // its parents.
            GameObject shoreChest = Add("Shore chest", new Vector3(3f, 0f, -9f));
            shoreChest.AddComponent<ZNetView>();
            shoreChest.AddComponent<Container>().m_name = "Shore chest";
            shoreChest.AddComponent<Collider>();
            m_kiln = Add("Kiln", new Vector3(0f, 0f, -6f)).AddComponent<Smelter>();
            m_villager = Add("Villager", new Vector3(0f, 0f, -4f)).AddComponent<VillagerAI>();
        }

        public bool Done { get; private set; }
        public Ship Ship { get; private set; }
        public Player Local => Player.m_localPlayer;

        public long SessionOf(string name) => m_sessions[name];
        public GameObject Part(string name) => m_parts[name];

        public void Run(string line)
        {
            Console.WriteLine("> " + line);
            // RemoveEmptyEntries drops extra spaces: "  use   chest " gives ["use", "chest"], and
            // a blank line gives no words, so the switch sees null and returns without a frame.
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string target = words.Length > 1 ? words[1] : null;
            switch (words.FirstOrDefault())
            {
                case null: return;
                case "as":
                    // The Player and the user id change together, since chests and the helm use
                    // the first and admin checks the second.
                    Player.m_localPlayer = m_players[target];
                    ZNet.instance.m_localUserID = target;
                    break;
                // build records the local player as creator of the hull's Piece; spawn leaves the
                // creator at 0.
                case "build": NewShip().GetComponent<Piece>().SetCreator(Local.GetPlayerID()); break;
                case "spawn": NewShip(); break;
                case "use": Local.Interact(Part(target), false, false); break;
                case "alt": Local.Interact(Part(target), false, true); break;
                case "hover": Hover(target); break;
                case "item":
                    // Humanoid.UseItem finds the item's target through the hover object, so
                    // hovering must be set first; no inventory is passed.
                    Local.m_hovering = Part(target);
                    Local.UseItem(null, new ItemDrop.ItemData { m_name = "Resin" }, false);
                    break;
                case "steer":
                    // A controller exists only after the helm's RequestRespons has seated this
                    // player.
                    if (Local.GetDoodadController()) Local.GetDoodadController().ApplyControlls();
                    else Console.WriteLine($"[helm] {Local.GetPlayerName()} is not at a helm");
                    break;
                case "remove":
                case "repair": Hammer(words[0]); break;
                case "ward": PlaceWard(m_players[target]); break;
                case "from": FromSession(target, words[2]); break;
                case "hopper": Hopper(); break;
                case "tracker":
                    Container chest = Part("chest").GetComponent<Container>();
                    Console.WriteLine($"[tracker] {chest.m_name} usable by {Local.GetPlayerName()}: " +
                        ContainerTracker.IsUsable(chest, Local.GetPlayerID()));
                    break;
                case "villager": Villager(); break;
                case "quit": Dispose(); break;
                default: Console.WriteLine("unknown command: " + line); break;
            }
            MonoBehaviour.RunFrame();
        }

        // The game's end destroys every object, the plug-ins first, whose OnDestroy removes their patches.
        public void Dispose()
        {
            // Program's using statement disposes the world again when it ends, so after quit this
            // guard stops a second teardown.
            if (Done) return;
            Done = true;
            UnityEngine.Object.Destroy(m_plugins);
            UnityEngine.Object.Destroy(m_game);
        }

        private void Hover(string part)
        {
            Local.m_hovering = Part(part);
            m_hud.UpdateCrosshair(Local, 0f);
        }

        private GameObject Add(string name, Vector3 position, GameObject parent = null)
        {
            GameObject go = new GameObject(name);
            go.transform.parent = (parent ? parent : m_game).transform;
            go.transform.position = position;
            return go;
        }

        // A ship root with its chest, helm, ladder and bed, at a berth of its own along the shore.
        private Ship NewShip()
        {
            // The pre-increment runs before the position is computed: the first ship is "Karve 1"
            // at x 0, the second "Karve 2" at x 40.
            GameObject hull = Add("Karve " + ++m_berths, new Vector3(40f * (m_berths - 1), 0f, 0f));
            // The view must come first: WearNTear.Awake registers RPC_Remove on it, and the chest
            // and helm register their RPCs on it too.
            hull.AddComponent<ZNetView>();
            hull.AddComponent<Piece>();
            hull.AddComponent<WearNTear>();
            // The collider is what the camera's ray in Player.RemovePiece can hit.
            hull.AddComponent<Collider>().radius = 3f;
            Ship = hull.AddComponent<Ship>();

            m_parts.Clear();
            m_parts["hull"] = hull;
            // Parts are children of the hull, so their parent lookups find its view, Ship and
            // Piece, and destroying the hull takes them too.
            m_parts["chest"] = Add("Chest", hull.transform.position + new Vector3(0f, 0.5f, -2f), hull);
            m_parts["helm"] = Add("Helm", hull.transform.position + new Vector3(0f, 1f, -3f), hull);
            m_parts["ladder"] = Add("Ladder", hull.transform.position + new Vector3(2f, 0f, 0f), hull);
            m_parts["bed"] = Add("Bed", hull.transform.position + new Vector3(0f, 0.5f, 2f), hull);

            Inventory cargo = m_parts["chest"].AddComponent<Container>().GetInventory();
            // Three stacks of ten are what opening the chest shows and what the hopper sees.
            foreach (string item in new[] { "Wood", "Resin", "Bronze" }) cargo.AddItem(new ItemDrop.ItemData { m_name = item, m_stack = 10 });
            m_parts["chest"].AddComponent<Collider>();
            m_parts["chest"].AddComponent<ContainerTarget>();
            m_parts["helm"].AddComponent<ShipControlls>();
            m_parts["ladder"].AddComponent<Ladder>();
            m_parts["bed"].AddComponent<Bed>();
            Console.WriteLine($"[ship] {hull.name} at {hull.transform.position}");
            return Ship;
        }

        // The hammer in hand, the camera on the hull from a few metres off.
        private void Hammer(string action)
        {
            Local.m_placeMode = true;
            Local.m_hovering = Ship.gameObject;
            // The player and the camera's ray start 8 m behind the hull's centre; RemovePiece
            // refuses hits 8 m or more from the eye.
            Local.transform.position = Ship.transform.position + new Vector3(0f, 1.5f, -8f);
            GameCamera.instance.transform.position = Local.transform.position;
            if (action == "remove") Local.RemovePiece();
            else Local.Repair();
            Console.WriteLine(Ship ? $"[ship] {Ship.name} still there" : "[ship] gone");
        }

        private void PlaceWard(Player owner)
        {
            // The ward stands 4 m from the hull; the chest, at (0, 0.5, -2) from the hull, is
            // about 6.02 m off, inside the 10 m radius.
            GameObject ward = Add(owner.GetPlayerName() + "'s ward", Ship.transform.position + new Vector3(0f, 0f, 4f));
            // Without the view PrivateArea.Awake never lists the ward; the creator set here is the
            // one player it lets through.
            ward.AddComponent<ZNetView>();
            ward.AddComponent<Piece>().SetCreator(owner.GetPlayerID());
            // The prefab's EffectList object is shared, so a refused access prints the guard
            // stone's flash.
            ward.AddComponent<PrivateArea>().m_flashEffect = m_guardStone.m_flashEffect;
            Console.WriteLine($"[ward] {ward.name} covers {Ship.name}");
        }

        // A request that reaches this owner from that player's own session.
        private void FromSession(string name, string request)
        {
            Player player = m_players[name];
            object[] parameters = request switch
            {
                "open" => new object[] { "RequestOpen", player.GetPlayerID() },
                "helm" => new object[] { "RequestControl", player.GetPlayerID() },
                "remove" => new object[] { "RPC_Remove" },
                "lock" => new object[] { ShipLock.RpcToggleLock, player.GetPlayerID(), player.GetPlayerName() },
                _ => throw new ArgumentException("unknown request: " + request),
            };
            // The player's session is the sender, so answers go back to it: "from bob open" runs
            // RequestOpen(2002, 102), and OpenRespons to session 2002 is printed as sent, not run
            // here.
            Ship.GetComponent<ZNetView>().HandleRPC(m_sessions[name], (string)parameters[0], parameters.Skip(1).ToArray());
            Console.WriteLine(Ship ? $"[ship] {Ship.name} is {(ShipLock.IsLocked(Ship) ? "locked" : "unlocked")}" : "[ship] gone");
        }

        // The hopper on the ship's chest puts in what it carries and pulls out the first item it sees.
        private void Hopper()
        {
            ContainerTarget hopper = Part("chest").GetComponent<ContainerTarget>();
            // Copied before anything is added or removed, so the count and seen[0] describe the
            // chest as it was before the Coal.
            ItemDrop.ItemData[] seen = hopper.GetItems().ToArray();
            Console.WriteLine($"[hopper] sees {seen.Length} items");
            ItemDrop.ItemData coal = new ItemDrop.ItemData { m_name = "Coal" };
            Console.WriteLine(hopper.CanAddItem(coal) && hopper.AddItem(coal) ? "[hopper] adds Coal" : "[hopper] adds nothing");
            if (seen.Length > 0 && hopper.RemoveItem(seen[0])) Console.WriteLine($"[hopper] takes {seen[0]}");
        }

        private void Villager()
        {
            m_villager.StockChest();
            m_villager.Deposit("Flint", 2);
            Container kilnChest = m_villager.KilnChest(m_kiln);
            Console.WriteLine($"[villager] kiln chest: {(kilnChest ? kilnChest.m_name : "none")}");
        }
    }
}
