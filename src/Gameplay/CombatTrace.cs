/*
 * Defines the serialized records of a battle trace (manifest, unit snapshots, events and paged
 * request/reply messages) and validates them. Manifest checks the header against fixed format
 * constants and checks its unit roster. Events re-runs Manifest and then walks the events in
 * order, checking sequence numbers, tick order, known kinds and unit references. Hash produces the
 * lowercase hex SHA-256 form that HashId requires of the manifest's hash fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace HotUpdate.Gameplay
{
    /// <summary>
    /// Unit snapshot. Manifest requires team 0 ids to equal art and team 1 ids to lie in 100 to
    /// 108.
    /// </summary>
    [Serializable]
    public sealed class CombatUnit
    {
        public int id, team, art, lane, z, hp, maxHp, shield, tier, slot, slow;
        public bool exited, spawned, boss;
    }

    [Serializable]
    public sealed class CombatTraceManifest
    {
        public int schema, protocol, logicVersion, rulesVersion;
        public string kind;
        public int tickMs, lastTick, eventCount;
        public string traceId, traceHash, gameplayHash, skillsHash;
        public int initialDurability, durability, defeated;
        public float duration;
        public bool won;
        public CombatUnit[] initial, final;
        public int[] leaks;
    }

    /// <summary>
    /// One flat record for every event kind. kind decides which fields matter, and tick-valued
    /// fields are converted to seconds by multiplying with PrototypeBattle.Step.
    /// </summary>
    [Serializable]
    public sealed class CombatEvent
    {
        public string kind, skill, action, reason;
        public int seq, tick, source, target, cast, release, end, arrival, fromZ, toZ;
        public int id, team, art, lane, z, hp, maxHp, shield, tier, slot, slow, amount, absorbed, expires, factor;
        public int durability, defeated, leaks;
        public bool boss, spawned, exited, won;
    }

    [Serializable]
    public sealed class CombatPage
    {
        public string activityId, traceId, payload, sha256;
        public int cursor, nextCursor, total;
    }

    [Serializable]
    public sealed class CombatPageReply
    {
        public bool ok;
        public string error;
        public CombatPage page;
    }

    [Serializable]
    public sealed class CombatPageCommand
    {
        public string requestId, action = "battle.events";
        public string activityId, traceId;
        /// <summary>
        /// limit defaults to 256.
        /// </summary>
        public int revision, cursor, limit = 256;
    }

    public static class CombatTraceValidation
    {
        public static string Hash(string text)
        {
            using (var hash = SHA256.Create())
                return BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
        }

        private static bool HashId(string value)
        {
            // Exactly 64 characters from 0-9 and a-f, so uppercase hex fails.
            return value != null && value.Length == 64 && value.All(c => c >= '0' && c <= '9' || c >= 'a' && c <= 'f');
        }

        public static bool Manifest(CombatTraceManifest m)
        {
            // lastTick must be below 2400, that is 120 s at 20 ticks per second with tickMs 50.
            // The roster holds 10 to 15 units, and final must match initial in length.
            if (m == null || m.schema != 1 || m.protocol != 1 || m.logicVersion != 1 || m.rulesVersion != 3 ||
                m.kind != "authoritative_battle" || m.tickMs != 50 || m.lastTick < 0 || m.lastTick >= 120 * 20 || m.eventCount < 1 || m.eventCount > 50000 ||
                m.initialDurability < 1 || m.initialDurability > 1000 || !HashId(m.traceId) || !HashId(m.traceHash) ||
                !HashId(m.gameplayHash) || !HashId(m.skillsHash) || m.initial == null || m.final == null || m.initial.Length != m.final.Length ||
                m.initial.Length < 10 || m.initial.Length > 15) return false;
            var ids = new HashSet<int>();
            foreach (var u in m.initial)
            {
                // A duplicate id fails through ids.Add. Team 0 needs id equal to art, art 0-9,
                // slot 0-5 and tier 1-2. Any other team must be 1, with ids 100-108 and art 0-4.
                if (u == null || !ids.Add(u.id) || u.maxHp < 1 || u.hp < 0 || u.hp > u.maxHp ||
                    u.lane < 0 || u.lane > 2 || u.z < -4000 || u.z > 11000 ||
                    (u.team == 0
                        ? u.id != u.art || u.art < 0 || u.art > 9 || u.slot < 0 || u.slot > 5 || u.tier < 1 || u.tier > 2
                        : u.team != 1 || u.id < 100 || u.id > 108 || u.art < 0 || u.art > 4)) return false;
            }
            // The enemy count must equal PrototypeBattle.TotalEnemies. final must list exactly the
            // initial ids: same length, every id known and all distinct.
            return ids.Count(id => id >= 100) == PrototypeBattle.TotalEnemies && m.final.All(u => u != null && ids.Contains(u.id)) &&
                m.final.Select(u => u.id).Distinct().Count() == ids.Count;
        }

        public static bool Events(CombatTraceManifest m, CombatEvent[] events)
        {
            if (!Manifest(m) || events == null || events.Length != m.eventCount) return false;
            var ids = new HashSet<int>(m.initial.Select(u => u.id));
            // Starting at -1 lets a first tick of 0 pass.
            var last = -1;
            var kinds = new HashSet<string> { "spawn", "move", "cast_start", "release", "cast_end", "cancel", "projectile", "hit", "heal", "shield", "slow", "shield_expired", "slow_expired", "death", "exit", "expired", "battle_end" };
            for (var i = 0; i < events.Length; i++)
            {
                var e = events[i];
                // seq must equal the event's position, and ticks never decrease or exceed
                // lastTick.
                if (e == null || e.seq != i || e.tick < last || e.tick > m.lastTick || !kinds.Contains(e.kind)) return false;
                last = e.tick;
                var usesSource = e.kind == "cast_start" || e.kind == "release" || e.kind == "cast_end" || e.kind == "cancel" || e.kind == "projectile" || e.kind == "hit" || e.kind == "heal" || e.kind == "shield" || e.kind == "slow" || e.kind == "death" || e.kind == "expired";
                var usesTarget = e.kind == "spawn" || e.kind == "move" || e.kind == "projectile" || e.kind == "hit" || e.kind == "heal" || e.kind == "shield" || e.kind == "slow" || e.kind == "shield_expired" || e.kind == "slow_expired" || e.kind == "death" || e.kind == "exit" || e.kind == "expired";
                // Ids are checked only for kinds that reference units. cast_start needs release at
                // or after its tick and end strictly after release, and a projectile must arrive
                // after the tick it fires on.
                if (usesSource && !ids.Contains(e.source) || usesTarget && !ids.Contains(e.target) || e.kind == "cast_start" && (e.release < e.tick || e.end <= e.release) || e.kind == "projectile" && e.arrival <= e.tick) return false;
            }
            // The final event must be battle_end exactly at lastTick.
            return events[events.Length - 1].kind == "battle_end" && events[events.Length - 1].tick == m.lastTick;
        }
    }
}
