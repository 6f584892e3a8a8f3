// Stand-in for the game server: the friend book (requests, friends, blocks), gifts, camp visits and
// the treasure hunt in a friend's camp. Both sides of a relation live in the two accounts' states.
using System;
using System.Linq;
using HotUpdate.Gameplay;

namespace GameServer
{
    public sealed partial class GameLogic
    {
        static int[] With(int[] ids, int id) => ids.Contains(id) ? ids : ids.Append(id).ToArray();
        static int[] Without(int[] ids, int id) => ids.Where(x => x != id).ToArray();

        /// <summary>How <paramref name="s"/>'s owner sees player <paramref name="p"/>.</summary>
        static string Relation(PrototypeSave s, int p) =>
            s.friendBlocked.Contains(p) ? "blocked" : s.friendIds.Contains(p) ? "friend" : s.friendIn.Contains(p) ? "incoming" : s.friendOut.Contains(p) ? "outgoing" : "none";

        /// <summary>A card: the lineup (formation and the ten pets' stages) and the camp only when asked.</summary>
        static FriendCard Card(Account a, string relation, bool lineup, bool camp) => new FriendCard
        {
            pid = a.Pid, name = a.Name, relation = relation,
            formation = lineup ? a.State.formation : null, stages = lineup ? a.State.stages : null, camp = camp ? a.State.campLayout : null
        };

        FriendBook Book(Account a)
        {
            var s = a.State; var f = Config.friends;
            FriendCard[] Rows(int[] ids, string relation) =>
                ids.Select(id => Find(id)).Where(o => o != null).Select(o => Card(o, relation, relation == "friend", false)).ToArray();
            return new FriendBook
            {
                limit = f.limit, requestLimit = f.requestLimit, blockLimit = f.blockLimit, sendLimit = f.sendLimit, receiveLimit = f.receiveLimit,
                sent = s.giftSent.Length, received = s.giftFrom.Length,
                friends = Rows(s.friendIds, "friend"), incoming = Rows(s.friendIn, "incoming"), outgoing = Rows(s.friendOut, "outgoing"), blocked = Rows(s.friendBlocked, "blocked")
            };
        }

        [Command("friend.list", Revision = false)]
        string FriendList(Ctx c) { c.Reply.friends = Book(c.A); return null; }

        /// <summary>
        /// Runs a friend action on the caller's state and the target's (refreshed first; changed only
        /// after every check passed), then answers the book with the target's card.
        /// </summary>
        string Friend(Ctx c, Func<PrototypeSave, PrototypeSave, int, int, string> act, bool camp = false)
        {
            int target = c.Cmd.target, me = (int)c.A.Pid;
            if (target == me) return "friend_self";
            var other = Find(target);
            if (other == null) return "friend_missing";
            var error = Update(other, c.Now, () => act(c.S, other.State, me, target));
            if (error != null) return error;
            var book = Book(c.A); var relation = Relation(c.S, target);
            book.card = Card(other, relation, relation == "friend" && c.Cmd.action != "friend.lookup", camp);
            c.Reply.friends = book;
            return null;
        }

        /// <summary>Drops every friend and request between the two players.</summary>
        static void Unlink(PrototypeSave s, PrototypeSave o, int me, int target)
        {
            s.friendIds = Without(s.friendIds, target); s.friendIn = Without(s.friendIn, target); s.friendOut = Without(s.friendOut, target);
            o.friendIds = Without(o.friendIds, me); o.friendIn = Without(o.friendIn, me); o.friendOut = Without(o.friendOut, me);
        }

        string Befriend(PrototypeSave s, PrototypeSave o, int me, int target)
        {
            if (s.friendIds.Length >= Config.friends.limit || o.friendIds.Length >= Config.friends.limit) return "friend_full";
            Unlink(s, o, me, target);
            s.friendIds = With(s.friendIds, target); o.friendIds = With(o.friendIds, me);
            return null;
        }

        [Command("friend.lookup", Revision = false)]
        string FriendLookup(Ctx c) => Friend(c, (s, o, me, t) => null);

        [Command("friend.request")]
        string FriendRequest(Ctx c) => Friend(c, (s, o, me, t) =>
        {
            var f = Config.friends;
            if (s.friendBlocked.Contains(t) || o.friendBlocked.Contains(me)) return "friend_blocked";
            if (s.friendIds.Contains(t)) return "friend_exists";
            if (s.friendOut.Contains(t)) return "friend_pending";
            if (s.friendIn.Contains(t)) return Befriend(s, o, me, t);
            if (s.friendIds.Length >= f.limit || s.friendOut.Length >= f.requestLimit || o.friendIn.Length >= f.requestLimit) return "friend_full";
            s.friendOut = With(s.friendOut, t); o.friendIn = With(o.friendIn, me);
            return null;
        });

        [Command("friend.accept")]
        string FriendAccept(Ctx c) => Friend(c, (s, o, me, t) => s.friendIn.Contains(t) ? Befriend(s, o, me, t) : "friend_request_missing");

        [Command("friend.decline")]
        string FriendDecline(Ctx c) => Friend(c, (s, o, me, t) =>
        {
            if (!s.friendIn.Contains(t)) return "friend_request_missing";
            s.friendIn = Without(s.friendIn, t); o.friendOut = Without(o.friendOut, me);
            return null;
        });

        [Command("friend.cancel")]
        string FriendCancel(Ctx c) => Friend(c, (s, o, me, t) =>
        {
            if (!s.friendOut.Contains(t)) return "friend_request_missing";
            s.friendOut = Without(s.friendOut, t); o.friendIn = Without(o.friendIn, me);
            return null;
        });

        [Command("friend.remove")]
        string FriendRemove(Ctx c) => Friend(c, (s, o, me, t) =>
        {
            if (!s.friendIds.Contains(t)) return "friend_required";
            Unlink(s, o, me, t);
            return null;
        });

        [Command("friend.block")]
        string FriendBlock(Ctx c) => Friend(c, (s, o, me, t) =>
        {
            if (s.friendBlocked.Contains(t)) return null;
            if (s.friendBlocked.Length >= Config.friends.blockLimit) return "friend_full";
            Unlink(s, o, me, t);
            s.friendBlocked = With(s.friendBlocked, t);
            return null;
        });

        [Command("friend.unblock")]
        string FriendUnblock(Ctx c) => Friend(c, (s, o, me, t) =>
        {
            if (!s.friendBlocked.Contains(t)) return "friend_not_blocked";
            s.friendBlocked = Without(s.friendBlocked, t);
            return null;
        });

        /// <summary>The friend gets the config's gift; each side has a daily limit, and a pair gifts one way a day.</summary>
        [Command("friend.gift")]
        string FriendGift(Ctx c) => Friend(c, (s, o, me, t) =>
        {
            var f = Config.friends;
            if (!s.friendIds.Contains(t)) return "friend_required";
            if (s.giftSent.Contains(t)) return "gift_sent";
            if (s.giftFrom.Contains(t)) return "gift_pair";
            if (s.giftSent.Length >= f.sendLimit) return "gift_send_limit";
            if (o.giftFrom.Length >= f.receiveLimit) return "gift_receive_limit";
            s.giftSent = With(s.giftSent, t); o.giftFrom = With(o.giftFrom, me);
            Grant(o, f.gift);
            return null;
        });

        [Command("friend.visit", Revision = false)]
        string FriendVisit(Ctx c) => Friend(c, (s, o, me, t) => s.friendIds.Contains(t) ? null : "friend_required", true);

        /// <summary>The band of the caller's cleared stages, three friends a day, each once; the event is drawn.</summary>
        [Command("friend.treasure")]
        string FriendTreasure(Ctx c)
        {
            TreasureFind find = null;
            var error = Friend(c, (s, o, me, t) =>
            {
                var tr = Config.treasure;
                if (!Cleared(s, tr.unlockStage) || ClearedCount(s) < tr.bands[0].minClears) return "treasure_locked";
                if (!s.friendIds.Contains(t)) return "friend_required";
                if (s.treasurePlayed >= tr.dailyLimit) return "treasure_limit";
                if (s.treasureSeen.Contains(t)) return "treasure_seen";
                var band = tr.bands.Last(b => ClearedCount(s) >= b.minClears);
                s.treasurePlayed++; s.treasureSeen = With(s.treasureSeen, t);
                find = new TreasureFind { index = Rng.Next(tr.events.Length), reward = Grant(s, band.reward) };
                return null;
            }, true);
            if (error == null) c.Reply.friends.treasure = find;
            return error;
        }
    }
}
