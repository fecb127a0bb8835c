/*
 * Keeps each ship's lock flag, claimed owner, owner name and permitted players as plain keys in
 * the ship's ZDO, and answers access questions from them for the container patches and the Alt-Use
 * handler. Clients do not write that state directly. Request methods send RPCs that Register wires
 * up per ship, and the handlers apply changes only on the ZDO owner, after checking that the
 * sending session maps to the player id in the request. Ownership is the piece creator first, then
 * a claimed owner. Admin status is judged locally or from server-side peer and player data, gated
 * by the bypass setting.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LockedCargo
{
    /// <summary>
    /// Lock state for one ship, stored in the ship's ZDO as plain keys. The permitted list
    /// lives on the Ship root.
    /// </summary>
    internal static class ShipLock
    {
        /// <summary>
        /// Last flash time per ship, keyed by Unity instance id, used by Deny to limit flashes to
        /// one per second per ship.
        /// </summary>
        private static readonly Dictionary<int, float> s_lastFlash = new Dictionary<int, float>();

        /// <summary>
        /// Renaming any of these keys leaves state already saved on existing ships unread.
        /// </summary>
        internal const string KeyInitialised = "lockedcargo_initialised";
        internal const string KeyLocked = "lockedcargo_locked";
        internal const string KeyClaimedOwner = "lockedcargo_owner";
        internal const string KeyOwnerName = "lockedcargo_ownername";
        internal const string KeyPermittedCount = "lockedcargo_permitted";
        /// <summary>
        /// Each permitted player takes an id key and a name key suffixed with its index, for
        /// example lockedcargo_pu_id0 and lockedcargo_pu_name0, with indices running from 0 to
        /// count-1.
        /// </summary>
        internal const string KeyPermittedIdPrefix = "lockedcargo_pu_id";
        internal const string KeyPermittedNamePrefix = "lockedcargo_pu_name";

        /// <summary>
        /// These names must match between the Request methods and Register. Each RPC carries a
        /// player id and a name, except Flash, which carries a position.
        /// </summary>
        internal const string RpcToggleLock = "LockedCargo_ToggleLock";
        internal const string RpcTogglePermitted = "LockedCargo_TogglePermitted";
        internal const string RpcClaim = "LockedCargo_Claim";
        internal const string RpcSetOwnerName = "LockedCargo_SetOwnerName";
        internal const string RpcFlash = "LockedCargo_Flash";

        /// <summary>
        /// The guard stone flash effect, looked up lazily by FlashEffect and cached.
        /// </summary>
        private static EffectList s_flashEffect;

        internal static Ship FromContainer(Container container)
        {
            if (!container) return null;

            // The root override is tried first. Failing that, the nearest Ship ancestor is used,
            // so a chest that is not on a ship gives null.
            if (container.m_rootObjectOverride)
            {
                Ship ship = container.m_rootObjectOverride.GetComponent<Ship>();
                if (ship) return ship;
            }
            return container.GetComponentInParent<Ship>();
        }

        internal static Ship FromPiece(Piece piece)
        {
            if (!piece) return null;

            // Searches downward first, covering a piece that is itself the ship root, then upward.
            Ship ship = piece.GetComponentInChildren<Ship>();
            return ship ? ship : piece.GetComponentInParent<Ship>();
        }

        /// <summary>
        /// True when at least one container is on board.
        /// </summary>
        internal static bool HasCargo(Ship ship)
        {
            // Unity's implicit bool conversion turns the found component into true; none found
            // gives false.
            return ship && ship.GetComponentInChildren<Container>();
        }

        internal static ZNetView NetView(Ship ship)
        {
            if (!ship) return null;
            ZNetView netView = ship.GetComponent<ZNetView>();
            // Returns null rather than an invalid view, so callers can test the result with a
            // single truthiness check.
            return netView && netView.IsValid() ? netView : null;
        }

        private static ZDO Zdo(Ship ship)
        {
            ZNetView netView = NetView(ship);
            return netView ? netView.GetZDO() : null;
        }

        internal static long GetOwner(Ship ship)
        {
            // The vanilla creator wins. The claim key is read only when the creator is 0. A result
            // of 0 means unowned, which OnClaim and Alt-Use treat as claimable.
            Piece piece = ship ? ship.GetComponent<Piece>() : null;
            long creator = piece ? piece.GetCreator() : 0L;
            if (creator != 0L) return creator;

            ZDO zdo = Zdo(ship);
            return zdo == null ? 0L : zdo.GetLong(KeyClaimedOwner);
        }

        internal static bool IsLocked(Ship ship)
        {
            // An unset key reads as false, so a ship that has none of this state counts as
            // unlocked.
            ZDO zdo = Zdo(ship);
            return zdo != null && zdo.GetBool(KeyLocked);
        }

        internal static string GetOwnerName(Ship ship)
        {
            ZDO zdo = Zdo(ship);
            // Empty means no name has been recorded yet. RecordOwnerNameIfNeeded, OnToggleLock and
            // OnSetOwnerName fill it in only while it is empty.
            return zdo == null ? "" : zdo.GetString(KeyOwnerName);
        }

        internal static List<KeyValuePair<long, string>> GetPermitted(Ship ship)
        {
            List<KeyValuePair<long, string>> list = new List<KeyValuePair<long, string>>();
            ZDO zdo = Zdo(ship);
            if (zdo == null) return list;

            // Slots holding id 0 are skipped, which is how SetPermitted's cleared slots disappear.
            // Example: count 2 with ids 5 and 0 gives one entry.
            int count = zdo.GetInt(KeyPermittedCount);
            for (int i = 0; i < count; i++)
            {
                long id = zdo.GetLong(KeyPermittedIdPrefix + i);
                string name = zdo.GetString(KeyPermittedNamePrefix + i);
                if (id != 0L) list.Add(new KeyValuePair<long, string>(id, name));
            }
            return list;
        }

        internal static bool IsPermitted(Ship ship, long playerID)
        {
            foreach (KeyValuePair<long, string> entry in GetPermitted(ship))
            {
                if (entry.Key == playerID) return true;
            }
            return false;
        }

        // Authority used by the gates, the Container.CheckAccess patch included.
        internal static bool HasAccess(Ship ship, long playerID, bool isAdmin)
        {
            // Order matters here. An unlocked ship admits anyone, even id 0, and an admin passes
            // before any id check.
            if (!IsLocked(ship) || isAdmin) return true;
            if (playerID == 0L) return false;

            // Uses GetOwner, so both a creator and a claimed owner count as owner.
            return playerID == GetOwner(ship) || IsPermitted(ship, playerID);
        }

        internal static long LocalPlayerID()
        {
            return Player.m_localPlayer ? Player.m_localPlayer.GetPlayerID() : 0L;
        }

        internal static bool LocalHasAccess(Ship ship)
        {
            return HasAccess(ship, LocalPlayerID(), LocalAdminBypass());
        }

        // True for an admin with bypass, or for the owner and permitted players of a claimed
        // ship, whether locked or not.
        internal static bool HasShipPrecedence(Ship ship, long playerID, bool adminBypass)
        {
            // Unlike HasAccess, the lock state is ignored. On an unowned ship, nobody but an admin
            // with bypass has precedence.
            if (!ship || playerID == 0L) return false;
            if (adminBypass) return true;

            long owner = GetOwner(ship);
            return owner != 0L && (playerID == owner || IsPermitted(ship, playerID));
        }

        internal static bool LocalDenied(Ship ship)
        {
            return ship && IsLocked(ship) && !LocalHasAccess(ship);
        }

        // When the setting is off, nobody bypasses the lock on account of being an admin.
        internal static bool AdminBypassEnabled => Settings.AdminBypass == null || Settings.AdminBypass.Value;

        internal static bool LocalAdminBypass()
        {
            return AdminBypassEnabled && RawIsLocalAdmin();
        }

        /// <summary>
        /// A senderUid of 0 means the question comes from local code rather than an RPC; the
        /// CheckAccess patch passes 0.
        /// </summary>
        internal static bool AdminBypassFor(long playerID, long senderUid)
        {
            return AdminBypassEnabled && RawIsAdminPlayer(playerID, senderUid);
        }

        private static bool RawIsLocalAdmin()
        {
            return ZNet.instance != null && ZNet.instance.LocalPlayerIsAdminOrHost();
        }

        private static bool RawIsAdminPlayer(long playerID, long senderUid)
        {
            ZNet net = ZNet.instance;
            if (net == null) return false;

            // A question about the local player, asked with no sender or by this very session, is
            // answered by the local admin-or-host check.
            if ((senderUid == 0L || senderUid == ZNet.GetUID()) && playerID != 0L &&
                playerID == LocalPlayerID())
            {
                return RawIsLocalAdmin();
            }

            // On the server, the sending peer's host name is checked against the admin list, so a
            // client's admin status comes from server-side data.
            if (net.IsServer() && senderUid != 0L)
            {
                ZNetPeer peer = net.GetPeer(senderUid);
                if (peer != null && peer.m_socket != null && net.IsAdmin(peer.m_socket.GetHostName()))
                {
                    return true;
                }
            }

            // Fallback through the player list: an entry matches by session uid or by the player
            // id in its character ZDO. The first match decides, counting the host session or an
            // admin listed by user id.
            foreach (ZNet.PlayerInfo info in net.GetPlayerList())
            {
                if (senderUid != 0L && info.m_characterID.UserID == senderUid ||
                    playerID != 0L && CharacterPlayerID(info) == playerID)
                {
                    return IsHostSession(info.m_characterID.UserID) || net.PlayerIsAdmin(info.m_userInfo.m_id);
                }
            }
            return false;
        }

        private static bool IsHostSession(long sessionUid)
        {
            ZNet net = ZNet.instance;
            if (net == null || sessionUid == 0L) return false;

            // On the server the host is this process; on a client it is the peer of the server
            // connection.
            if (net.IsServer()) return sessionUid == ZNet.GetUID();

            ZNetPeer serverPeer = net.GetServerPeer();
            return serverPeer != null && serverPeer.m_uid == sessionUid;
        }

        // The player behind a session uid.
        internal static long ResolvePlayerID(long senderUid)
        {
            // The local session resolves directly, without searching the player list.
            if (senderUid == ZNet.GetUID()) return LocalPlayerID();
            if (ZNet.instance == null) return 0L;

            foreach (ZNet.PlayerInfo info in ZNet.instance.GetPlayerList())
            {
                // Unknown sessions fall through to 0, which SenderIsPlayer then rejects.
                if (info.m_characterID.UserID == senderUid) return CharacterPlayerID(info);
            }
            return 0L;
        }

        private static long CharacterPlayerID(ZNet.PlayerInfo info)
        {
            // The id is read from the character's ZDO. If that ZDO is not present in this peer's
            // ZDOMan, the player resolves to 0.
            if (info.m_characterID.IsNone() || ZDOMan.instance == null) return 0L;

            ZDO characterZDO = ZDOMan.instance.GetZDO(info.m_characterID);
            return characterZDO == null ? 0L : characterZDO.GetLong(ZDOVars.s_playerID, 0L);
        }

        internal static void RequestToggleLock(Ship ship, Player player)
        {
            // InvokeRPC without a target goes to the ZDO owner. The null-conditional turns these
            // requests into no-ops on ships without a valid view.
            NetView(ship)?.InvokeRPC(RpcToggleLock, player.GetPlayerID(), player.GetPlayerName());
        }

        internal static void RequestTogglePermitted(Ship ship, Player player)
        {
            NetView(ship)?.InvokeRPC(RpcTogglePermitted, player.GetPlayerID(), player.GetPlayerName());
        }

        internal static void RequestClaim(Ship ship, Player player)
        {
            NetView(ship)?.InvokeRPC(RpcClaim, player.GetPlayerID(), player.GetPlayerName());
        }

        // Asks for the owner's display name to be recorded when it is still missing.
        internal static void RecordOwnerNameIfNeeded(Ship ship, Player player)
        {
            if (!ship || !player || player != Player.m_localPlayer) return;
            long playerID = player.GetPlayerID();
            // Asks only when the local player is the owner and no name is stored. The handler
            // checks both conditions again on the owner's side.
            if (playerID == 0L || playerID != GetOwner(ship) || !string.IsNullOrEmpty(GetOwnerName(ship))) return;

            NetView(ship)?.InvokeRPC(RpcSetOwnerName, playerID, player.GetPlayerName());
        }

        // Fresh hulls default to locked: this fills in the placer's display name and marks
        // the ship initialised.
        internal static void InitialiseNewShip(Ship ship, Player placer)
        {
            ZNetView netView = NetView(ship);
            // Writes only where this peer owns the ZDO, the same rule the RPC handlers follow.
            if (!netView || !netView.IsOwner() || !placer) return;

            ZDO zdo = netView.GetZDO();
            zdo.Set(KeyInitialised, true);
            zdo.Set(KeyLocked, true);
            zdo.Set(KeyOwnerName, placer.GetPlayerName());
        }

        internal static void Register(Ship ship)
        {
            ZNetView netView = ship ? ship.GetComponent<ZNetView>() : null;
            // Views without a ZDO get no handlers, so RPCs to those ships go unhandled.
            if (!netView || netView.GetZDO() == null) return;

            // Each lambda captures its ship, so a handler always acts on the ship whose view
            // received the call.
            netView.Register<long, string>(RpcToggleLock,
                (sender, playerID, name) => OnToggleLock(ship, sender, playerID, name));
            netView.Register<long, string>(RpcTogglePermitted,
                (sender, playerID, name) => OnTogglePermitted(ship, sender, playerID, name));
            netView.Register<long, string>(RpcClaim,
                (sender, playerID, name) => OnClaim(ship, sender, playerID, name));
            netView.Register<long, string>(RpcSetOwnerName,
                (sender, playerID, name) =>
                {
                    // The sender check sits here for this RPC. The lock, permitted-list and claim
                    // handlers do their own checks.
                    if (SenderIsPlayer(sender, playerID)) OnSetOwnerName(ship, playerID, name);
                });
            // Flash has no sender check; it only plays an effect.
            netView.Register<Vector3>(RpcFlash,
                (sender, position) => OnFlash(position));
        }

        // The player id in a request must belong to the session that sent it.
        private static bool SenderIsPlayer(long sender, long playerID)
        {
            // Stops a session from acting under another player's id, because the session's
            // character must map to the same id. A sender that cannot be resolved gives 0 and
            // fails.
            return playerID != 0L && ResolvePlayerID(sender) == playerID;
        }

        private static bool OwnerSide(Ship ship, out ZDO zdo)
        {
            zdo = null;
            ZNetView netView = NetView(ship);
            // Non-owners return false, so only the ZDO owner applies a change and ZDO sync carries
            // it to other peers.
            if (!netView || !netView.IsOwner()) return false;

            zdo = netView.GetZDO();
            return zdo != null;
        }

        private static void OnToggleLock(Ship ship, long sender, long playerID, string name)
        {
            if (!OwnerSide(ship, out ZDO zdo)) return;
            if (!SenderIsPlayer(sender, playerID))
            {
                LockedCargoPlugin.Log.LogInfo($"Refused lock toggle on {ship.name} from player {playerID}");
                return;
            }

            long owner = GetOwner(ship);
            // An unowned ship cannot be toggled; it has to be claimed first.
            if (owner == 0L) return;

            // Only the owner, or an admin as judged from server-side state.
            bool ownerAction = playerID == owner;
            if (!ownerAction && !AdminBypassFor(playerID, sender))
            {
                LockedCargoPlugin.Log.LogInfo($"Refused lock toggle on {ship.name} from player {playerID}");
                return;
            }

            // An owner's toggle also fills in a missing owner name.
            if (ownerAction && string.IsNullOrEmpty(GetOwnerName(ship)) && !string.IsNullOrEmpty(name))
            {
                zdo.Set(KeyOwnerName, name);
            }

            zdo.Set(KeyInitialised, true);
            // Flips the stored flag, so two quick toggles from different peers cancel each other
            // out.
            zdo.Set(KeyLocked, !zdo.GetBool(KeyLocked));
        }

        private static void OnTogglePermitted(Ship ship, long sender, long playerID, string name)
        {
            if (!OwnerSide(ship, out ZDO zdo)) return;
            // The list changes only while the ship is unlocked, matching Alt-Use refusing
            // non-owners on a locked ship.
            if (zdo.GetBool(KeyLocked)) return;
            if (!SenderIsPlayer(sender, playerID)) return;

            long owner = GetOwner(ship);
            // The owner is never added to their own list.
            if (owner == 0L || playerID == 0L || playerID == owner) return;

            List<KeyValuePair<long, string>> list = GetPermitted(ship);
            // This is a toggle. If RemoveAll removed nothing, the player was not listed and is
            // appended. Example: with [7, 9], player 9 leaves [7]; player 4 gives [7, 9, 4].
            if (list.RemoveAll(entry => entry.Key == playerID) == 0)
            {
                list.Add(new KeyValuePair<long, string>(playerID, name));
            }
            SetPermitted(zdo, list);
        }

        private static void OnClaim(Ship ship, long sender, long playerID, string name)
        {
            if (!OwnerSide(ship, out ZDO zdo)) return;
            // GetOwner counts the creator too, so a ship with a recorded creator can never be
            // claimed.
            if (playerID == 0L || GetOwner(ship) != 0L) return; // only the first claim counts
            if (!SenderIsPlayer(sender, playerID)) return;

            zdo.Set(KeyClaimedOwner, playerID);
            zdo.Set(KeyOwnerName, name ?? "");
            zdo.Set(KeyInitialised, true);
            // A successful claim always leaves the ship locked.
            zdo.Set(KeyLocked, true);
        }

        private static void OnSetOwnerName(Ship ship, long playerID, string name)
        {
            if (!OwnerSide(ship, out ZDO zdo)) return;
            if (string.IsNullOrEmpty(name)) return;

            long owner = GetOwner(ship);
            // Sets the name only for the owner and only while it is empty, so this RPC never
            // replaces a recorded name.
            if (playerID != 0L && playerID == owner && string.IsNullOrEmpty(zdo.GetString(KeyOwnerName)))
            {
                zdo.Set(KeyOwnerName, name);
            }
        }

        private static void SetPermitted(ZDO zdo, List<KeyValuePair<long, string>> list)
        {
            // Read before writing so that shrinking can clear leftover slots. Example: previous
            // count 3, new list of 2: slots 0 and 1 are rewritten, then slot 2 is zeroed.
            int previousCount = zdo.GetInt(KeyPermittedCount);

            zdo.Set(KeyPermittedCount, list.Count);
            for (int i = 0; i < list.Count; i++)
            {
                zdo.Set(KeyPermittedIdPrefix + i, list[i].Key);
                zdo.Set(KeyPermittedNamePrefix + i, list[i].Value ?? "");
            }
            for (int i = list.Count; i < previousCount; i++)
            {
                zdo.Set(KeyPermittedIdPrefix + i, 0L);
                zdo.Set(KeyPermittedNamePrefix + i, "");
            }
        }

        // Refuses a denied interaction with a message and flashes the guard stone effect,
        // at most once per second per ship.
        internal static void Deny(Ship ship, Vector3 position, string message)
        {
            // The message shows only on this client; the flash goes to everybody.
            if (Player.m_localPlayer && !string.IsNullOrEmpty(message))
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, message);
            }

            ZNetView netView = NetView(ship);
            if (!netView) return;

            int id = ship.GetInstanceID();
            // Within one second of this ship's last flash nothing is sent, though the message
            // above has already shown.
            if (s_lastFlash.TryGetValue(id, out float lastTime) && Time.time - lastTime < 1f) return;
            s_lastFlash[id] = Time.time;

            // Sent to everybody, so each peer with this ship's view plays the effect at the given
            // position.
            netView.InvokeRPC(ZNetView.Everybody, RpcFlash, position);
        }

        private static void OnFlash(Vector3 position)
        {
            FlashEffect()?.Create(position, Quaternion.identity);
        }

        private static EffectList FlashEffect()
        {
            // Cached on the first success. Until ZNetScene and the guard_stone prefab are found,
            // each call retries and returns null, and OnFlash then plays nothing.
            if (s_flashEffect == null && ZNetScene.instance)
            {
                GameObject guardStone = ZNetScene.instance.GetPrefab("guard_stone");
                PrivateArea guardStonePA = guardStone ? guardStone.GetComponent<PrivateArea>() : null;
                if (guardStonePA) s_flashEffect = guardStonePA.m_flashEffect;
            }
            return s_flashEffect;
        }
    }
}
