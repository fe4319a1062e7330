using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace dev.evdefen.ModpackFixes.Fixes
{
    /// <summary>
    /// Pure result returned by the connection-approval evaluation helper.
    /// </summary>
    internal readonly struct ConnectionApprovalDecision
    {
        public ConnectionApprovalDecision(bool overrideResult, bool approved, string reason)
        {
            OverrideResult = overrideResult;
            Approved       = approved;
            Reason         = reason;
        }

        /// <summary>
        /// True when the original reason was the game-already-started message, meaning the postfix
        /// should reconsider the result. False when the game vetoed for a different reason
        /// (version mismatch, incomplete ship objects, etc.) — the postfix leaves it alone.
        /// </summary>
        public bool OverrideResult { get; }

        /// <summary>
        /// Final approval decision after applying the late-join window check.
        /// </summary>
        public bool Approved { get; }

        /// <summary>
        /// Final human-readable rejection reason (empty string when approved).
        /// </summary>
        public string Reason { get; }
    }

    /// <summary>
    /// One-slot summary of what a player slot should look like after a late-join assignment.
    /// Produced by <see cref="LateJoinCore.ReconcilePlayerSlotsOnConnect"/>.
    /// </summary>
    internal readonly struct ReconciledSlotState
    {
        public ReconciledSlotState(
            int slotIndex,
            bool isOccupied,
            ulong actualClientId,
            bool isPlayerDead,
            bool isPlayerControlled,
            bool shouldObjectBeActive)
        {
            SlotIndex              = slotIndex;
            IsOccupied             = isOccupied;
            ActualClientId         = actualClientId;
            IsPlayerDead           = isPlayerDead;
            IsPlayerControlled     = isPlayerControlled;
            ShouldObjectBeActive   = shouldObjectBeActive;
        }

        /// <summary>Index of this slot within StartOfRound.allPlayerScripts.</summary>
        public int SlotIndex { get; }

        /// <summary>True if this slot should be considered occupied by a connected player.</summary>
        public bool IsOccupied { get; }

        /// <summary>Expected NetworkObject.OwnerClientId after ChangeOwnership. 0 for host or empty slots.</summary>
        public ulong ActualClientId { get; }

        /// <summary>
        /// True if the player in this slot should be treated as dead because they were
        /// already dead before the assignment. False for the joiner
        /// (joiners are never dead) and for empty slots (dead-value is irrelevant).
        /// </summary>
        public bool IsPlayerDead { get; }

        /// <summary>
        /// True if this slot should count as a spawnable, controlled player. Dead players
        /// are not counted as controlled.
        /// </summary>
        public bool IsPlayerControlled { get; }

        /// <summary>
        /// True if the slot's holder Transform should be active in the hierarchy.
        /// </summary>
        public bool ShouldObjectBeActive { get; }
    }

    /// <summary>
    /// Extended player-slot state carried in the late-join snapshot.
    /// Adds identity and spawn-position info beyond the minimal ReconciledSlotState.
    /// </summary>
    internal readonly struct LateJoinPlayerSlotState
    {
        public LateJoinPlayerSlotState(
            bool isControlled, bool isDead, bool disconnectedMidGame, ulong actualClientId,
            ulong playerSteamId, string playerUsername, int currentSuitId,
            bool isInsideFactory, bool isInElevator, bool isInHangarShipRoom, int health)
        {
            IsControlled        = isControlled;
            IsDead              = isDead;
            DisconnectedMidGame = disconnectedMidGame;
            ActualClientId      = actualClientId;
            PlayerSteamId       = playerSteamId;
            PlayerUsername      = playerUsername ?? string.Empty;
            CurrentSuitId       = currentSuitId;
            IsInsideFactory     = isInsideFactory;
            IsInElevator        = isInElevator;
            IsInHangarShipRoom  = isInHangarShipRoom;
            Health              = health;
        }

        public bool   IsControlled        { get; }
        public bool   IsDead              { get; }
        public bool   DisconnectedMidGame { get; }
        public ulong  ActualClientId      { get; }
        public ulong  PlayerSteamId       { get; }
        public string PlayerUsername      { get; }
        public int    CurrentSuitId       { get; }
        public bool   IsInsideFactory     { get; }
        public bool   IsInElevator        { get; }
        public bool   IsInHangarShipRoom  { get; }
        public int    Health              { get; }
    }

    /// <summary>
    /// Snapshot of an in-progress occupied trigger (button or lever currently being operated)
    /// for late-join sync.
    /// </summary>
    internal readonly struct LateJoinOccupiedTriggerState
    {
        public LateJoinOccupiedTriggerState(ulong networkObjectId, int triggerComponentIndex, int holderSlotIndex)
        {
            NetworkObjectId        = networkObjectId;
            TriggerComponentIndex  = triggerComponentIndex;
            HolderSlotIndex        = holderSlotIndex;
        }

        /// <summary>NetworkObjectId of the trigger parent (e.g. LeverObject, ButtonObject).</summary>
        public ulong NetworkObjectId { get; }

        /// <summary>Index of the InteractTrigger among components of same type on the parent GO.</summary>
        public int TriggerComponentIndex { get; }

        /// <summary>Index of the holder's slot within StartOfRound.allPlayerScripts.</summary>
        public int HolderSlotIndex { get; }
    }

    /// <summary>
    /// Captured game state sent from an approver to a late-joiner.
    /// </summary>
    internal sealed class LateJoinSyncSnapshot
    {
        public LateJoinPlayerSlotState[]  PlayerSlots         { get; set; } = Array.Empty<LateJoinPlayerSlotState>();
        public int                        LivingPlayers       { get; set; }
        public bool                       InShipPhase         { get; set; } = true;
        public bool                       ShipHasLanded       { get; set; }
        public bool                       ShipDoorsEnabled    { get; set; }
        public bool                       HangarDoorsClosed   { get; set; }
        public bool                       TerminalInUse       { get; set; }

        // Level-generation fields — only valid when InShipPhase == false.
        public int                        RandomMapSeed       { get; set; }
        public int                        CurrentLevelId      { get; set; }
        public int                        CurrentWeather      { get; set; } = -1;
        public int                        MoldSpreadIterations { get; set; }
        public int                        MoldStartPosition   { get; set; } = -1;
        public int[]                      DestroyedMold       { get; set; } = Array.Empty<int>();
        public bool                       IsPowerOn           { get; set; } = true;
        public float                      CurrentDayTime      { get; set; }
        public float                      GlobalTime          { get; set; }

        // In-progress triggers — buttons/levers currently animating with a player ON them.
        public LateJoinOccupiedTriggerState[] OccupiedTriggers { get; set; } = Array.Empty<LateJoinOccupiedTriggerState>();
    }

    /// <summary>
    /// Pure-logic helpers for the lobby late-join fix. These are kept out of the MonoBehaviour
    /// patches so they can be unit tested without Unity/Harmony/NGO runtime dependencies.
    /// </summary>
    internal static class LateJoinCore
    {
        /// <summary>
        /// Sentinel value meaning "this seat is unassigned".
        /// </summary>
        internal const ulong UnassignedClientSentinel = 999UL;

        /// <summary>
        /// Approval reason used when the game has already transitioned past the pre-game lobby.
        /// </summary>
        internal const string GameAlreadyStartedReason = "Game has already started!";

        /// <summary>
        /// True when the current state permits late-joining: the host is in the ship phase (or
        /// land-joining is explicitly allowed), the ship isn't actively leaving, and there's
        /// room for one more player.
        /// </summary>
        internal static bool ShouldLobbyBeJoinable(
            bool hasStartOfRound,
            bool inShipPhase,
            bool allowJoiningWhileLanded,
            bool shipHasLanded,
            bool shipIsLeaving,
            int  connectedPlayersAmount,
            int  maxPlayerSlots)
        {
            // A missing StartOfRound or a cap of zero or less always refuses.
            if (!hasStartOfRound || maxPlayerSlots <= 0)
            {
                return false;
            }

            // Host always counts as player 1, and the joiner takes 1 more slot.
            // Two players with max=2 cannot both be appended, so require an actual free seat.
            if ((connectedPlayersAmount + 1) >= maxPlayerSlots)
            {
                // For example, with a cap of 4, a count of 2 passes (2 + 1 = 3) but a count of 3
                // is refused (3 + 1 = 4).
                return false;
            }

            if (shipIsLeaving)
            {
                return false;
            }

            // The ship phase alone is enough. Outside it, joining needs both the landed-join
            // option and a landed ship.
            return inShipPhase || (allowJoiningWhileLanded && shipHasLanded);
        }

        /// <summary>
        /// When the only veto reason is the "Game has already started!" message AND we're within
        /// the late-join window, flip the approval back to allowed. Vetoes for other reasons are preserved.
        /// </summary>
        internal static ConnectionApprovalDecision EvaluateConnectionApproval(
            ulong  requestClientId,
            ulong  localClientId,
            bool   currentlyApproved,
            string currentReason,
            bool   hasStartOfRound,
            bool   inShipPhase,
            bool   allowJoiningWhileLanded,
            bool   shipHasLanded,
            bool   shipIsLeaving,
            int    connectedPlayersAmount,
            int    maxPlayerSlots,
            byte[]? payload = null,
            int?    hostGameVersionNum = null,
            bool    disableSteam = true,
            ICollection<ulong>? kickedSteamIds = null)
        {
            // A request from the local client, the host itself, is never overridden.
            bool isClientHost       = requestClientId == localClientId;
            // Because of ordinal equality, the veto is reconsidered only when the reason text
            // matches exactly. Any other wording passes through unchanged.
            bool isStartedVeto      = !isClientHost
                                      && !currentlyApproved
                                      && string.Equals(currentReason, GameAlreadyStartedReason, StringComparison.Ordinal);

            if (!isStartedVeto)
            {
                // Not our business — hand back unchanged.
                return new ConnectionApprovalDecision(
                    overrideResult: false,
                    approved: currentlyApproved,
                    reason: currentReason ?? string.Empty);
            }

            if (!ShouldLobbyBeJoinable(
                    hasStartOfRound, inShipPhase, allowJoiningWhileLanded,
                    shipHasLanded, shipIsLeaving,
                    connectedPlayersAmount, maxPlayerSlots))
            {
                // Outside the late-join window the veto stands and OverrideResult stays false, so
                // the caller keeps the game's own result.
                return new ConnectionApprovalDecision(
                    overrideResult: false,
                    approved: false,
                    reason: currentReason ?? GameAlreadyStartedReason);
            }

            // Replicate the version + kicked-steam-ID checks, since the return value is overwritten.
            if (payload != null && hostGameVersionNum.HasValue)
            {
                // These checks run only when a payload and a host version are both supplied.
                // Without them, a started-game veto inside the window is approved directly; an
                // empty payload is refused. The payload is read as ASCII text of comma-separated fields.
                string msg   = Encoding.ASCII.GetString(payload);
                if (string.IsNullOrEmpty(msg))
                {
                    return new ConnectionApprovalDecision(
                        overrideResult: true,
                        approved: false,
                        reason: "Unknown; please verify your game files.");
                }

                // Split always yields at least one element, so parts[0] exists. For example,
                // payload text "50,123" against host version 50 passes the version check and
                // leaves "123" as the Steam ID field.
                string[] parts   = msg.Split(',');
                string versionStr = hostGameVersionNum.Value.ToString();
                if (!string.Equals(parts[0], versionStr, StringComparison.Ordinal))
                {
                    return new ConnectionApprovalDecision(
                        overrideResult: true,
                        approved: false,
                        reason: $"Game version mismatch! Their version: {hostGameVersionNum.Value}. Your version: {parts[0]}");
                }

                // The kicked check applies only with Steam enabled. A missing or non-numeric ID
                // field is refused with the kicked message.
                if (!disableSteam)
                {
                    if (parts.Length < 2 || !long.TryParse(parts[1], out long steamId))
                    {
                        return new ConnectionApprovalDecision(
                            overrideResult: true,
                            approved: false,
                            reason: "You cannot rejoin after being kicked.");
                    }

                    // The parsed signed value is cast to ulong before the lookup in the kicked
                    // set.
                    if (kickedSteamIds != null && kickedSteamIds.Contains((ulong)steamId))
                    {
                        return new ConnectionApprovalDecision(
                            overrideResult: true,
                            approved: false,
                            reason: "You cannot rejoin after being kicked.");
                    }
                }
            }

            return new ConnectionApprovalDecision(
                overrideResult: true,
                approved: true,
                reason: string.Empty);
        }

        /// <summary>
        /// Given the pre-connect dead-state and a set of already-connected player clients,
        /// decide the per-slot state applied to each of the <c>totalSlots</c> positions.
        /// <para>Rules applied per slot:</para>
        /// <list type="bullet">
        /// <item>The assigned slot (joiner) is always occupied and controlled, and never dead.</item>
        /// <item>Slot 0 (host) is always occupied.</item>
        /// <item>A slot whose player was dead before the join stays dead (IsPlayerDead = true).</item>
        /// <item>Empty slots are not occupied, not dead, not controlled, and their holders must be inactive.</item>
        /// <item>Occupied slots, including dead players, have their holders active.</item>
        /// </list>
        /// </summary>
        internal static ReconciledSlotState[] ReconcilePlayerSlotsOnConnect(
            int totalSlots,
            IReadOnlyList<ulong> connectedPlayerIdsOrdered,
            IReadOnlyList<bool> wasDeadBeforeConnect,
            int assignedPlayerObjectId,
            ulong joiningClientId,
            out int livingPlayers)
        {
            livingPlayers = 0;
            // A slot count of zero or less yields an empty array and zero living players.
            if (totalSlots <= 0) return Array.Empty<ReconciledSlotState>();

            var slots = new ReconciledSlotState[totalSlots];
            // Either list may be null or shorter than totalSlots. Slots past its end count as not
            // connected and not previously dead.
            int connectedCount = connectedPlayerIdsOrdered?.Count ?? 0;
            int deadFlagCount  = wasDeadBeforeConnect?.Count ?? 0;

            for (int i = 0; i < totalSlots; i++)
            {
                // An assigned index outside 0 to totalSlots-1 matches no slot, so the joiner is
                // placed nowhere.
                bool isJoinerSlot     = (i == assignedPlayerObjectId);
                // An entry equal to UnassignedClientSentinel marks an empty seat even inside the
                // list.
                bool hasConnected     = (i < connectedCount)
                                        && connectedPlayerIdsOrdered[i] != UnassignedClientSentinel;
                // Slot 0 counts as occupied even without a connected entry, in which case it gets
                // client ID 0.
                bool isHostPositionZero = (i == 0);

                bool occupied = isJoinerSlot || hasConnected || isHostPositionZero;
                if (!occupied)
                {
                    slots[i] = new ReconciledSlotState(
                        slotIndex:             i,
                        isOccupied:            false,
                        actualClientId:        0UL,
                        isPlayerDead:          false,
                        isPlayerControlled:    false,
                        shouldObjectBeActive:  false);
                    continue;
                }

                ulong actualClient = isJoinerSlot
                    ? joiningClientId
                    : (hasConnected ? connectedPlayerIdsOrdered[i] : 0UL);

                // The joiner's slot ignores any dead flag stored at its index.
                bool wasDead = !isJoinerSlot
                               && i < deadFlagCount
                               && wasDeadBeforeConnect[i];

                // Dead players keep their holders active, but they don't count as controlled
                // or toward the "living players" tally.
                bool isControlled = !wasDead;
                bool shouldCountAsLiving = isControlled && !wasDead;
                // For an occupied slot this is always true, so dead players keep their holders
                // active.
                bool shouldBeActive      = isControlled || wasDead;

                // Example: 4 slots, connected [0, 5, 999], dead [false, true, false, false],
                // assigned 3, joining 7. Slot 0 is the living host, slot 1 is client 5 and dead,
                // slot 2 is empty, and slot 3 holds client 7. That gives livingPlayers 2.
                if (shouldCountAsLiving) livingPlayers++;

                slots[i] = new ReconciledSlotState(
                    slotIndex:            i,
                    isOccupied:           true,
                    actualClientId:       actualClient,
                    isPlayerDead:         wasDead,
                    isPlayerControlled:   isControlled,
                    shouldObjectBeActive: shouldBeActive);
            }

            return slots;
        }

        /// <summary>
        /// Count of player slots that count toward the "living players" tally
        /// (controlled and not dead).
        /// </summary>
        internal static int ComputeLivingPlayers(
            IReadOnlyList<(bool isControlled, bool isDead)> slots)
        {
            // A null list counts as zero living players.
            if (slots == null) return 0;

            int count = 0;
            for (int i = 0; i < slots.Count; i++)
            {
                if (slots[i].isControlled && !slots[i].isDead)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Decide whether the host should trigger a ship auto-leave on
        /// <c>OnPlayerDisconnect</c> of a joiner: only on the server, outside the ship phase,
        /// with no living players left and not all players dead (the all-dead case is handled by vanilla).
        /// </summary>
        internal static bool ShouldTriggerAutoShipLeaveOnDisconnect(
            bool isServer,
            bool inShipPhase,
            int  livingPlayers,
            bool allPlayersDead)
        {
            // A living count of zero or less qualifies, so negative counts also trigger the leave.
            return isServer
                && !inShipPhase
                && livingPlayers <= 0
                && !allPlayersDead;
        }
    }

    /// <summary>
    /// Binary serialization for <see cref="LateJoinSyncSnapshot"/>.
    /// Manual little-endian layout — no external dependencies so this compiles identically
    /// under every supported BepInEx/Unity runtime.
    /// </summary>
    internal static class LateJoinSyncSerializer
    {
        // Magic: written little-endian, so the byte stream reads "MPLJ...".
        private const uint MagicHeader     = 0x4A4C504D;
        /// <summary>
        /// The reader rejects any other version, so any layout change below needs a new value here.
        /// </summary>
        private const byte ProtocolVersion = 1;

        // Defensive bound on any length-prefixed array during deserialization, so a malformed
        // payload cannot request a huge allocation.
        private const int MaxReasonableArrayLength = 4096;

        /// <summary>Serializes the snapshot to a byte buffer suitable for an NGO ConnectionApproval payload.</summary>
        internal static byte[] Serialize(LateJoinSyncSnapshot snapshot)
        {
            if (snapshot == null) throw new ArgumentNullException(nameof(snapshot));

            // The capacity is only a starting size. ToArray returns exactly the bytes written.
            using (var ms = new MemoryStream(capacity: 512))
            using (var bw = new BinaryWriter(ms, Encoding.UTF8, leaveOpen: true))
            {
                // Field order and types here must match TryDeserialize exactly, because the format
                // carries no field tags.
                bw.Write(MagicHeader);
                bw.Write(ProtocolVersion);

                // PlayerSlots
                var slots = snapshot.PlayerSlots ?? Array.Empty<LateJoinPlayerSlotState>();
                bw.Write(slots.Length);
                for (int i = 0; i < slots.Length; i++)
                {
                    var s = slots[i];
                    // Each slot takes 30 fixed bytes plus the username. That is three bools, two
                    // 8-byte IDs, the username as UTF-8 with a 7-bit length prefix, an int, three
                    // bools and an int.
                    bw.Write(s.IsControlled);
                    bw.Write(s.IsDead);
                    bw.Write(s.DisconnectedMidGame);
                    bw.Write(s.ActualClientId);
                    bw.Write(s.PlayerSteamId);
                    bw.Write(s.PlayerUsername ?? string.Empty);
                    bw.Write(s.CurrentSuitId);
                    bw.Write(s.IsInsideFactory);
                    bw.Write(s.IsInElevator);
                    bw.Write(s.IsInHangarShipRoom);
                    bw.Write(s.Health);
                }

                // Ship state — always
                bw.Write(snapshot.LivingPlayers);
                bw.Write(snapshot.InShipPhase);
                bw.Write(snapshot.ShipHasLanded);
                bw.Write(snapshot.ShipDoorsEnabled);
                bw.Write(snapshot.HangarDoorsClosed);
                bw.Write(snapshot.TerminalInUse);

                // Level-generation fields — skipped during ship phase.
                if (!snapshot.InShipPhase)
                {
                    // The reader decides whether to read this block from the InShipPhase byte
                    // written above, so the condition must stay the same on both sides. The block
                    // is 33 bytes plus 4 per destroyed-mold entry.
                    bw.Write(snapshot.RandomMapSeed);
                    bw.Write(snapshot.CurrentLevelId);
                    bw.Write(snapshot.CurrentWeather);
                    bw.Write(snapshot.MoldSpreadIterations);
                    bw.Write(snapshot.MoldStartPosition);

                    var destroyed = snapshot.DestroyedMold ?? Array.Empty<int>();
                    bw.Write(destroyed.Length);
                    for (int i = 0; i < destroyed.Length; i++) bw.Write(destroyed[i]);

                    bw.Write(snapshot.IsPowerOn);
                    bw.Write(snapshot.CurrentDayTime);
                    bw.Write(snapshot.GlobalTime);
                }

                // Occupied triggers — written always.
                var triggers = snapshot.OccupiedTriggers ?? Array.Empty<LateJoinOccupiedTriggerState>();
                // Each trigger entry is 16 bytes: an 8-byte network ID and two ints.
                bw.Write(triggers.Length);
                for (int i = 0; i < triggers.Length; i++)
                {
                    bw.Write(triggers[i].NetworkObjectId);
                    bw.Write(triggers[i].TriggerComponentIndex);
                    bw.Write(triggers[i].HolderSlotIndex);
                }

                // Pushes any buffered writer data into the stream before it is copied out.
                bw.Flush();
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Attempts to parse a previously-serialized snapshot. Any malformed or unknown-version
        /// buffer returns <c>false</c>.
        /// </summary>
        internal static bool TryDeserialize(byte[]? payload, out LateJoinSyncSnapshot? snapshot)
        {
            snapshot = null;
            // Nine bytes is the smallest possible prefix: magic (4), version (1) and slot count
            // (4). Anything shorter is rejected without throwing.
            if (payload == null || payload.Length < sizeof(uint) + 1 + sizeof(int))
            {
                return false;
            }

            try
            {
                using (var ms = new MemoryStream(payload, writable: false))
                using (var br = new BinaryReader(ms, Encoding.UTF8, leaveOpen: false))
                {
                    uint magic   = br.ReadUInt32();
                    byte version = br.ReadByte();
                    if (magic != MagicHeader || version != ProtocolVersion)
                    {
                        return false;
                    }

                    int slotCount = br.ReadInt32();
                    // The count is checked before allocating, so a corrupt length cannot request a
                    // huge array.
                    if (slotCount < 0 || slotCount > MaxReasonableArrayLength)
                    {
                        return false;
                    }

                    var slots = new LateJoinPlayerSlotState[slotCount];
                    for (int i = 0; i < slotCount; i++)
                    {
                        bool   ctrl  = br.ReadBoolean();
                        bool   dead  = br.ReadBoolean();
                        bool   disc  = br.ReadBoolean();
                        ulong  cid   = br.ReadUInt64();
                        ulong  sid   = br.ReadUInt64();
                        string uname = br.ReadString();
                        int    suit  = br.ReadInt32();
                        bool   fact  = br.ReadBoolean();
                        bool   elev  = br.ReadBoolean();
                        bool   ship  = br.ReadBoolean();
                        int    hp    = br.ReadInt32();

                        slots[i] = new LateJoinPlayerSlotState(
                            ctrl, dead, disc, cid, sid, uname, suit,
                            fact, elev, ship, hp);
                    }

                    // Object initializers run in written order, so these reads consume the stream
                    // in the order the writer produced it. Reordering the assignments would
                    // misread every later field.
                    var snap = new LateJoinSyncSnapshot
                    {
                        PlayerSlots       = slots,
                        LivingPlayers     = br.ReadInt32(),
                        InShipPhase       = br.ReadBoolean(),
                        ShipHasLanded     = br.ReadBoolean(),
                        ShipDoorsEnabled  = br.ReadBoolean(),
                        HangarDoorsClosed = br.ReadBoolean(),
                        TerminalInUse     = br.ReadBoolean(),
                    };

                    // Level-generation fields — present only when InShipPhase is false at write time.
                    if (!snap.InShipPhase)
                    {
                        snap.RandomMapSeed        = br.ReadInt32();
                        snap.CurrentLevelId       = br.ReadInt32();
                        snap.CurrentWeather       = br.ReadInt32();
                        snap.MoldSpreadIterations = br.ReadInt32();
                        snap.MoldStartPosition    = br.ReadInt32();

                        int destroyedLen = br.ReadInt32();
                        if (destroyedLen < 0 || destroyedLen > MaxReasonableArrayLength)
                        {
                            return false;
                        }
                        var destroyed = new int[destroyedLen];
                        for (int i = 0; i < destroyedLen; i++) destroyed[i] = br.ReadInt32();
                        snap.DestroyedMold = destroyed;

                        snap.IsPowerOn      = br.ReadBoolean();
                        snap.CurrentDayTime = br.ReadSingle();
                        snap.GlobalTime     = br.ReadSingle();
                    }

                    // The trigger list follows whether or not the level block was present.
                    int triggerCount = br.ReadInt32();
                    if (triggerCount < 0 || triggerCount > MaxReasonableArrayLength)
                    {
                        return false;
                    }

                    var triggers = new LateJoinOccupiedTriggerState[triggerCount];
                    for (int i = 0; i < triggerCount; i++)
                    {
                        ulong netId = br.ReadUInt64();
                        int   ti    = br.ReadInt32();
                        int   hs    = br.ReadInt32();
                        triggers[i] = new LateJoinOccupiedTriggerState(netId, ti, hs);
                    }
                    snap.OccupiedTriggers = triggers;

                    snapshot = snap;
                    return true;
                }
            }
            catch
            {
                // A read past the end or a malformed string ends here, so callers never receive a
                // partly filled snapshot.
                snapshot = null;
                return false;
            }
        }
    }
}
