/*
 * Runs the sparring-partner request as a ticketed exchange between client and server. A client's
 * Request goes to the server's ReceiveRequest. That handler authorizes the peer, stores a ticket
 * with a 30-second expiry and the serialized options in that peer's PeerState, and sends both
 * back. ReceiveCapture on the client captures a snapshot and submits it. ReceiveSubmission then
 * consumes the ticket, checks everything again, spawns the partner and records it in Created so
 * ClearOnServer can remove it later. On the host, Request captures, spawns and clears directly,
 * and results reach ShowResult either locally or through ReceiveResult.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ZendeTra.Sparring
{
    internal static class Authority
    {
        internal const int Protocol = 1;
        /// <summary>
        /// The server registers handlers for Request and Submit; a client registers handlers for
        /// Capture and Result on its connection to the server.
        /// </summary>
        private const string RequestRpc = "GCO.Sparring.Request.v1";
        private const string CaptureRpc = "GCO.Sparring.Capture.v1";
        private const string SubmitRpc = "GCO.Sparring.Submit.v1";
        private const string ResultRpc = "GCO.Sparring.Result.v1";
        /// <summary>
        /// 512 * 1024 = 524288 bytes. The client checks this before sending, and the server checks
        /// it again on arrival.
        /// </summary>
        private const int MaxPacket = 512 * 1024;
        /// <summary>
        /// Only filled on the server, with one entry per connected peer, keyed by that peer's RPC
        /// connection.
        /// </summary>
        private static readonly Dictionary<ZRpc, PeerState> Peers = new Dictionary<ZRpc, PeerState>();
        /// <summary>
        /// Maps a creator ID to the ZDOIDs of the partners it spawned; Track prunes entries whose
        /// ZDO has gone.
        /// </summary>
        private static readonly Dictionary<long, List<ZDOID>> Created = new Dictionary<long, List<ZDOID>>();
        /// <summary>
        /// Set only on a client, to its connection to the server. While it is null, a client
        /// Request reports result 2.
        /// </summary>
        private static ZRpc serverRpc;
        /// <summary>
        /// Incremented before each use, so the first ticket is 1 and 0 can mean that no ticket is
        /// pending.
        /// </summary>
        private static long nextTicket;

        private sealed class PeerState
        {
            internal ZNetPeer Peer;
            /// <summary>
            /// 0 when no capture is outstanding; set back to 0 by every request and every
            /// submission.
            /// </summary>
            internal long Ticket;
            internal double Expires;
            /// <summary>
            /// The character at request time; a submission is refused if the peer's character has
            /// changed since then.
            /// </summary>
            internal ZDOID Character;
            /// <summary>
            /// The options JSON sent with the ticket; the submission must match the server's
            /// current options exactly.
            /// </summary>
            internal string Options = "";
        }

        /// <summary>
        /// With server true, this tracks the peer and listens for its requests. Otherwise it
        /// listens only when the peer is the server, and remembers that connection.
        /// </summary>
        internal static void Register(ZNetPeer peer, bool server)
        {
            if (server)
            {
                Peers[peer.m_rpc] = new PeerState { Peer = peer };
                peer.m_rpc.Register<bool, bool>(RequestRpc, ReceiveRequest);
                peer.m_rpc.Register<ZPackage>(SubmitRpc, ReceiveSubmission);
                return;
            }
            if (peer.m_server)
            {
                serverRpc = peer.m_rpc;
                peer.m_rpc.Register<long, string>(CaptureRpc, ReceiveCapture);
                peer.m_rpc.Register<int, int>(ResultRpc, ReceiveResult);
            }
        }

        /// <summary>
        /// Unregisters all four names whichever side registered them, and forgets the server
        /// connection if this was it.
        /// </summary>
        internal static void RemovePeer(ZNetPeer peer)
        {
            Peers.Remove(peer.m_rpc);
            if (ReferenceEquals(serverRpc, peer.m_rpc))
            {
                serverRpc = null;
            }
            peer.m_rpc.Unregister(RequestRpc);
            peer.m_rpc.Unregister(SubmitRpc);
            peer.m_rpc.Unregister(CaptureRpc);
            peer.m_rpc.Unregister(ResultRpc);
        }

        /// <summary>
        /// Drops all per-peer and spawn records and restarts tickets at 0; partners already spawned
        /// are left in the world.
        /// </summary>
        internal static void Reset()
        {
            foreach (var peer in Peers)
            {
                peer.Key.Unregister(RequestRpc);
                peer.Key.Unregister(SubmitRpc);
            }
            serverRpc?.Unregister(CaptureRpc);
            serverRpc?.Unregister(ResultRpc);
            Peers.Clear();
            Created.Clear();
            serverRpc = null;
            nextTicket = 0L;
        }

        /// <summary>
        /// A client only forwards spawn and clear to the server. On the host, clear runs first and
        /// spawn follows, so one call can report two results.
        /// </summary>
        internal static void Request(Player player, bool spawn, bool clear)
        {
            if (!ZendeTraPlugin.SparringBridge.Active || !ZNet.instance)
            {
                return;
            }
            if (!ZNet.instance.IsServer())
            {
                if (serverRpc == null)
                {
                    ShowResult(2, 0);
                }
                else
                {
                    serverRpc.Invoke(RequestRpc, spawn, clear);
                }
                return;
            }
            if (clear)
            {
                ShowResult(1, ClearOnServer(player.GetPlayerID()));
            }
            if (!spawn)
            {
                return;
            }
            // Admin clearing must remain possible after the option is turned off.
            if (!ZendeTraPlugin.DebugSparringActive)
            {
                ShowResult(3, 0);
                return;
            }
            // The host path uses no ticket: it captures from the local player and spawns right
            // away.
            var options = ZendeTraPlugin.SparringBridge.Options();
            Partner.PrepareSpawn(player, out var position, out var rotation);
            var snapshot = Snapshot.Capture(player, options, true);
            Track(snapshot.Creator, Partner.SpawnOnServer(snapshot, position, rotation));
            ShowResult(0, 0);
        }

        /// <summary>
        /// Passes only when sparring is active on a server and the peer is known and ready. The
        /// peer must still be the one registered under its UID, and must be an admin by host name
        /// unless CheatFest is set. The peer must also own its character ZDO and have a nonzero
        /// player ID.
        /// </summary>
        private static bool Authorized(ZRpc rpc, out PeerState state, out ZDO character)
        {
            state = null;
            character = null;
            if (!ZendeTraPlugin.SparringBridge.Active || !ZNet.instance || !ZNet.instance.IsServer() ||
                !Peers.TryGetValue(rpc, out state) || !state.Peer.IsReady() ||
                !ReferenceEquals(ZNet.instance.GetPeer(state.Peer.m_uid), state.Peer) ||
                (!ZendeTraPlugin.SparringBridge.CheatFest && !ZNet.instance.IsAdmin(rpc.GetSocket().GetHostName())))
            {
                return false;
            }
            character = ZDOMan.instance.GetZDO(state.Peer.m_characterID);
            return character != null && character.GetOwner() == state.Peer.m_uid && state.Peer.m_playerID != 0L;
        }

        private static void ReceiveRequest(ZRpc rpc, bool spawn, bool clear)
        {
            if (!Authorized(rpc, out var state, out var character))
            {
                Reply(rpc, 2);
                return;
            }
            try
            {
                // Clearing first means any new request, even a clear-only one, cancels a capture
                // that was still pending.
                state.Ticket = 0L;
                if (clear)
                {
                    Reply(rpc, 1, ClearOnServer(state.Peer.m_playerID));
                }
                if (!spawn)
                {
                    return;
                }
                if (!ZendeTraPlugin.DebugSparringActive)
                {
                    Reply(rpc, 3);
                    return;
                }
                state.Options = JsonUtility.ToJson(ZendeTraPlugin.SparringBridge.Options());
                state.Character = state.Peer.m_characterID;
                state.Ticket = ++nextTicket;
                state.Expires = Time.realtimeSinceStartupAsDouble + 30.0;
                rpc.Invoke(CaptureRpc, state.Ticket, state.Options);
            }
            catch (Exception exception)
            {
                ZendeTraPlugin.SparringBridge.ReportActionError(exception);
                Reply(rpc, 4);
            }
        }

        /// <summary>
        /// Accepted only on a client, from the stored server connection, with a positive ticket and
        /// at most 16 * 1024 = 16384 characters of options.
        /// </summary>
        private static void ReceiveCapture(ZRpc rpc, long ticket, string optionsJson)
        {
            if (!ZendeTraPlugin.SparringBridge.Active || !ZNet.instance || !ReferenceEquals(rpc, serverRpc) ||
                ZNet.instance.IsServer() || ticket <= 0 || optionsJson.Length > 16 * 1024)
            {
                return;
            }
            if (!ZendeTraPlugin.DebugSparringActive)
            {
                ShowResult(3, 0);
                return;
            }
            try
            {
                var options = JsonUtility.FromJson<SpawnOptions>(optionsJson);
                options.Validate();
                var player = Player.m_localPlayer;
                Partner.PrepareSpawn(player, out var position, out var rotation);
                // The server checks the placement and the capture again before it creates any partner.
                var snapshot = Snapshot.Capture(player, options, true);
                // The field order here must match the order in which ReceiveSubmission reads:
                // ticket, position, rotation, then snapshot JSON.
                var packet = new ZPackage();
                packet.Write(ticket);
                packet.Write(position);
                packet.Write(rotation);
                packet.Write(JsonUtility.ToJson(snapshot));
                if (packet.Size() > MaxPacket)
                {
                    throw new ArgumentException(SparringText.T("Sparring capture exceeds the network limit."));
                }
                rpc.Invoke(SubmitRpc, packet);
            }
            catch (ArgumentException exception)
            {
                // An ArgumentException's message, such as the size limit above, is shown to the
                // player as it is; any other failure is logged and reported as result 4.
                ZendeTraPlugin.SparringBridge.ReportAction(exception.Message);
            }
            catch (Exception exception)
            {
                ZendeTraPlugin.SparringBridge.ReportActionError(exception);
                ShowResult(4, 0);
            }
        }

        private static void ReceiveSubmission(ZRpc rpc, ZPackage packet)
        {
            if (!Authorized(rpc, out var state, out var character))
            {
                Reply(rpc, 2);
                return;
            }
            try
            {
                var ticket = state.Ticket;
                // The ticket is consumed before any check, so each ticket allows at most one
                // submission, whether or not it succeeds.
                state.Ticket = 0L;
                var expected = packet.Size() <= MaxPacket && Time.realtimeSinceStartupAsDouble <= state.Expires &&
                               state.Character == state.Peer.m_characterID;
                if (!expected || ticket == 0L || !ZendeTraPlugin.DebugSparringActive ||
                    packet.ReadLong() != ticket)
                {
                    Reply(rpc, 4);
                    return;
                }
                var position = packet.ReadVector3();
                var rotation = packet.ReadQuaternion();
                var options = ZendeTraPlugin.SparringBridge.Options();
                // The options are compared as JSON strings, so any change to the server's options
                // after the ticket was issued rejects the submission.
                if (JsonUtility.ToJson(options) != state.Options ||
                    !ValidPlacement(position, rotation, character.GetPosition()))
                {
                    Reply(rpc, 4);
                    return;
                }
                var snapshot = JsonUtility.FromJson<Snapshot>(packet.ReadString());
                // Rejects a packet that has bytes left after the snapshot string.
                if (packet.GetPos() != packet.Size())
                {
                    Reply(rpc, 4);
                    return;
                }
                // The snapshot is tied to this peer's player ID and UID, and the creator it
                // returns is the key under which the partner is tracked.
                snapshot = Snapshot.Authorize(snapshot, options, state.Peer.m_playerID, state.Peer.m_uid);
                Track(snapshot.Creator, Partner.SpawnOnServer(snapshot, position, rotation));
                Reply(rpc, 0);
            }
            catch (Exception exception)
            {
                ZendeTraPlugin.SparringBridge.ReportActionError(exception);
                Reply(rpc, 4);
            }
        }

        // The placement must be a finite point within twelve metres of the player, with a unit rotation.
        internal static bool ValidPlacement(Vector3 position, Quaternion rotation, Vector3 playerPosition)
        {
            // This is the squared length of the rotation. For example, (0,0,0,1) gives 1 and
            // passes the 0.01 tolerance. A NaN component makes the sum NaN, which fails the finite
            // check.
            var squaredRotation = rotation.x * rotation.x + rotation.y * rotation.y + rotation.z * rotation.z +
                                  rotation.w * rotation.w;
            var finite = DefenseRules.Finite(position.x) && DefenseRules.Finite(position.y) &&
                         DefenseRules.Finite(position.z) && DefenseRules.Finite(squaredRotation);
            // 144 = 12 squared. A point 10 m away gives 100 and passes; one 13 m away gives 169
            // and is refused.
            return finite && Mathf.Abs(squaredRotation - 1f) < 0.01f &&
                   (position - playerPosition).sqrMagnitude <= 144f;
        }

        /// <summary>
        /// Before adding, this drops IDs whose ZDO no longer exists, so each list holds only live
        /// partners plus the new one.
        /// </summary>
        private static void Track(long creator, ZDOID id)
        {
            if (!Created.TryGetValue(creator, out var list))
            {
                Created[creator] = list = new List<ZDOID>();
            }
            for (var i = list.Count - 1; i >= 0; i--)
            {
                if (ZDOMan.instance.GetZDO(list[i]) == null)
                {
                    list.RemoveAt(i);
                }
            }
            list.Add(id);
        }

        /// <summary>
        /// Returns 0 on a client or for a creator with no record. The count includes only partners
        /// whose ZDO still existed, and the creator's record is removed afterwards.
        /// </summary>
        internal static int ClearOnServer(long creator)
        {
            if (!ZNet.instance || !ZNet.instance.IsServer() || !Created.TryGetValue(creator, out var list))
            {
                return 0;
            }
            var removed = 0;
            foreach (var id in list)
            {
                var zdo = ZDOMan.instance.GetZDO(id);
                if (zdo == null)
                {
                    continue;
                }
                // Take ownership of the ZDO before destroying it, so the destruction is not left
                // to another owner.
                zdo.SetOwner(ZNet.GetUID());
                // A partner that is loaded in the scene is destroyed through its object; otherwise
                // its ZDO is destroyed directly.
                var view = ZNetScene.instance.FindInstance(zdo);
                if (view)
                {
                    ZNetScene.instance.Destroy(view.gameObject);
                }
                else
                {
                    ZDOMan.instance.DestroyZDO(zdo);
                }
                removed++;
            }
            Created.Remove(creator);
            return removed;
        }

        /// <summary>
        /// The count is meaningful only for result 1, the number of partners cleared.
        /// </summary>
        private static void Reply(ZRpc rpc, int result, int count = 0)
            => rpc.Invoke(ResultRpc, result, count);

        private static void ReceiveResult(ZRpc rpc, int result, int count)
        {
            // Results from any connection other than the server are ignored.
            if (ZendeTraPlugin.SparringBridge.Active && ReferenceEquals(rpc, serverRpc))
            {
                ShowResult(result, count);
            }
        }

        private static void ShowResult(int result, int count)
        {
            // Result codes: 0 means spawned, 1 means cleared count, 2 means no permission or no
            // server connection, 3 means sparring is off, and any other value means the request
            // failed.
            var message = result switch
            {
                0 => SparringText.T("Spawned one sparring partner. GCO PvP rules apply even with friendly fire Off."),
                1 => SparringText.T("Cleared {0} of your sparring partners on the server.", count),
                2 => SparringText.T("The server requires host/admin permission for sparring partner actions."),
                3 => SparringText.T("Enable sparring partners first."),
                _ => SparringText.T("The sparring request was rejected or could not finish. Check the server log and try again."),
            };
            ZendeTraPlugin.SparringBridge.ReportAction(message);
        }
    }
}
