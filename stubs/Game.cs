// Stand-in for the game itself (its types stand in the global namespace, as the game has them): the
// network views, ZDOs and session list, players and what they do, chests, helm, fittings, wards, hover
// and messages. Each method that the plug-in patches does the plain vanilla part a player sees, and
// prints it. Written from the plug-in's calls and ../shared/design.md, not from the game's code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

public interface IMonoUpdater { }

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public interface Hoverable
{
    string GetHoverText();
}

/// <summary>
/// A plain class here; in the game ItemDrop is a MonoBehaviour on items lying in the world.
/// </summary>
public class ItemDrop
{
    public class ItemData
    {
        public string m_name;
        public int m_stack = 1;

        public override string ToString() => $"{m_name} x{m_stack}";
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public void AddItem(ItemDrop.ItemData item) => m_inventory.Add(item);
    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);

    public override string ToString() => m_inventory.Count == 0 ? "empty" : string.Join(", ", m_inventory);
}

// $tokens become words; a token with no word stays as it is. Only English ships here.
public class Localization
{
    public enum UGCType { Text }

    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>();

    public static Localization instance { get; } = new Localization();

    public string GetSelectedLanguage() => "English";
    public void AddWord(string key, string text) => m_words[key] = text;

    public string Localize(string text)
    {
        return Regex.Replace(text, @"\$(\w+)", m => m_words.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value);
    }
}

// No word list ships here, so names pass through.
public static class CensorShittyWords
{
    public static string FilterUGC(string text, Localization.UGCType type, long playerID) => text;
}

// A keyboard.
public static class ZInput
{
    public static bool IsNonClassicFunctionality() => false;
    public static bool IsGamepadActive() => false;
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public class EffectList
{
    public string[] m_effectPrefabs = new string[0];

    public void Create(Vector3 basePos, Quaternion baseRot)
    {
        foreach (string effect in m_effectPrefabs) Console.WriteLine($"[effect] {effect} at {basePos}");
    }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    private void Awake() => instance = this;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public readonly List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake() => instance = this;

    public GameObject GetPrefab(string name) => m_prefabs.Find(prefab => prefab.name == name);
}

public struct ZDOID
{
    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID;
    public uint ID;

    public bool IsNone() => UserID == 0L && ID == 0U;
}

public static class ZDOVars
{
    public static readonly string s_playerID = "playerID";
}

// A key-value store, owned by one session.
public class ZDO
{
    private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();

    public ZDOID m_uid;
    public long m_owner;

    public long GetLong(string name, long defaultValue = 0L) => Get(name, defaultValue);
    public int GetInt(string name, int defaultValue = 0) => Get(name, defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => Get(name, defaultValue);
    public string GetString(string name, string defaultValue = "") => Get(name, defaultValue);
    public void Set(string name, object value) => m_values[name] = value;

    private T Get<T>(string name, T defaultValue) => m_values.TryGetValue(name, out object value) && value is T t ? t : defaultValue;
}

public class ZDOMan
{
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private uint m_nextUid = 1U;

    public static ZDOMan instance;

    public ZDO CreateNewZDO(long owner)
    {
        ZDO zdo = new ZDO { m_uid = new ZDOID(owner, m_nextUid++), m_owner = owner };
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
}

public interface ISocket
{
    string GetHostName();
}

public class ZNetPeer
{
    public long m_uid;
    public ISocket m_socket;
}

// This process is a client: its own session uid, the server peer, the player list and the admin list.
public class ZNet : MonoBehaviour
{
    public struct UserInfo
    {
        public string m_id;
    }

    public struct PlayerInfo
    {
        public string m_name;
        public ZDOID m_characterID;
        public UserInfo m_userInfo;
    }

    public static ZNet instance;

    public long m_uid;
    public ZNetPeer m_serverPeer;
    public string m_localUserID;
    public readonly List<PlayerInfo> m_players = new List<PlayerInfo>();
    public readonly List<string> m_adminList = new List<string>();

    private void Awake()
    {
        instance = this;
        ZDOMan.instance = new ZDOMan();
    }

    public static long GetUID() => instance ? instance.m_uid : 0L;

    /// <summary>
    /// Fixed at false here, so LocalPlayerIsAdminOrHost rests on the admin list alone; the game
    /// answers true on the process that hosts the world.
    /// </summary>
    public bool IsServer() => false;
    public ZNetPeer GetServerPeer() => m_serverPeer;
    /// <summary>
    /// Knows only the server peer here; the game looks the uid up among all its connected peers.
    /// </summary>
    public ZNetPeer GetPeer(long uid) => m_serverPeer != null && m_serverPeer.m_uid == uid ? m_serverPeer : null;
    public List<PlayerInfo> GetPlayerList() => m_players;
    public bool IsAdmin(string hostName) => m_adminList.Contains(hostName);
    public bool PlayerIsAdmin(string userID) => m_adminList.Contains(userID);
    public bool LocalPlayerIsAdminOrHost() => IsServer() || m_adminList.Contains(m_localUserID);
}

public class ZRoutedRpc
{
    private readonly long m_serverPeerID;

    public static ZRoutedRpc instance;

    public ZRoutedRpc(long serverPeerID)
    {
        m_serverPeerID = serverPeerID;
    }

    public long GetServerPeerID() => m_serverPeerID;
}

// RPCs go to the handlers of the ZDO's owner, with the sender's session uid. The owner is this process,
// so they run here; one aimed at another session is printed as sent.
public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;

    private readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();
    private ZDO m_zdo;

    private void Awake() => m_zdo = ZDOMan.instance.CreateNewZDO(ZNet.GetUID());

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo != null && m_zdo.m_owner == ZNet.GetUID();

    public void Register(string name, Action<long> f) => m_functions[name] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name] = f;

    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(m_zdo.m_owner, method, parameters);

    public void InvokeRPC(long target, string method, params object[] parameters)
    {
        if (target == Everybody || target == ZNet.GetUID()) HandleRPC(ZNet.GetUID(), method, parameters);
        else Console.WriteLine($"[rpc] {method}({string.Join(", ", parameters)}) sent to session {target}");
    }

    // Where a request from any session arrives.
    public void HandleRPC(long sender, string method, params object[] parameters)
    {
        if (m_functions.TryGetValue(method, out Delegate f)) f.DynamicInvoke(new object[] { sender }.Concat(parameters).ToArray());
    }
}

public class Piece : MonoBehaviour
{
    private long m_creator;

    public long GetCreator() => m_creator;
    public void SetCreator(long uid) => m_creator = uid;
}

public class WearNTear : MonoBehaviour
{
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_nview.Register("RPC_Remove", RPC_Remove);
    }

    public void Remove() => m_nview.InvokeRPC("RPC_Remove");
    /// <summary>
    /// Only prints here; the game's WearNTear.Repair restores the piece's health and returns
    /// whether it did.
    /// </summary>
    public void Repair() => Console.WriteLine($"[piece] {name} repaired");

    public void RPC_Remove(long sender)
    {
        if (!m_nview.IsOwner()) return;
        Console.WriteLine($"[piece] {name} removed");
        Destroy(gameObject);
    }
}

public class Ship : MonoBehaviour, IMonoUpdater
{
    public static List<IMonoUpdater> Instances { get; } = new List<IMonoUpdater>();

    private void Awake() => Instances.Add(this);
    private void OnDestroy() => Instances.Remove(this);
}

// A kiln.
public class Smelter : MonoBehaviour { }

// Seats, ladders and beds: using one is all they do here.
public abstract class Fitting : MonoBehaviour, Interactable
{
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        Console.WriteLine($"[use] {user.name} uses {name}");
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        Console.WriteLine($"[use] {user.name} uses {item.m_name} on {name}");
        return true;
    }
}

public class Chair : Fitting { }

public class Ladder : Fitting { }

public class Bed : Fitting { }

// A chest opens through the owner's RequestOpen, which asks CheckAccess; a ward covers it.
public class Container : MonoBehaviour, Interactable, Hoverable
{
    private readonly Inventory m_inventory = new Inventory();
    private ZNetView m_nview;
    private bool m_inUse = false; // set by those who take the chest for a while

    public string m_name = "Chest";
    public ZNetView m_rootObjectOverride;

    private void Awake()
    {
        m_nview = GetComponentInParent<ZNetView>();
        m_nview.Register<long>("RequestOpen", RPC_RequestOpen);
        m_nview.Register<bool>("OpenRespons", RPC_OpenRespons);
    }

    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_inUse;

    // Open to every player.
    public bool CheckAccess(long playerID) => true;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !(character is Player player)) return false;
        if (!PrivateArea.CheckAccess(transform.position)) return true;
        m_nview.InvokeRPC("RequestOpen", player.GetPlayerID());
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public string GetHoverText()
    {
        string action = PrivateArea.CheckAccess(transform.position, 0f, false) ? "[$KEY_Use] Open" : "$piece_noaccess";
        return Localization.instance.Localize(m_name + "\n" + action);
    }

    private void RPC_RequestOpen(long uid, long playerID)
    {
        if (m_nview.IsOwner()) m_nview.InvokeRPC(uid, "OpenRespons", CheckAccess(playerID));
    }

    private void RPC_OpenRespons(long uid, bool granted)
    {
        if (granted) InventoryGui.instance.Show(this);
    }
}

// The helm: Use asks the owner for control, and the answer seats the player.
public class ShipControlls : MonoBehaviour, Interactable, Hoverable
{
    private ZNetView m_nview;

    public Ship m_ship;

    private void Awake()
    {
        m_ship = GetComponentInParent<Ship>();
        m_nview = m_ship.GetComponent<ZNetView>();
        m_nview.Register<long>("RequestControl", RPC_RequestControl);
        m_nview.Register<bool>("RequestRespons", RPC_RequestRespons);
    }

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (!repeat && character is Player player) m_nview.InvokeRPC("RequestControl", player.GetPlayerID());
        return false;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public string GetHoverText() => Localization.instance.Localize("Helm\n[$KEY_Use] Steer");
    public void ApplyControlls() => Console.WriteLine($"[helm] {Player.m_localPlayer.GetPlayerName()} steers {m_ship.name}");

    private void RPC_RequestControl(long sender, long playerID)
    {
        if (m_nview.IsOwner()) m_nview.InvokeRPC(sender, "RequestRespons", true);
    }

    private void RPC_RequestRespons(long sender, bool granted)
    {
        if (granted) Player.m_localPlayer.StartDoodadControl(this);
    }
}

public class InventoryGui : MonoBehaviour
{
    private Container m_currentContainer;

    public static InventoryGui instance;

    private void Awake() => instance = this;

    // Input is all the game does here; there is none in this host.
    private void Update() { }

    public void Show(Container container)
    {
        m_currentContainer = container;
        Console.WriteLine($"[chest] {Player.m_localPlayer.GetPlayerName()} opens {container.m_name}: {container.GetInventory()}");
    }

    public void Hide()
    {
        if (m_currentContainer) Console.WriteLine($"[chest] {m_currentContainer.m_name} closed");
        m_currentContainer = null;
    }
}

// A ward refuses points inside it to everyone but its owner.
public class PrivateArea : MonoBehaviour
{
    public static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();

    public float m_radius = 10f;
    public EffectList m_flashEffect = new EffectList();

    // A prefab has no network view and guards nothing.
    private void Awake()
    {
        if (GetComponent<ZNetView>()) m_allAreas.Add(this);
    }

    private void OnDestroy() => m_allAreas.Remove(this);

    public bool IsInside(Vector3 point, float radius) => Vector3.Distance(transform.position, point) < m_radius + radius;
    /// <summary>
    /// Only the creator gets in here; the game's ward also admits the players on its permitted
    /// list, and its CheckAccess passes wards that are switched off.
    /// </summary>
    public bool HaveAccess(long playerID) => playerID == GetComponent<Piece>().GetCreator();

    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true)
    {
        long playerID = Player.m_localPlayer ? Player.m_localPlayer.GetPlayerID() : 0L;
        PrivateArea area = m_allAreas.FirstOrDefault(a => a.IsInside(point, radius) && !a.HaveAccess(playerID));
        if (area && flash) area.m_flashEffect.Create(area.transform.position, Quaternion.identity);
        return !area;
    }
}

public class Humanoid : MonoBehaviour
{
    public virtual GameObject GetHoverObject() => null;

    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        GameObject hover = GetHoverObject();
        if (hover && TryUseItemOnInteractable(item, hover, fromInventoryGui)) return;
        Console.WriteLine($"[item] {name} has nothing to use {item.m_name} on");
    }

    public bool TryUseItemOnInteractable(ItemDrop.ItemData item, GameObject hoverObject, bool fromInventoryGui)
    {
        Interactable interactable = hoverObject.GetComponentInParent<Interactable>();
        return interactable != null && interactable.UseItem(this, item);
    }
}

public class Player : Humanoid
{
    private int m_removeRayMask = ~0;
    private ShipControlls m_doodadController;

    public static Player m_localPlayer;

    public long m_playerID;
    public string m_playerName;
    public GameObject m_hovering;
    public bool m_placeMode;
    public Transform m_eye;
    public float m_maxPlaceDistance = 8f;

    private void Awake() => m_eye = transform;

    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public override GameObject GetHoverObject() => m_hovering;
    public Piece GetHoveringPiece() => m_hovering ? m_hovering.GetComponentInParent<Piece>() : null;
    public ShipControlls GetDoodadController() => m_doodadController;
    public bool InPlaceMode() => m_placeMode;
    /// <summary>
    /// Fixed at false here, as is InDodge; the game's Player reports whether an attack or dodge is
    /// under way.
    /// </summary>
    public bool InAttack() => false;
    public bool InDodge() => false;

    public void Message(MessageHud.MessageType type, string msg) => Console.WriteLine($"[message] {Localization.instance.Localize(msg)}");

    public bool Interact(GameObject go, bool hold, bool alt)
    {
        if (InAttack() || InDodge()) return false;
        Interactable interactable = go.GetComponentInParent<Interactable>();
        return interactable != null && interactable.Interact(this, hold, alt);
    }

    // The hammer's remove: the piece under the camera's ray, outside wards, goes through its remove RPC.
    public bool RemovePiece()
    {
        Transform cam = GameCamera.instance.transform;
        if (!Physics.Raycast(cam.position, cam.forward, out RaycastHit hit, 50f, m_removeRayMask) ||
            Vector3.Distance(hit.point, m_eye.position) >= m_maxPlaceDistance) return false;

        Piece piece = hit.collider.GetComponentInParent<Piece>();
        if (!piece || !PrivateArea.CheckAccess(piece.transform.position)) return false;
        piece.GetComponent<WearNTear>().Remove();
        return true;
    }

    public void Repair()
    {
        Piece piece = InPlaceMode() ? GetHoveringPiece() : null;
        if (piece && PrivateArea.CheckAccess(piece.transform.position)) piece.GetComponent<WearNTear>().Repair();
    }

    public void StartDoodadControl(ShipControlls shipControl)
    {
        m_doodadController = shipControl;
        Console.WriteLine($"[helm] {m_playerName} takes the helm of {shipControl.m_ship.name}");
    }

    public void StopDoodadControl()
    {
        if (m_doodadController) Console.WriteLine($"[helm] {m_playerName} leaves the helm");
        m_doodadController = null;
    }
}

// The crosshair shows the hover text of what the player looks at.
public class Hud : MonoBehaviour
{
    public void UpdateCrosshair(Player player, float bowDrawPercentage)
    {
        GameObject hover = player.GetHoverObject();
        Hoverable hoverable = hover ? hover.GetComponentInParent<Hoverable>() : null;
        if (hoverable != null) Console.WriteLine("[hover] " + hoverable.GetHoverText().Replace("\n", " | "));
    }
}
