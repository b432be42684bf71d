using System.Collections.Generic;
using System.Reflection;
using Il2CppInterop.Runtime;
using Unity.Collections;
using Unity.Entities;
using ProjectM;
using ProjectM.Network;
using HarmonyX = HarmonyLib.Harmony;

namespace UniversalCooldownUI;

// Requests state from the server with a chat command and reads the server's
// replies as ChatMessageServerEvent entities on the client. Reply parts are
// prefixed "UCUI|" so they cannot collide with real chat.
internal static class ChatSync
{
    /// <summary>
    /// Both the type and the method are looked up by name at runtime. If either is missing or
    /// patching throws, this only logs, chat sync stays off and the rest of the mod keeps running.
    /// </summary>
    internal static void Install(HarmonyX harmony)
    {
        try
        {
            var chatType = HarmonyLib.AccessTools.TypeByName("ProjectM.UI.ClientChatSystem");
            var onUpdate = chatType == null ? null :
                HarmonyLib.AccessTools.Method(chatType, "OnUpdate");
            if (onUpdate == null)
            {
                Plugin.L.LogWarning("[ChatSync] ClientChatSystem.OnUpdate not found - chat sync disabled");
                return;
            }
            harmony.Patch(onUpdate, prefix:
                new HarmonyLib.HarmonyMethod(typeof(ChatSync).GetMethod("OnChatUpdate",
                    BindingFlags.Static | BindingFlags.NonPublic)));
            Plugin.L.LogInfo("[ChatSync] chat hooked");
        }
        catch (System.Exception e)
        {
            Plugin.L.LogWarning("[ChatSync] install: " + e.Message);
        }
    }

    // A new character/session means the cached LocalUser/LocalCharacter entities
    // belong to the old session; re-resolve so requests target the live user.
    internal static void ResetSession()
    {
        // _resolved and the cached entities must be cleared together, or ResolveLocalEntities
        // would return early and keep the old session's entities.
        _resolved = false;
        _localUser = Entity.Null;
        _localCharacter = Entity.Null;
        _world = null;
        // Zeroing both timers lets the first poll and request of the new session go out at once.
        // It also ends the float.MaxValue stop set by a non-positive poll interval.
        _nextAuto = 0;
        _nextRequest = 0;
        Parts.Clear();
        _expected = 0;
        _received = 0;
    }

    internal static void SetWorld(World world)
    {
        // Only the first non-null world is kept. A later world is ignored until ResetSession
        // clears _world.
        if (_world == null && world != null) _world = world;
    }

    // Periodic poll; the interval comes from the config and is clamped to 5-300s.
    // A non-positive interval turns polling off.
    internal static void AutoPoll()
    {
        if (_world == null) return;
        if (UnityEngine.Time.time < _nextAuto) return;
        int poll = 20;
        // If reading the config throws, the default of 20 seconds is used.
        try { poll = Plugin.PollSeconds.Value; } catch { }
        // Polling stays off until ResetSession zeroes _nextAuto. Changing the config to a positive
        // value has no effect before then.
        if (poll <= 0) { _nextAuto = float.MaxValue; return; }
        // For example, 2 becomes 5 seconds and 1000 becomes 300 seconds.
        _nextAuto = UnityEngine.Time.time + UnityEngine.Mathf.Clamp(poll, 5, 300);
        Request();
    }

    // Triggers a fresh server sync. Rate-limited so a chatty input cannot spam the server.
    internal static void Request()
    {
        if (_world == null) return;
        if (UnityEngine.Time.time < _nextRequest) return;
        // The cooldown is stamped before Send. A send that returns early because the local
        // entities are missing still uses up the 8 second window. A poll that lands inside that
        // window is dropped, not queued.
        _nextRequest = UnityEngine.Time.time + RequestCooldown;
        Send(RequestCommand);
    }

    private const string ProtocolPrefix = "UCUI|";
    private const string RequestCommand = ".ucui d";
    private const float RequestCooldown = 8f;
    private static World _world;
    private static Entity _localUser;
    private static Entity _localCharacter;
    private static bool _resolved;
    private static float _nextRequest;

    private static readonly List<string> Parts = new List<string>();

    private static int _expected;
    private static int _received;
    private static float _nextAuto;

    // One-time acquisition of the local user/character entities by querying;
    // runs once per session, never per-frame.
    private static void ResolveLocalEntities(EntityManager em)
    {
        if (_resolved) return;
        // The flag is set before querying. A query that finds nothing or throws is not retried
        // until ResetSession, and Send returns early until then.
        _resolved = true;
        try
        {
            var uq = em.CreateEntityQuery(ComponentType.ReadOnly<LocalUser>());
            var us = uq.ToEntityArray(Allocator.Temp);
            // Only the first matching entity is taken.
            try { if (us.Length > 0) _localUser = us[0]; }
            finally { us.Dispose(); uq.Dispose(); }

            var cq = em.CreateEntityQuery(ComponentType.ReadOnly<LocalCharacter>());
            var cs = cq.ToEntityArray(Allocator.Temp);
            try { if (cs.Length > 0) _localCharacter = cs[0]; }
            finally { cs.Dispose(); cq.Dispose(); }
        }
        catch (System.Exception e)
        {
            Plugin.L.LogWarning("[ChatSync] local entities: " + e.Message);
        }
    }

    // Creates a network event entity carrying a ChatMessageEvent from the local
    // user/character, which is sent to the server.
    private static void Send(string text)
    {
        try
        {
            var em = _world.EntityManager;
            ResolveLocalEntities(em);
            // Without both entities no event entity is created and nothing is sent.
            if (_localUser == Entity.Null || _localCharacter == Entity.Null) return;

            var types = new ComponentType[]
            {
                ComponentType.ReadOnly<FromCharacter>(),
                ComponentType.ReadOnly<NetworkEventType>(),
                ComponentType.ReadOnly<SendNetworkEventTag>(),
                ComponentType.ReadOnly<ChatMessageEvent>(),
            };

            var msg = new ChatMessageEvent
            {
                MessageText = text,
                MessageType = (ChatMessageType)4,
                ReceiverEntity = em.GetComponentData<NetworkId>(_localUser),
            };

            var type = new NetworkEventType
            {
                IsAdminEvent = false,
                EventId = NetworkEvents.EventId_ChatMessageEvent,
                IsDebugEvent = false,
            };

            // The entity is created with all four component types first, so the SetComponentData
            // calls below have components to write into.
            var entity = em.CreateEntity(types);
            em.SetComponentData(entity, new FromCharacter
            {
                Character = _localCharacter,
                User = _localUser,
            });
            em.SetComponentData(entity, type);
            em.SetComponentData(entity, msg);
            Plugin.L.LogInfo("[ChatSync] data requested");
        }
        catch (System.Exception e)
        {
            Plugin.L.LogWarning("[ChatSync] send: " + e.Message);
        }
    }

    private static void OnChatUpdate()
    {
        try
        {
            if (_world == null || !_world.IsCreated) return;
            var em = _world.EntityManager;
            var q = em.CreateEntityQuery(ComponentType.ReadOnly<ChatMessageServerEvent>());
            var entities = q.ToEntityArray(Allocator.Temp);
            try
            {
                for (int i = 0; i < entities.Length; i++)
                {
                    var e = entities[i];
                    // Skips entities that no longer carry the component after the array was taken.
                    if (!em.HasComponent<ChatMessageServerEvent>(e)) continue;
                    var m = em.GetComponentData<ChatMessageServerEvent>(e);
                    string text = m.MessageText.ToString();
                    if (string.IsNullOrEmpty(text)) continue;

                    // Handle then destroy a matched message so it is not also
                    // printed into the in-game chat window.
                    if (text.StartsWith(ProtocolPrefix, System.StringComparison.Ordinal))
                    {
                        // HandlePart catches its own exceptions, so the destroy below always runs
                        // for a prefixed message.
                        HandlePart(text);
                        em.DestroyEntity(e);
                    }
                    else if (text.Trim().StartsWith(RequestCommand,
                        System.StringComparison.OrdinalIgnoreCase))
                    {
                        // Server's echo of our own request - destroy silently so
                        // it never lands in the player's chat window.
                        em.DestroyEntity(e);
                    }
                }
            }
            finally { entities.Dispose(); q.Dispose(); }
        }
        catch (System.Exception e)
        {
            Plugin.L.LogWarning("[ChatSync] read: " + e.Message);
        }
    }

    // Accumulates numbered parts; emits one combined payload once all have arrived.
    // Format: "UCUI|<part>|<totalParts>|<chunk>".
    private static void HandlePart(string text)
    {
        try
        {
            // Split-limit keeps the payload's '|' characters intact.
            var split = text.Split(new[] { '|' }, 4);
            // Fewer than four fields means the message is ignored and the sequence state is left
            // unchanged.
            if (split.Length < 4) return;
            if (!int.TryParse(split[1], out int part)) return;
            if (!int.TryParse(split[2], out int total)) return;
            // The part number is only checked to be positive and to be 1 for a restart. It is
            // never compared with total, so a duplicate counts toward completion. Chunks are
            // joined in arrival order, not by part number.
            if (total <= 0 || part <= 0) return;

            // A new sequence starts when part 1 arrives or the total changes,
            // so leftovers of an incomplete sequence are dropped.
            if (total != _expected || part == 1)
            {
                Parts.Clear();
                _expected = total;
                _received = 0;
            }

            Parts.Add(split[3]);
            _received++;
            // With total 3, the payload is built on the third accepted part.
            if (_received < _expected) return;

            // '~' stands in for a newline in the wire text. For example, chunks "a~b" and "c"
            // become "a\nbc".
            string payload = string.Concat(Parts).Replace('~', '\n');
            Parts.Clear();
            _expected = 0;
            _received = 0;
            // State is cleared before the callback, so an exception in it cannot leave a
            // half-finished sequence behind.
            BuffsTab.OnRemotePayload(payload);
        }
        catch (System.Exception e)
        {
            Plugin.L.LogWarning("[ChatSync] part: " + e.Message);
        }
    }
}
