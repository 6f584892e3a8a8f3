/*
 * Talks to a gameplay HTTP service with bearer tokens from a session supplier, and checks every
 * reply before passing it to a callback. Commands built by Command go out through Send. Send first
 * stores the JSON body in PlayerPrefs under a key tied to the base URL and player id, and Replay
 * resends that same body. The stored body is deleted only after a reply passes every check in
 * Request. Request renews the session at most once, through Renew, when no valid session exists or
 * the server answers 401. It then checks config and state consistency and the receipts for mail,
 * chest, rank, friend and fish actions. LoadCombat pages a combat trace on its own and verifies
 * each page hash and the hash of the whole trace.
 */
using UnityEngine;
using UnityEngine.Networking;
using System;
using System.Collections;
using System.Text;

namespace HotUpdate.Gameplay {
	/// <summary>
	/// The battle handle from the server. LoadCombat requires its id to match every page and its
	/// snapshot hashes to match the trace manifest.
	/// </summary>
	[Serializable] public sealed class RemoteBattle { public string id; public long readyAt; public BattleSnapshot snapshot; public CombatTraceManifest trace; }
	[Serializable] public sealed class CaptureProbability { public int pet; public float baseProbability; public float probability; }
	[Serializable] public sealed class DailyStatus { public int day; public long resetAt; }
	[Serializable] public sealed class RewardsStatus { public int dailyClaimed; }
	[Serializable] public sealed class CaptureStatus { public bool tutorial; public bool completed; public bool pityReady; public int count; public int duplicateStreak; public CaptureProbability[] entries; }
	[Serializable] public sealed class MailClaimEntry { public string mailId; public string status; }
	[Serializable] public sealed class BattleHeroStats { public int pet; public int slot; public int skills; public float damage; public float healing; public float absorbed; }
	/// <summary>
	/// One flat result shape is shared by all actions. Each validator reads only the fields its
	/// action fills, for example fishScore for fish.finish, or kind and choice for chest.open.
	/// </summary>
	[Serializable] public sealed class PrototypeResult { public string id; public int pet; public int durability; public int defeated; public int stageId; public int challengeId; public int bestMs; public bool duplicate; public bool won; public bool firstClear; public bool tutorial; public bool pity; public bool improved; public int shards; public int item; public int slot; public int chargedCoins; public float duration; public StageReward reward; public int chest; public int choice; public int remaining; public int count; public int fishScore; public ChestReward chestReward; public string kind; public string mailId; public int claimedCount; public MailClaimEntry[] entries; public BattleHeroStats[] stats; public int[] leaks; }
	[Serializable] public sealed class RankEntry { public long pid; public int score; public int place; public int at; public string name; }
	[Serializable] public sealed class RankBoard { public int board; public int total; public int selfPlace; public int selfScore; public int selfAt; public RankEntry[] entries; }
	[Serializable] public sealed class FriendCard { public long pid; public string name; public string relation; public int[] formation; public int[] stages; public int[] camp; }
	[Serializable] public sealed class FriendBook { public int limit; public int requestLimit; public int blockLimit; public int sendLimit; public int receiveLimit; public int sent; public int received; public FriendCard[] friends; public FriendCard[] incoming; public FriendCard[] outgoing; public FriendCard[] blocked; public FriendCard card; public TreasureFind treasure; }
	[Serializable] public sealed class TreasureFind { public int index; public StageReward reward; }
	[Serializable] public sealed class FishSpot { public int at; public int window; public int points; }
	[Serializable] public sealed class FishSession { public string id; public long startedAt; public long deadline; public FishSpot[] spots; }
	/// <summary>
	/// Deserialized by JsonUtility from every /game/state and /game/command body. Request rejects
	/// it unless config, state, capture and daily agree with each other, and the per-action
	/// validators then read the optional sections.
	/// </summary>
	[Serializable] public sealed class PrototypeReply {
		public bool ok; public bool replayed; public string error; public string configVersion; public string action; public long serverTime;
		public PrototypeSave state; public PrototypeConfig config; public RemoteShot shot; public RemoteBattle battle; public PrototypeResult result;
		public PrototypeResult lastBattleResult; public PrototypeResult lastCaptureResult; public CaptureStatus capture; public DailyStatus daily; public RewardsStatus rewards; public RankBoard rank; public FriendBook friends; public FishSession fish;
	}
	public sealed class PrototypeApi {
		/// <summary>
		/// _session is called again at each use, so a token replaced by _reauthenticate is seen at
		/// once. When _reauthenticate is null, invalid sessions and 401 answers end as
		/// "unauthorized" with no retry.
		/// </summary>
		readonly string _base, _key; readonly Func<HotUpdate.Net.SessionData> _session; readonly long _pid; readonly Action _reauthenticate;
		/// <summary>
		/// True while a sent command body is stored. Send refuses new commands until Request
		/// accepts a reply and deletes the key.
		/// </summary>
		public bool HasPending { get { return !string.IsNullOrEmpty(PlayerPrefs.GetString(_key, "")); } }
		/// <summary>
		/// The trailing slash is trimmed so that path suffixes join with one slash. The escaped
		/// base URL and the pid go into the key, so each server and player keeps its own pending
		/// slot.
		/// </summary>
		public PrototypeApi(string httpBase, long pid, Func<HotUpdate.Net.SessionData> session, Action reauthenticate = null) { _base = httpBase.TrimEnd('/'); _pid = pid; _session = session; _reauthenticate = reauthenticate; _key = "AIGame.G1.pending." + Uri.EscapeDataString(_base) + "." + pid; }
		/// <summary>
		/// Each command gets a fresh requestId. The receipt validators later require result.id, or
		/// fish.id for fish.begin, to equal it, so a replayed body keeps the same id. Parameters an
		/// action does not use stay 0 or null.
		/// </summary>
		public PrototypeCommand Command(string action, int revision, int aim = 0, int pet = 0, int slot = 0, string activity = null, int stageId = 0, int item = 0, int day = 0, string mailId = null, string[] mailIds = null, int chest = 0, int choice = 0, int target = 0, int[] tapFish = null, int[] taps = null) {
			var command = new PrototypeCommand { requestId = Guid.NewGuid().ToString("N"), action = action, revision = revision, aim = aim, pet = pet, slot = slot, activityId = activity, stageId = stageId, item = item, day = day, mailId = mailId, mailIds = mailIds, chest = chest, choice = choice, target = target, tapFish = tapFish, taps = taps };
			// Only battle.begin and challenge.begin are flagged with combat protocol 1; every
			// other action sends 0.
			command.combatProtocol = action == "battle.begin" || action == "challenge.begin" ? 1 : 0; return command;
		}
		/// <summary>
		/// Downloads a combat trace page by page from cursor 0 up to manifest.eventCount. It checks
		/// each page against the manifest, then hashes the rejoined JSON array against traceHash
		/// before reporting the events. Every path calls done once, with either events or an error
		/// code.
		/// </summary>
		public IEnumerator LoadCombat(RemoteBattle battle, Action<CombatEvent[], string> done) {
			// No request is made unless the manifest passes validation and the snapshot uses rules
			// version 3 with gameplay and skills hashes equal to the manifest's.
			CombatTraceManifest manifest = battle?.trace; if (!CombatTraceValidation.Manifest(manifest) || battle.snapshot?.rulesVersion != 3 || battle.snapshot.gameplayHash != manifest.gameplayHash || battle.snapshot.skillsHash != manifest.skillsHash) { done(null, "invalid_combat_trace"); yield break; }
			// joined rebuilds one JSON array from the page payloads, so the whole trace can be
			// hashed as the server hashed it.
			var events = new System.Collections.Generic.List<CombatEvent>(manifest.eventCount); var joined = new StringBuilder("["); int cursor = 0;
			while (cursor < manifest.eventCount) { CombatPageReply reply = null; string error = "network_unavailable";
				// Up to three attempts per page. The session is read again on each attempt, and a
				// session that is missing, invalid or for another player ends the load without
				// retrying.
				for (int attempt = 0; attempt < 3; attempt++) { var session = _session(); if (session == null || session.Pid != _pid || !session.IsValid) { done(null, "unauthorized"); yield break; }
					// A new requestId on each attempt; cursor asks for the page that starts at the
					// first event not yet received.
					var command = new CombatPageCommand { requestId = Guid.NewGuid().ToString("N"), activityId = battle.id, traceId = manifest.traceId, cursor = cursor };
					// A body that cannot be parsed leaves reply null, and it is then treated like
					// a network failure.
					using (var request = new UnityWebRequest(_base + "/game/command", UnityWebRequest.kHttpVerbPOST)) { request.timeout = 15; request.downloadHandler = new DownloadHandlerBuffer(); request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(JsonUtility.ToJson(command))); request.SetRequestHeader("Content-Type", "application/json"); request.SetRequestHeader("Authorization", "Bearer " + session.Token); yield return request.SendWebRequest(); try { reply = JsonUtility.FromJson<CombatPageReply>(request.downloadHandler.text); } catch (Exception) { reply = null; }
						// On 401 the load waits up to 18 real-time seconds for the token to
						// change. It still counts the attempt as failed, so the next attempt uses
						// the renewed session. Without a renew callback, a 401 falls to the else
						// branch instead.
						if (request.responseCode == 401 && _reauthenticate != null) { _reauthenticate(); double renewDeadline = Time.realtimeSinceStartupAsDouble + 18; while (Time.realtimeSinceStartupAsDouble < renewDeadline && _session()?.Token == session.Token) yield return null; reply = null; error = "unauthorized"; }
						else { if (request.result == UnityWebRequest.Result.Success && reply != null && reply.ok) break; error = reply?.error ?? "network_unavailable"; reply = null; } }
					// Back-off of 0.25 s after the first attempt and 0.5 s after the second; there
					// is no wait after the third.
					if (attempt < 2) yield return new WaitForSecondsRealtime(0.25f * (attempt + 1)); }
				// After three failed attempts the last recorded error is reported.
				if (reply?.page == null) { done(null, error); yield break; }
				// The page must echo the battle, trace and cursor, and advance by 1 to 256 events
				// without passing total. Its payload must be at most 262144 characters with a hash
				// equal to sha256. Example: with cursor 0 and 600 events, nextCursor must lie in
				// 1..256.
				var page = reply.page; if (page.activityId != battle.id || page.traceId != manifest.traceId || page.cursor != cursor || page.total != manifest.eventCount || page.nextCursor <= cursor || page.nextCursor > Math.Min(cursor + 256, page.total) || page.payload == null || page.payload.Length > 262144 || CombatTraceValidation.Hash(page.payload) != page.sha256) { done(null, "invalid_combat_trace"); yield break; }
				// JsonUtility cannot read a bare top-level array, so the payload is wrapped in an
				// object with an events field. A parse exception leaves batch null.
				CombatEventArray batch = null; try { batch = JsonUtility.FromJson<CombatEventArray>("{\"events\":" + page.payload + "}"); } catch (Exception) {}
				// The event count must equal the cursor advance, and the payload must be
				// bracketed, because the next step strips exactly its first and last character.
				if (batch?.events == null || batch.events.Length != page.nextCursor - cursor || page.payload.Length < 2 || page.payload[0] != '[' || page.payload[page.payload.Length - 1] != ']') { done(null, "invalid_combat_trace"); yield break; }
				if (cursor > 0) joined.Append(',');
				// Pages "[a,b]" and "[c]" become "[a,b,c]" in joined, and the cursor moves to
				// nextCursor.
				joined.Append(page.payload, 1, page.payload.Length - 2); events.AddRange(batch.events); cursor = page.nextCursor; reply = null; }
			joined.Append(']'); var ordered = events.ToArray();
			// The rejoined array must hash to traceHash, and the ordered events must pass the
			// manifest's event validation.
			if (CombatTraceValidation.Hash(joined.ToString()) != manifest.traceHash || !CombatTraceValidation.Events(manifest, ordered)) done(null, "invalid_combat_trace"); else done(ordered, null);
		}
		/// <summary>
		/// Fetches state with a GET and no body, so the pending key is never touched.
		/// </summary>
		public IEnumerator Read(Action<PrototypeReply, string> done) { return Request(null, done); }
		[Serializable] sealed class CombatEventArray { public CombatEvent[] events; }
		/// <summary>
		/// Refuses while an earlier command is unconfirmed. The body is saved and flushed before
		/// the network call, so a lost reply or a restart can resend the identical request, with
		/// the same requestId, through Replay.
		/// </summary>
		public IEnumerator Send(PrototypeCommand command, Action<PrototypeReply, string> done) {
			if (HasPending) { done(null, "pending_request"); yield break; }
			string body = JsonUtility.ToJson(command); PlayerPrefs.SetString(_key, body); PlayerPrefs.Save();
			yield return Request(body, done);
		}
		/// <summary>
		/// Resends the stored body unchanged. When nothing is stored, it only reloads state.
		/// </summary>
		public IEnumerator Replay(Action<PrototypeReply, string> done) {
			string body = PlayerPrefs.GetString(_key, "");
			if (string.IsNullOrEmpty(body)) yield return Read(done);
			else yield return Request(body, done);
		}
		/// <summary>
		/// A failed reply is accepted if it names the same action. A successful one must carry the
		/// requestId, and mail.read needs only a matching mailId.
		/// </summary>
		static bool ValidMailReceipt(PrototypeReply reply, PrototypeCommand request) {
			if (reply.action != request.action) return false;
			if (!reply.ok) return true;
			var result = reply.result; if (result == null || result.id != request.requestId) return false;
			if (request.action == "mail.read") return result.mailId == request.mailId;
			if (result.reward == null) return false;
			var reward = result.reward;
			// Each reward amount must lie in 0..200000.
			if (reward.coins < 0 || reward.coins > 200000 || reward.candy < 0 || reward.candy > 200000 || reward.balls < 0 || reward.balls > 200000 || reward.tickets < 0 || reward.tickets > 200000) return false;
			bool granted = reward.coins > 0 || reward.candy > 0 || reward.balls > 0 || reward.tickets > 0;
			// claimedCount is positive exactly when some reward amount is positive.
			if ((result.claimedCount > 0) != granted) return false;
			if (request.action == "mail.claim") return result.mailId == request.mailId && result.claimedCount == 1;
			// For mail.claimAll, entries must line up one-for-one with the requested mailIds, and
			// claimedCount cannot exceed the entry count.
			if (request.action != "mail.claimAll" || request.mailIds == null || result.entries == null || result.entries.Length != request.mailIds.Length || result.claimedCount < 0 || result.claimedCount > result.entries.Length) return false;
			int claimed = 0;
			// Example: requested [a,b,c] with statuses claimed, expired, claimed requires
			// claimedCount 2. Any status outside the listed set rejects the receipt.
			for (int i = 0; i < result.entries.Length; i++) { var item = result.entries[i]; if (item == null || item.mailId != request.mailIds[i]) return false; if (item.status == "claimed") claimed++; else if (item.status != "expired" && item.status != "already_claimed" && item.status != "no_attachment" && item.status != "not_found") return false; }
			return claimed == result.claimedCount;
		}
		/// <summary>
		/// Each amount must be in 0..200000. shardsPet must be 0..9 when shards are granted, and
		/// exactly -1 when none are.
		/// </summary>
		static bool ValidChestReward(ChestReward reward) {
			return reward != null && reward.coins >= 0 && reward.coins <= 200000 && reward.candy >= 0 && reward.candy <= 200000 && reward.balls >= 0 && reward.balls <= 200000 && reward.tickets >= 0 && reward.tickets <= 200000 && reward.shards >= 0 && reward.shards <= 200000 && (reward.shards != 0 ? reward.shardsPet >= 0 && reward.shardsPet < 10 : reward.shardsPet == -1);
		}
		/// <summary>
		/// True when any amount, shards included, is positive; a null reward grants nothing.
		/// </summary>
		static bool GrantsSomething(ChestReward reward) { return reward != null && (reward.coins > 0 || reward.candy > 0 || reward.balls > 0 || reward.tickets > 0 || reward.shards > 0); }
		// Read ranking legitimately has no result. Accept only its board contract here so a
		// missing or forged body cannot clear pending.
		static bool ValidRank(PrototypeReply reply, PrototypeCommand request) {
			// A failed reply must not carry a board.
			if (!reply.ok) return reply.rank == null;
			var rank = reply.rank;
			// The board must be the one requested through stageId, within 0..5, with no negative
			// totals or self fields.
			if (rank == null || rank.board != request.stageId || rank.board < 0 || rank.board > 5 || rank.total < 0 || rank.selfPlace < 0 || rank.selfScore < 0 || rank.selfAt < 0) return false;
			// A missing entries array is replaced in the reply itself, so callers can treat it as
			// empty.
			if (rank.entries == null) rank.entries = new RankEntry[0];
			// At most 20 rows and no more rows than total. selfPlace is 0 exactly when selfScore
			// is 0.
			if (rank.entries.Length > 20 || rank.entries.Length > rank.total || (rank.selfPlace == 0) != (rank.selfScore == 0)) return false;
			if (rank.selfPlace > rank.total) return false;
			for (int i = 0; i < rank.entries.Length; i++) {
				// Rows must be numbered 1, 2, 3… in array order, with positive pid and score and a
				// name of 1..64 characters.
				var entry = rank.entries[i]; if (entry == null || entry.pid <= 0 || string.IsNullOrEmpty(entry.name) || entry.name.Length > 64 || entry.score <= 0 || entry.at < 0 || entry.place != i + 1) return false;
			}
			return true;
		}
		/// <summary>
		/// A failed reply only needs a matching action. A successful fish.begin must open a session
		/// whose id is the requestId. fish.finish and fish.abandon must close it and carry a result
		/// consistent with the score.
		/// </summary>
		static bool ValidFish(PrototypeReply reply, PrototypeCommand request) {
			if (reply.action != request.action) return false;
			if (!reply.ok) return true;
			bool open = reply.fish != null && !string.IsNullOrEmpty(reply.fish.id);
			if (request.action == "fish.begin") {
				// Exactly 8 spots are expected.
				if (!open || reply.fish.id != request.requestId || reply.fish.spots == null || reply.fish.spots.Length != 8) return false;
				// The returned state must record this requestId as its pending session.
				if (reply.fish.deadline < reply.fish.startedAt || reply.state.pendingFish != request.requestId) return false;
				// Each spot appears within 0..20000, with a window of exactly 900 and worth 1 or 2
				// points.
				foreach (var spot in reply.fish.spots) { if (spot == null || spot.at < 0 || spot.at > 20000 || spot.window != 900 || (spot.points != 1 && spot.points != 2)) return false; }
				return true;
			}
			// After finish or abandon, neither the reply nor the state may still hold an open
			// session.
			if (open || !string.IsNullOrEmpty(reply.state.pendingFish)) return false;
			// The result is keyed by the session id sent as activityId, not by this command's
			// requestId, and the score lies in 0..16.
			var result = reply.result; if (result == null || result.id != request.activityId || result.fishScore < 0 || result.fishScore > 16 || result.reward == null) return false;
			// Abandoning must score 0 and grant nothing.
			if (request.action == "fish.abandon") return result.fishScore == 0 && result.reward.coins == 0 && result.reward.candy == 0 && result.reward.balls == 0 && result.reward.tickets == 0;
			// Any other fish.* action is rejected.
			if (request.action != "fish.finish") return false;
			// The expected reward is recomputed from the score. 8 or more gives 30 coins and 5
			// candy; 5–7 gives 20 coins; 3–4 gives 10 coins; below 3 gives nothing. Example: a
			// score of 6 requires exactly 20 coins and 0 candy.
			int coins = result.fishScore >= 8 ? 30 : (result.fishScore >= 5 ? 20 : (result.fishScore >= 3 ? 10 : 0));
			int candy = result.fishScore >= 8 ? 5 : 0;
			return result.reward.coins == coins && result.reward.candy == candy && result.reward.balls == 0 && result.reward.tickets == 0;
		}
		/// <summary>
		/// Checks a friend book reply: fixed limits, row shapes per list, and, for actions other
		/// than friend.list, a card for the requested target.
		/// </summary>
		static bool ValidFriends(PrototypeReply reply, PrototypeCommand request) {
			if (reply.action != request.action) return false;
			if (!reply.ok) return reply.friends == null;
			var book = reply.friends;
			// The limits must be exactly 20 for each list and 5 for gifts sent and received.
			if (book == null || book.limit != 20 || book.requestLimit != 20 || book.blockLimit != 20 || book.sendLimit != 5 || book.receiveLimit != 5) return false;
			if (book.sent < 0 || book.sent > book.sendLimit || book.received < 0 || book.received > book.receiveLimit) return false;
			// Rows in the friends list must carry lineups; incoming, outgoing and blocked rows
			// must carry none.
			if (!FriendRows(book.friends, book.limit, true) || !FriendRows(book.incoming, book.requestLimit, false) || !FriendRows(book.outgoing, book.requestLimit, false) || !FriendRows(book.blocked, book.blockLimit, false)) return false;
			bool carded = book.card != null && book.card.pid > 0;
			// friend.list must not return a card.
			if (request.action == "friend.list") return !carded;
			if (!carded || book.card.pid != request.target) return false;
			// A lineup is required on the card only for an actual friend, and never for
			// friend.lookup.
			bool lineup = book.card.relation == "friend" && request.action != "friend.lookup";
			if (request.action == "friend.treasure") {
				// A treasure reply needs a card with both lineup and camp, and an index of 0..2.
				if (!FriendShape(book.card, true, true) || book.treasure == null || book.treasure.reward == null || book.treasure.index < 0 || book.treasure.index > 2) return false;
				int stages = 0; if (reply.state.clearedStages != null) foreach (int cleared in reply.state.clearedStages) if (cleared == 1) stages++;
				// The reward is recomputed from cleared stages. 10 or more gives 30 coins and 5
				// candy; 4–9 gives 20; 1–3 gives 10. Example: 5 cleared stages require 20 coins
				// and 0 candy. With none cleared, coins is 0, which rejects the reply.
				int coins = stages >= 10 ? 30 : (stages >= 4 ? 20 : (stages >= 1 ? 10 : 0)), candy = stages >= 10 ? 5 : 0;
				var reward = book.treasure.reward;
				// The state must also show 1..3 treasure plays after this one.
				return coins > 0 && reward.coins == coins && reward.candy == candy && reward.balls == 0 && reward.tickets == 0 && reply.state.treasurePlayed >= 1 && reply.state.treasurePlayed <= 3;
			}
			// Camp decorations are expected only for friend.visit.
			return FriendShape(book.card, lineup, request.action == "friend.visit");
		}
		/// <summary>
		/// A null list counts as empty; a list longer than its cap rejects the book.
		/// </summary>
		static bool FriendRows(FriendCard[] rows, int cap, bool lineup) {
			if (rows == null) return true;
			if (rows.Length > cap) return false; foreach (var row in rows) if (!FriendShape(row, lineup, false)) return false; return true;
		}
		/// <summary>
		/// Accepts only the five relation strings.
		/// </summary>
		static bool FriendShape(FriendCard row, bool lineup, bool camp) {
			if (row == null || row.pid <= 0 || string.IsNullOrEmpty(row.name) || row.name.Length > 64) return false;
			if (row.relation != "friend" && row.relation != "incoming" && row.relation != "outgoing" && row.relation != "blocked" && row.relation != "none") return false;
			// Lineups are formation + ten stage teams. An authorized lookup may omit them,
			// but a card from a friend list must not silently lose its authenticated data.
			int formation = row.formation == null ? 0 : row.formation.Length, stages = row.stages == null ? 0 : row.stages.Length, decorations = row.camp == null ? 0 : row.camp.Length;
			// With lineup set, exactly 6 formation slots and 10 stage teams are required; without
			// it, both arrays must be empty or absent.
			if (lineup) { if (formation != 6 || stages != 10) return false; } else if (formation != 0 || stages != 0) return false;
			// The camp rule mirrors this: exactly 3 decorations when requested, none otherwise.
			if (camp) { if (decorations != 3) return false; } else if (decorations != 0) return false;
			return true;
		}
		/// <summary>
		/// A failed reply is accepted if the action matches.
		/// </summary>
		static bool ValidChestReceipt(PrototypeReply reply, PrototypeCommand request) {
			if (reply.action != request.action) return false;
			if (!reply.ok) return true;
			var result = reply.result; if (result == null || result.id != request.requestId) return false;
			// A daily claim adds one chest of index 0..2 and must not grant resources directly.
			if (request.action == "chest.claimDaily") return result.chest >= 0 && result.chest < 3 && result.count == 1 && !GrantsSomething(result.chestReward);
			// An opened chest must be the requested one, with a valid, non-empty reward.
			if (request.action != "chest.open" || result.chest != request.chest || result.remaining < 0 || !ValidChestReward(result.chestReward) || !GrantsSomething(result.chestReward)) return false;
			// A choice chest must echo the player's choice; besides choice, only the kind "fixed"
			// is accepted.
			if (result.kind == "choice") return result.choice == request.choice;
			return result.kind == "fixed";
		}
		/// <summary>
		/// Triggers re-authentication, then polls once per frame for up to 18 real-time seconds. It
		/// waits for a valid session for the same player whose token differs from previousToken. It
		/// then retries the request once with renewed set, so a second 401 cannot start another
		/// renewal; if the wait runs out it reports "unauthorized".
		/// </summary>
		IEnumerator Renew(string body, string previousToken, Action<PrototypeReply, string> done) {
			_reauthenticate();
			double deadline = Time.realtimeSinceStartupAsDouble + 18;
			while (Time.realtimeSinceStartupAsDouble < deadline) { var session = _session(); if (session != null && session.Pid == _pid && session.IsValid && session.Token != previousToken) { yield return Request(body, done, true); yield break; } yield return null; }
			done(null, "unauthorized");
		}
		/// <summary>
		/// A null body means a state read (GET /game/state); otherwise the body is POSTed to
		/// /game/command.
		/// </summary>
		IEnumerator Request(string body, Action<PrototypeReply, string> done, bool renewed = false) {
			var session = _session();
			// A session for another player fails at once, without trying to renew.
			if (session != null && session.Pid != _pid) { done(null, "unauthorized"); yield break; }
			// A missing or invalid session is renewed at most once, and only if a renew callback
			// exists.
			if (session == null || !session.IsValid) { if (!renewed && _reauthenticate != null) yield return Renew(body, session?.Token, done); else done(null, "unauthorized"); yield break; }
			using (var req = new UnityWebRequest(_base + (body == null ? "/game/state" : "/game/command"), body == null ? UnityWebRequest.kHttpVerbGET : UnityWebRequest.kHttpVerbPOST)) {
				req.timeout = 15; req.downloadHandler = new DownloadHandlerBuffer();
				req.SetRequestHeader("Authorization", "Bearer " + session.Token);
				if (body != null) { req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(body)); req.SetRequestHeader("Content-Type", "application/json"); }
				yield return req.SendWebRequest();
				// The first 401 hands over to Renew; a 401 on the renewed attempt falls through to
				// the checks below.
				if (req.responseCode == 401 && !renewed && _reauthenticate != null) { yield return Renew(body, session.Token, done); yield break; }
				// Reports service_not_ready; a stored pending body stays in place for a later
				// Replay.
				if (req.responseCode == 404) { Debug.LogError("[GameApi] Gameplay endpoint missing (HTTP 404): " + req.url); done(null, "service_not_ready"); yield break; }
				PrototypeReply reply = null; try { reply = JsonUtility.FromJson<PrototypeReply>(req.downloadHandler.text); } catch (Exception) { }
				// Any transport failure or inconsistency rejects the reply. That covers config and
				// state lengths that disagree, a schema outside 6..14, or a schema-gated config
				// section that is missing. It also covers a chest daily flag or daily day that
				// differs between sections, and capture entries that do not match the pet count.
				// The server's error text is passed on when present.
				if (req.result != UnityWebRequest.Result.Success || reply == null || !PrototypeConfig.Valid(reply.config) || reply.config.pets.Length < 5 || reply.config.stages.Length != reply.state.clearedStages.Length || reply.config.pets.Length != reply.state.stages.Length || reply.config.camp?.decorations?.Length != 3 || reply.config.daily == null || reply.config.shop == null || reply.configVersion != reply.config.version || !PrototypeGame.Valid(reply.state) || reply.state.schema < 6 || reply.state.schema > 14 || (reply.state.schema >= 10 && reply.config.challenges?.Length != 5) || (reply.state.schema >= 12 && reply.config.friends == null) || (reply.state.schema >= 13 && reply.config.fishing == null) || (reply.state.schema >= 14 && reply.config.treasure == null) || (reply.state.schema >= 7 && (reply.config.mail?.initial == null || reply.config.mail.lifetimeSeconds <= 0)) || (reply.state.schema >= 8 && (reply.config.rewards?.chests?.Length != 3 || reply.rewards == null || reply.rewards.dailyClaimed != reply.state.chestDailyClaimed)) || reply.capture?.entries?.Length != reply.config.pets.Length || reply.daily == null || reply.daily.day != reply.state.dailyDay) { done(null, string.IsNullOrEmpty(reply?.error) ? "network_unavailable" : reply.error); yield break; }
				// The stored body is parsed again so each receipt can be compared with what was
				// actually sent.
				if (body != null) { var sent = JsonUtility.FromJson<PrototypeCommand>(body); if (sent.action != null && sent.action.StartsWith("mail.", StringComparison.Ordinal) && !ValidMailReceipt(reply, sent)) { done(null, "network_unavailable"); yield break; } }
				// Chest receipts are the same authority boundary. A forged or mismatched
				// body cannot retire pendingRequest or feed a client-invented reward kind.
				if (body != null) { var sent = JsonUtility.FromJson<PrototypeCommand>(body); if (sent.action != null && sent.action.StartsWith("chest.", StringComparison.Ordinal) && !ValidChestReceipt(reply, sent)) { done(null, "network_unavailable"); yield break; } }
				// Ranking has no reward authority; it only proves that this
				// refresh was answered by a server-computed board for the requested id.
				if (body != null) { var sent = JsonUtility.FromJson<PrototypeCommand>(body); if (sent.action == "rank.list" && !ValidRank(reply, sent)) { done(null, "network_unavailable"); yield break; } }
				// Friend replies must match the shapes and rewards that ValidFriends recomputes.
				if (body != null) { var sent = JsonUtility.FromJson<PrototypeCommand>(body); if (sent.action != null && sent.action.StartsWith("friend.", StringComparison.Ordinal) && !ValidFriends(reply, sent)) { done(null, "network_unavailable"); yield break; } }
				// No client score here: only server-owned state, replayed answer and result.reward are authoritative.
				if (body != null) { var sent = JsonUtility.FromJson<PrototypeCommand>(body); if (sent.action != null && sent.action.StartsWith("fish.", StringComparison.Ordinal) && !ValidFish(reply, sent)) { done(null, "network_unavailable"); yield break; } }
				// The pending body is removed only here, after every check has passed; each
				// rejection above leaves it in place for Replay.
				if (body != null) { PlayerPrefs.DeleteKey(_key); PlayerPrefs.Save(); }
				// The reply can still have ok false; the caller handles the server's refusal.
				done(reply, null);
			}
		}
	}
}
