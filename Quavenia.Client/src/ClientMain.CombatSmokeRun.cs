/*
 * Runs a scripted combat smoke test against the server for one client, chosen by the `role` field:
 * "a" checks its own attacks, "b" checks the goblin and player death, and "b2" only checks
 * reconnection. Roles "a" and "b" hold each other back through marker files in a shared directory.
 * One writes a file such as "b.attacked" and the other polls for it with WaitForFile, so both move
 * through the phases in a fixed order. Each outcome is passed to Check under a name. The collected
 * `_combatSmokeChecks` go into a JSON report whose path comes from QUAVENIA_COMBAT_REPORT. The
 * client then sends a disconnect notice, or on any exception it reports failure and quits with
 * exit code 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Godot;
using Quavenia.Inventory;
using Quavenia.Protocol;
using Quavenia.Simulation;
using Quavenia.Simulation.Combat;
using Environment = System.Environment;

namespace Quavenia.Client;

public partial class ClientMain : Node2D
{
	private async void RunCombatSmokeAsync()
	{
		// Both peers must resolve the same directory, or the marker-file handshakes wait forever.
		// Setting QUAVENIA_COMBAT_SYNC_DIR does this; otherwise the Godot user data directory is
		// used.
		var directory = Environment.GetEnvironmentVariable("QUAVENIA_COMBAT_SYNC_DIR") ?? OS.GetUserDataDir();
		try
		{
			await HutDelay(1.5);
			// Role "b2" takes no part in the combat phases. It verifies the reconnect, writes a
			// short report, and schedules its disconnect 200 ms ahead through `_closing` and
			// `_disconnectAtMilliseconds`.
			if (role == "b2")
			{
				await VerifyReconnect(directory);
				var report = Environment.GetEnvironmentVariable("QUAVENIA_COMBAT_REPORT");
				if (!string.IsNullOrEmpty(report)) { File.WriteAllText(report, JsonSerializer.Serialize(new { ok = true, role, checks = _combatSmokeChecks })); }
				GD.Print($"[CombatSmoke] PASS role={role} checks={_combatSmokeChecks.Count}");
				RpcId(1, MethodName.ReceiveDisconnectNotice, "client_exit");
				_closing = true; _disconnectAtMilliseconds = (long)Time.GetTicksMsec() + 200; return;
			}
			await CraftBlade(role == "a" ? "balanced" : "swift");
			// The expected light-hit damage follows the crafted blade: 20 for the "balanced" blade
			// of role "a" and 16 for the "swift" blade of role "b".
			var expected = role == "a" ? 20 : 16;
			if (role == "a")
			{
				await Hold("copper_pickaxe");
				// With a pickaxe held, the server must refuse the attack itself with
				// "weapon_required" rather than accept it and deal no damage.
				var rejected = await Attack("light", 1, 0);
				Check(!rejected.Accepted && rejected.RejectionCode == "weapon_required", "non_weapon_rejected", rejected);
				await Hold("ironblade"); Check(HoldingWeapon(), "client_sees_held_ironblade");
				await HutWalk(-1, false);
				// At this walk position a left-aimed light attack must be accepted but land no
				// hit, because the target is out of reach.
				var hit = await Attack("light", -1, 0);
				await AfterAction(hit);
				Check(hit.Accepted && HitsFor(hit.OperationId).Count == 0, "out_of_range_no_damage", new { hit, hits = HitsFor(hit.OperationId) });
				var forgeryId = Guid.NewGuid();
				// The explicit JSON body adds client-chosen damage, target, hit, position and
				// health fields. No hit may be recorded under this operation id, which shows the
				// server computes hits itself.
				var forged = await Attack("light", 1, 0, forgeryId, $"{{\"protocolVersion\":{JsonSerializer.Serialize(_selectedProtocol, new JsonSerializerOptions(JsonSerializerDefaults.Web))},\"operationId\":\"{forgeryId}\",\"kind\":\"light\",\"aimX\":-1,\"aimY\":0,\"damage\":9999,\"targetId\":\"{SmokeTargetId}\",\"hit\":true,\"xMicroPixels\":-88000000,\"healthAfter\":0}}");
				await AfterAction(forged);
				Check(HitsFor(forgeryId).Count == 0, "forged_damage_and_target_ignored", new { forged, hits = HitsFor(forgeryId) });
				var badKind = await Attack("uppercut", 1, 0);
				Check(badKind.RejectionCode == "attack_kind_invalid", "invalid_kind_rejected");
				var zeroAim = await Attack("light", 0, 0);
				Check(zeroAim.RejectionCode == "aim_invalid", "zero_aim_rejected");
				var tooLargeAim = await Attack("light", 20000, 0);
				Check(tooLargeAim.RejectionCode == "aim_invalid", "oversized_aim_rejected");
				var emptyOperation = await Attack("light", 1, 0, Guid.Empty);
				Check(emptyOperation.RejectionCode == "operation_invalid", "empty_operation_rejected");
				// From this position, aiming right, aiming up, and aiming diagonally (-10, 10)
				// probe the attack arc. Only the diagonal is expected to produce exactly one hit.
				await HutWalk(-4, false);
				var outsideArc = await Attack("light", 1, 0);
				await AfterAction(outsideArc);
				Check(outsideArc.Accepted && HitsFor(outsideArc.OperationId).Count == 0, "aim_away_no_damage", new { outsideArc, hits = HitsFor(outsideArc.OperationId) });
				var oppositeVertical = await Attack("light", 0, -1);
				await AfterAction(oppositeVertical);
				Check(oppositeVertical.Accepted && HitsFor(oppositeVertical.OperationId).Count == 0, "aim_outside_arc_no_damage", new { oppositeVertical, hits = HitsFor(oppositeVertical.OperationId) });
				var diagonal = await Attack("light", -10, 10);
				await AfterAction(diagonal);
				Check(HitsFor(diagonal.OperationId).Count == 1, "diagonal_aim_inside_arc_hits", new { diagonal, hits = HitsFor(diagonal.OperationId) });
				var first = await Attack("light", -1, 0);
				await HutDelay(0.03);
				// The second attack is sent 30 ms after the first, while the first is still
				// running, so it must be rejected with "action_in_progress".
				var second = await Attack("light", -1, 0);
				Check(!second.Accepted && second.RejectionCode == "action_in_progress", "cooldown_blocks_second_action", second);
				await AfterAction(first);
				var firstId = first.OperationId;
				var hits = HitsFor(firstId);
				// A valid hit must carry the blade's damage and the smoke target's id. It must
				// land no earlier than StartTick + WindupTicks and carry a target revision above
				// 1.
				Check(first.Accepted && hits.Count == 1 && hits[0].Damage == expected && hits[0].TargetId == SmokeTargetId && hits[0].ServerTick >= first.StartTick + first.WindupTicks && hits[0].TargetRevision > 1, "valid_light_hit_once", new { first, hits });
				// Resending the first operation id 100 times must either echo the first result
				// flagged as Replay or hit the rate limit. The check after the 0.6 s wait confirms
				// the hit count is still 1.
				for (var i = 0; i < 100; i++)
				{
					var replay = await Attack("light", -1, 0, firstId);
					Check((replay.Replay && replay.Accepted == first.Accepted) || replay.RejectionCode == "rate_limited", $"replay_{i}", replay);
				}
				await HutDelay(0.6);
				Check(HitsFor(firstId).Count == 1, "replays_add_no_hits", HitsFor(firstId));
				var heavy = await Attack("heavy", -1, 0);
				await AfterAction(heavy);
				var heavyHits = HitsFor(heavy.OperationId);
				Check(heavy.Accepted && heavyHits.Count == 1 && heavyHits[0].Damage == 30, "heavy_hit_uses_server_damage", new { heavy, hits = heavyHits });
				// Role "b" writes this marker once its own three attacks are done.
				await WaitForFile(Path.Combine(directory, "b.attacked"), "second player attacks");
				// At most 30 light attacks are made; the loop stops as soon as the target shows
				// defeated.
				for (var attempt = 0; attempt < 30 && !_worldView.Combat.Targets[SmokeTargetId].Defeated; attempt++)
				{
					var swift = await Attack("light", -1, 0);
					await AfterAction(swift);
				}
				var defeated = _worldView.Combat.Targets[SmokeTargetId];
				Check(defeated.Defeated && defeated.Health == 0, "target_defeated_at_zero", defeated);
				var afterDeath = await Attack("light", -1, 0);
				await AfterAction(afterDeath);
				Check(afterDeath.Accepted && HitsFor(afterDeath.OperationId).Count == 0, "defeated_target_takes_no_hits", HitsFor(afterDeath.OperationId));
				// A screenshot is taken only with a real display and a report path. The report
				// path loses its extension, so "out/run.json" becomes "out/run-defeated.png".
				if (DisplayServer.GetName() != "headless" && Environment.GetEnvironmentVariable("QUAVENIA_COMBAT_REPORT") is { } defeatedImage)
				{ await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw); GetViewport().GetTexture().GetImage().SavePng(Path.ChangeExtension(defeatedImage, null) + "-defeated.png"); }
				// Poll locally until the authoritative defeated flag falls.
				for (var retry = 0; retry < 80 && _worldView.Combat.Targets[SmokeTargetId].Defeated; retry++) await HutDelay(0.1);
				// The wait allows up to 80 × 0.1 s = 8 s. A respawn must restore full health and
				// raise the revision above the one seen at defeat.
				var respawnedState = _worldView.Combat.Targets[SmokeTargetId];
				Check(!respawnedState.Defeated && respawnedState.Health == respawnedState.MaximumHealth && respawnedState.Revision > defeated.Revision, "target_respawns_with_new_revision", respawnedState);
				var respawned = await Attack("light", -1, 0);
				await AfterAction(respawned);
				Check(HitsFor(respawned.OperationId).Count == 1, "hit_after_respawn", HitsFor(respawned.OperationId));
				// Hold at the target until the authoritative stamina pool is full before the dodge checks.
				for (var retry = 0; retry < 80 && _combatant?.Stamina != CombatRules.Stamina.Maximum; retry++) await HutDelay(0.1);
				Check(_combatant?.Stamina == CombatRules.Stamina.Maximum, "stamina_regenerated_to_full", _combatant);
				// The starting X and LastDodgeStartTick are captured so the confirmed dodge and
				// its distance can be measured against them.
				var dodgeStart = _movementPrediction.PredictedState;
				var dodgeStartX = dodgeStart.Position.XMicroPixels;
				var lastDodgeTick = _combatant.LastDodgeStartTick;
				// Setting `_smokeDodgePending` to -1 requests a dodge. The two frame loops wait up
				// to 40 frames for the predicted dodge to begin and then up to 200 frames for it
				// to finish.
				_smokeDodgePending = -1;
				for (var retry = 0; retry < 40 && _movementPrediction.PredictedState.DodgeTicksRemaining == 0; retry++)
					await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
				for (var retry = 0; retry < 200 && _movementPrediction.PredictedState.DodgeTicksRemaining > 0; retry++)
					await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
				// The local gate is bypassed so six dodge requests, about 34 ms apart, reach the
				// server during the cooldown.
				_smokeDodgeSkipsLocalGate = true;
				for (var pressure = 0; pressure < 6; pressure++) { _smokeDodgePending = 1; await HutDelay(0.034); }
				_smokeDodgeSkipsLocalGate = false;
				_smokeDodgePending = 0;
				await HutDelay(0.8);
				// Distance is measured in pixels from the authoritative position. For example, a
				// start of -4,000,000 and an end of -44,000,000 micro-pixels gives 40.0, which
				// must be within 2 of TravelPixels.
				var dodgeDistance = (dodgeStartX - _movementState.PositionXMicroPixels) / 1e6;
				var finalPrediction = _movementPrediction.PredictedState;
				var authoritativeSpamDistance = finalPrediction.Position.XMicroPixels - _movementState.PositionXMicroPixels;
				Check(_combatant.LastDodgeStartTick != lastDodgeTick && Math.Abs(dodgeDistance - CombatRules.Dodge.TravelPixels) <= 2, "dodge_confirmed_and_moved_exact_distance", new { dodge = _combatant, dodgeDistance });
				// After the spam, the predicted X must settle within 1,000,000 micro-pixels (one
				// pixel) of the server position.
				Check(Math.Abs(authoritativeSpamDistance) <= 1_000_000, "spammed_dodge_corrected_to_server_position", new { authoritativeSpamDistance, dodgeDistance });
				await HutWalk(2, false);
				// "a.clear" releases role "b" into the goblin test. Role "a" then waits for
				// "b.died" before the shared goblin fight.
				File.WriteAllText(Path.Combine(directory, "a.clear"), "1");
				await WaitForFile(Path.Combine(directory, "b.died"), "player B death test");
				await FightGoblinTogether(directory);
				// The "-hit.png" screenshot follows the same naming rule as the defeat screenshot,
				// after a short delay.
				if (DisplayServer.GetName() != "headless" && Environment.GetEnvironmentVariable("QUAVENIA_COMBAT_REPORT") is { } mobReport)
				{
					await HutDelay(0.05);
					await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
					GetViewport().GetTexture().GetImage().SavePng(Path.ChangeExtension(mobReport, null) + "-hit.png");
				}
			}
			else
			{
				// Role "b" makes three right-aimed attacks. Each must be accepted, and at least
				// one must hit with the swift damage.
				await Hold("ironblade"); await HutWalk(-8, false);
				var hits = new List<CombatHitNotice>();
				for (var n = 0; n < 3; n++)
				{
					var attack = await Attack("light", 1, 0);
					await AfterAction(attack);
					Check(attack.Accepted, $"second_player_attack_accepted_{n}", attack);
					hits.AddRange(HitsFor(attack.OperationId));
				}
				Check(hits.Count >= 1 && hits.All(h => h.Damage == expected), "second_player_hits_use_swift_damage", hits);
				File.WriteAllText(Path.Combine(directory, "b.attacked"), "1");
				await WaitForFile(Path.Combine(directory, "a.clear"), "player A leaves the goblin area");
				var goblin = CombatRules.CaveGoblin;
				// These two walks take the player into goblin range. The loop then polls for up to
				// 20 s for the first undodged enemy hit on this session.
				await HutWalk(-60, false);
				await HutWalk(-120, false);
				EnemyHitNotice? struck = null;
				for (var n = 0; n < 200 && struck == null; n++) { await HutDelay(0.1); struck = _enemyHits.FirstOrDefault(h => h.PlayerSessionId == _sessionId && !h.Dodged); }
				Check(struck != null && struck.Damage == goblin.AttackDamage, "goblin_hits_player_with_configured_damage", new { struck, goblin = _goblinStates });
				var states = _goblinStates.Select(s => s.State).ToList();
				var lastTelegraph = _goblinStates.LastOrDefault(s => s.State == nameof(GoblinState.Telegraph) && s.Tick <= struck!.ServerTick);
				// The order is tested on the first occurrence of each state, so Detect must appear
				// before Approach, Approach before Telegraph, and Telegraph before Attack.
				Check(states.IndexOf("Detect") >= 0 && states.IndexOf("Detect") < states.IndexOf("Approach") && states.IndexOf("Approach") < states.IndexOf("Telegraph") && states.IndexOf("Telegraph") < states.IndexOf("Attack"), "goblin_follows_detect_approach_telegraph_attack", states);
				// The last Telegraph at or before the hit tick must have begun at least
				// TelegraphTicks before the hit.
				Check(lastTelegraph.State == "Telegraph" && struck!.ServerTick >= lastTelegraph.Tick + goblin.TelegraphTicks, "every_hit_follows_a_full_telegraph", new { lastHit = lastTelegraph, struck });
				// Each adjacent pair of recorded states must parse as a GoblinState and be allowed
				// by CaveGoblin.IsAllowed. For example, [Idle, Detect, Approach] yields (Idle,
				// Detect) and (Detect, Approach).
				foreach (var (from, to) in states.Zip(states.Skip(1)))
					Check(Enum.TryParse<GoblinState>(from, out var a) && Enum.TryParse<GoblinState>(to, out var b) && CaveGoblin.IsAllowed(a, b), $"transition_{from}_{to}_allowed", (from, to));
				await HutWalk(-100, false);
				// GetValueOrDefault with `?.` keeps polling while the goblin entry is missing. The
				// wait is bounded at 12 s.
				for (var n = 0; n < 120 && _worldView.Combat.Targets.GetValueOrDefault("cave_goblin_1")?.AiState != "Idle"; n++) await HutDelay(0.1);
				Check(_worldView.Combat.Targets["cave_goblin_1"].AiState == "Idle", "goblin_gives_up_outside_leash", _goblinStates.TakeLast(4));
				// The hit count is taken now and again after 2 s; any new hit on this session
				// fails the leash check.
				var countOutside = _enemyHits.Count(h => h.PlayerSessionId == _sessionId);
				await HutDelay(2);
				Check(_enemyHits.Count(h => h.PlayerSessionId == _sessionId) == countOutside, "no_hits_after_leaving", countOutside);
				var bladeId = _inventory.Held.InstanceId;
				// Durability is read from a workshop "read" request before the deliberate death,
				// as the baseline for the loss.
				var beforeDeath = (await SmokeRequest("read", new WorkshopCommand(Guid.NewGuid(), "read"))).State.Items.Single(i => i.InstanceId == bladeId).Durability;
				await HutWalk(-122, false);
				// The player walks back into range and waits up to 40 s for the server to report
				// death.
				for (var n = 0; n < 400 && !LocalPlayerDead; n++) await HutDelay(0.1);
				var deathHits = _enemyHits.Where(h => h.PlayerSessionId == _sessionId && !h.Dodged).Sum(h => h.Damage);
				Check(LocalPlayerDead && _combatant!.Health == 0, "player_dies_when_server_health_reaches_zero", new { combatant = _combatant, deathHits });
				// Poll the workshop state until the held blade's durability changes.
				for (var n = 0; n < 60; n++) { if ((await SmokeRequest("read", new WorkshopCommand(Guid.NewGuid(), "read"))).State.Items.Single(i => i.InstanceId == bladeId).Durability != beforeDeath) break; await HutDelay(0.1); }
				var afterDeath = await SmokeRequest("read", new WorkshopCommand(Guid.NewGuid(), "read"));
				var durabilityMaximum = CraftingContent.LoadDefault().Items.Single(i => i.Id == "ironblade").MaximumDurability;
				// The loss is the percentage rounded up by integer division. A maximum of 250 at
				// 10% gives (2500 + 99) / 100 = 25, and a maximum of 255 gives 26.
				var expectedLoss = (durabilityMaximum * CombatRules.Player.DeathDurabilityLossPercent + 99) / 100;
				// Durability must drop by exactly that loss but never below 1, and the blade must
				// still be in the inventory.
				Check(afterDeath.State.Items.Single(i => i.InstanceId == bladeId).Durability == Math.Max(1, beforeDeath - expectedLoss) && afterDeath.State.Items.Any(i => i.InstanceId == bladeId), "death_costs_held_blade_durability_once_and_keeps_it", new { beforeDeath, afterDeath = afterDeath.State.Items.Single(i => i.InstanceId == bladeId).Durability });

				// The wait allows up to 10 s for respawn, then 0.4 s more for the position to
				// settle. The respawn must land within 24 px of x = 0 with full health.
				for (var n = 0; n < 100 && LocalPlayerDead; n++) await HutDelay(0.1);
				await HutDelay(0.4);
				var respawnX = _movementState.PositionXMicroPixels / 1e6;
				Check(!LocalPlayerDead && _combatant.Health == _combatant.MaximumHealth && Math.Abs(respawnX) <= 24, "respawns_at_spawn_with_full_health", new { combatant = _combatant, respawnX });
				var afterRespawn = await SmokeRequest("read", new WorkshopCommand(Guid.NewGuid(), "read"));
				var lossAfterRespawn = afterRespawn.State.Items.Single(i => i.InstanceId == bladeId).Durability;
				// Comparing against the same expected value after respawn shows the death charge
				// was applied once.
				Check(lossAfterRespawn == Math.Max(1, beforeDeath - expectedLoss), "durability_not_charged_again_after_respawn", lossAfterRespawn);
				// This marker releases role "a" into the joint goblin fight.
				File.WriteAllText(Path.Combine(directory, "b.died"), "1");
				await FightGoblinTogether(directory);
			}
			// Each role writes "<role>.done" and waits for the other's marker, so neither
			// disconnects while its peer is still running.
			File.WriteAllText(Path.Combine(directory, role + ".done"), "1");
			await WaitForFile(Path.Combine(directory, (role == "a" ? "b" : "a") + ".done"), "other player finished");
			await HutDelay(1.5);
			var target = _worldView.Combat.Targets[SmokeTargetId];
			// Peer hits are the recorded hits whose attacker session is not this client.
			var peerHits = _combatHits.Where(h => h.AttackerSessionId != _sessionId).ToList();
			// Within each target, hit revisions must be strictly increasing. For example, [2, 3,
			// 5] passes, [2, 2, 3] fails the distinct test, and [3, 2] fails the order test.
			foreach (var group in _combatHits.GroupBy(h => h.TargetId))
			{
				var revisions = group.Select(h => h.TargetRevision).ToList();
				Check(revisions.SequenceEqual(revisions.Order()) && revisions.Distinct().Count() == revisions.Count, $"hit_revisions_strictly_increase_{group.Key}", revisions);
			}
			var reportPath = Environment.GetEnvironmentVariable("QUAVENIA_COMBAT_REPORT");
			if (!string.IsNullOrEmpty(reportPath)) File.WriteAllText(reportPath, JsonSerializer.Serialize(new { ok = true, role, session = _sessionId, target, attacks = _combatHits.Count, peerHits = peerHits.Count, checks = _combatSmokeChecks, xp = _inventory.Workshop?.Xp.GetValueOrDefault("fighter"), health = _combatant?.Health, snapshot = _homesteadSnapshot?.LocalCharacterId.ToString(), durabilities = _inventory.Workshop?.Items.Select(i => new { i.InstanceId, i.Durability }) }, new JsonSerializerOptions { WriteIndented = true }));
			GD.Print($"[CombatSmoke] PASS role={role} checks={_combatSmokeChecks.Count} hits={_combatHits.Count}");
			RpcId(1, MethodName.ReceiveDisconnectNotice, "client_exit");
			_closing = true; _disconnectAtMilliseconds = (long)Time.GetTicksMsec() + 200;
		}
		catch (Exception error)
		{
			// The method is async void, so callers cannot observe its exceptions. This handler
			// writes the failure report with the checks gathered so far and quits with exit code
			// 1.
			GD.PrintErr($"[CombatSmoke] FAIL {error.Message}");
			var reportPath = Environment.GetEnvironmentVariable("QUAVENIA_COMBAT_REPORT");
			if (!string.IsNullOrEmpty(reportPath)) File.WriteAllText(reportPath, JsonSerializer.Serialize(new { ok = false, role, detail = error.Message, checks = _combatSmokeChecks }));
			GetTree().Quit(1);
		}
	}
}
