/*
 * Plain data classes for prototype gameplay: a command payload sent for actions, a server pinball
 * shot result, and the inputs of a prepared battle. They use public fields and the Serializable
 * attribute so field-based serializers can fill them. Only RemoteShot has behaviour: it converts a
 * shot into a presentation result.
 */
using System;

namespace HotUpdate.Gameplay
{
    /// <summary>Serializable command payload for prototype actions.</summary>
    [Serializable]
    public sealed class PrototypeCommand
    {
        public string requestId, action, activityId, mailId;
        public string[] mailIds;
        public int revision;
        public int aim, pet, slot, stageId, item, day, chest, choice, target, combatProtocol;
        public int[] tapFish, taps;
    }

    /// <summary>Server pinball shot result that converts into a presentation result.</summary>
    [Serializable]
    public sealed class RemoteShot
    {
        public string id;
        public long readyAt;
        public UnityEngine.Vector2[] path;
        public int bin, candy, coins;

        /// <summary>
        /// Copies bin, candy and coins into a new result and appends the path points in their
        /// original order.
        /// </summary>
        public PinballResult ToPresentation()
        {
            var result = new PinballResult { Bin = bin, Candy = candy, Coins = coins };
            result.Path.AddRange(path);
            return result;
        }
    }

    /// <summary>Serializable snapshot of a prepared battle's inputs.</summary>
    [Serializable]
    public sealed class BattleSnapshot
    {
        public int level;
        public int stageId;
        public int challengeId;
        public int rulesVersion;
        public int[] stages;
        public int[] formation;
        public bool legacy;
        public PrototypeConfig config;
        public string gameplayHash;
        public string skillsHash;
    }
}
