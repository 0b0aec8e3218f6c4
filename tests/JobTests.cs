/*
 * Drives the SCP-939 enemy through scripted scenes and judges it by the lines the level prints and
 * by the state, position, health, clips and sounds it leaves behind. Every Play call in a test
 * feeds commands to the same Level, so a later call carries on from where the earlier one stopped,
 * with the same Scp and players. Plugin config values a test sets are written back by Scene
 * afterwards, so each test can set chances and damage freely.
 */
using System.Linq;
using Photon.Pun;
using UnityEngine;
using Xunit;
using State = SCP939.AI939.State;

namespace SCP939.Tests
{
    public class JobTests : Scene
    {
        /// <summary>
        /// The two states that count as not having noticed anything; a test for hearing checks
        /// whether he has left them.
        /// </summary>
        private static readonly State[] Calm = { State.Idle, State.Roam };

        [Fact]
        public void SpawnIdleRoamAndAPathNoiseSteersTheRoam()
        {
            var printed = Play("spawn 0 0", "wait 10.5");
            // The spawn must print Spawn, then Idle, then Roam, in that order.
            Assert.True(printed.IndexOf("[939] Spawn") < printed.IndexOf("[939] Idle") && printed.IndexOf("[939] Idle") < printed.IndexOf("[939] Roam"));
            var hint = new Vector3(0, 0, 20);
            // Ground distance to the noise spot before the noise, so the drop over the next 3 s
            // shows how far he roamed toward it.
            var from = Flat(Scp.transform.position, hint);
            Play("noise 0 20 path", "wait 3");
            Assert.Equal(State.Roam, Scp.state);
            // A drop of 4.5 to 5.2 m in 3 s is about 1.5 to 1.7 m/s while still in Roam, so the
            // path noise steers the roam without starting a run.
            Assert.InRange(from - Flat(Scp.transform.position, hint), 4.5f, 5.2f);
        }

        /// <summary>
        /// Each row places Alice, spawns him at (0, 9) and gives one act; heard says whether he
        /// leaves Idle/Roam and prints chase_detected. Sprinting from (-9, 9) is 9 m away and
        /// heard, crouching from (-3, 9) is 3 m away and not, a 2 s talk 15 m away is heard, and
        /// the noise row puts Alice far off at (20, -20) so only the noise itself, 8 m from him,
        /// can be heard.
        /// </summary>
        [Theory]
        [InlineData("move Alice sprint", -9, 9, true)]
        [InlineData("move Alice walk", -5, 9, true)]
        [InlineData("move Alice walk", 0, 5, false)]
        [InlineData("move Alice crouch", -3, 9, false)]
        [InlineData("talk Alice 2", -15, 9, true)]
        [InlineData("noise -8 9", 20, -20, true)]
        public void FootstepsVoicesAndNoisesTurnIntoARun(string act, float x, float z, bool heard)
        {
            var printed = Play($"player Alice {x} {z}", "spawn 0 9", "wait 2.5", act, "wait 1");
            Assert.Equal(heard, !Calm.Contains(Scp.state));
            // The state and the detection sting must agree: either both show he heard, or neither
            // does.
            Assert.Equal(heard, printed.Contains("chase_detected"));
        }

        [Fact]
        public void UnnoticedPlayersAreNotHeard()
        {
            Play("player Alice -3 9", "spawn 0 9");
            // She is put on the no-vision list after the spawn but before sprinting 3 m from him,
            // a distance at which a sprint is otherwise heard.
            Level.Director.debugNoVision.Add(Player("Alice").steamID);
            Play("wait 2.5", "move Alice sprint", "wait 1");
            Assert.Contains(Scp.state, Calm);
        }

        [Theory]
        [InlineData(true, "hurt for 9999", 0)]
        [InlineData(false, "hurt for 50", 50)]
        public void TheLungeStrikesTheHeardPlayerThenLandsAndSearches(bool kills, string hurt, int left)
        {
            // With kills on the strike takes all her health; with it off she takes the 50 below.
            Plugin.LungeKills.Value = kills;
            // Half her health: she survives it, so she tumbles.
            Plugin.LungeDamage.Value = 50;
            // Alice stands about 5.8 m from where he spawns, sprints for 1.5 s and then stops, and
            // 3 more seconds let the lunge land and the search begin.
            var printed = Play("player Alice 0 0", "spawn 5 -3", "wait 3", "move Alice sprint", "wait 1.5", "move Alice still", "wait 3");
            Assert.True(printed.IndexOf("[939] Crouch") < printed.IndexOf("[939] Lunge") && printed.IndexOf("[939] Lunge") < printed.IndexOf("[939] Land")
                        && printed.IndexOf("[939] Land") < printed.IndexOf("[939] Search"));
            Assert.Contains(hurt, printed);
            Assert.Equal(!kills, printed.Contains("Alice tumbles"));
            Assert.Contains("jumpscare", printed);
            Assert.Contains("camera shake 6", printed);
            // Health left is 0 after the killing lunge and 100 - 50 = 50 after the one she
            // survives.
            Assert.Equal(left, Player("Alice").playerHealth.health);
        }

        [Fact]
        public void ANoiseInReachTurnsIntoAClawThatHurtsInTheArcOrMisses()
        {
            // Alice stands 2 m from him and the noise is made on her spot, within his reach.
            var printed = Play("player Alice 0 2", "spawn 0 0", "wait 2.5", "noise 0 2", "wait 2");
            Assert.Contains("[939] Claw", printed);
            Assert.Contains("Alice hurt for 30", printed);
            Assert.Contains("Alice tumbles", printed);
            Assert.DoesNotContain("claw_beta", printed);
            // Now Alice is far off at (20, 20) and the noise at (1, -1) has nobody by it, so the
            // claw swings at empty air and prints the miss sound.
            printed = Play("player Alice 20 20", "wait 5", "noise 1 -1", "wait 2");
            Assert.Contains("claw_beta", printed);
            // Still 70, the 100 she began with less the 30 of the first claw, so the missed claw
            // did not touch her.
            Assert.Equal(70, Player("Alice").playerHealth.health);
        }

        [Fact]
        public void AfterASearchComesTheCloudOnlyOnceInItsCooldownAndNoLureWithoutAVoice()
        {
            // Both chances at 1 so whichever follow-up is allowed is always taken.
            Plugin.LureChance.Value = 1f;
            Plugin.CloudChance.Value = 1f;
            Play("spawn 0 0", "wait 2.5", "noise 1 1", "wait 8.5");
            Assert.Equal(State.Cloud, Scp.state);
            // A second noise and search 4 s after the cloud falls inside its cooldown; with no
            // voice recorded the lure is not chosen either, so he goes back to Roam.
            var printed = Play("wait 4", "noise 1 1", "wait 8.5");
            Assert.DoesNotContain("[939] Cloud", printed);
            Assert.Contains("[939] Roam", printed);
        }

        [Fact]
        public void TheCloudMufflesAPlayerInsideUntilSheLeavesOrItEndsAndCarriesHerStepsTwiceAsFar()
        {
            // Lure is ruled out so the only follow-up to the search is the cloud.
            Plugin.LureChance.Value = 0f;
            Plugin.CloudChance.Value = 1f;
            Assert.Contains("[939] Cloud", Play("player Alice 20 20", "spawn 0 0", "wait 2.5", "noise 1 1", "wait 10"));
            // Near (0.5, 0.5) she is inside the cloud and her hearing is muffled; at (20, 20) she
            // is outside and it is not.
            Assert.Contains("hearing muffled", Play("player Alice 0.5 0.5", "wait 2"));
            Assert.DoesNotContain("hearing muffled", Play("player Alice 20 20", "wait 2"));
            // In the cloud her steps carry twice their 5.5 m.
            Play("player Alice 0.5 0.5");
            // Waits in 0.1 s steps, at most 100 of them, until he is at least 8 m from her on the
            // ground: beyond the 5.5 m a walk is heard from, but within twice that.
            for (var i = 0; i < 100 && Flat(Scp.transform.position, Player("Alice").transform.position) < 8f; i++) Play("wait 0.1");
            Play("move Alice walk", "wait 0.5");
            Assert.DoesNotContain(Scp.state, Calm);
            // By now the cloud has ended, so no further muffled line is printed.
            Play("wait 25");
            Assert.DoesNotContain("hearing muffled", Play("wait 1"));
        }

        [Fact]
        public void HeHidesAndPlaysTheRecordedVoiceBack()
        {
            Plugin.LureChance.Value = 1f;
            // Alice talks for 1 s 16 m from him, then moves away to (-3, 12) and 25 s are given
            // for him to hide and play the lure.
            var printed = Play("player Alice 0 0", "spawn -16 0", "wait 2.5", "talk Alice 1", "wait 1.2", "player Alice -3 12", "wait 25");
            Assert.Contains("[939] Lure", printed);
            var clip = Scp.mimicSource.clip;
            Assert.InRange(clip.samples, 24000, 26000);
            var samples = new float[clip.samples];
            clip.GetData(samples, 0);
            // Each played sample must match the tone she spoke to within 1/16384, two steps of
            // 16-bit PCM scaled by 1/32768, so the voice comes back nearly as it went in.
            for (var i = 0; i < 23000; i++) Assert.Equal(Example.Level.Tone(i), samples[i], 1f / 16384f);
            // Hiding, he comes out only for noises within 14 m.
            Play("noise -8 -8", "wait 0.5");
            Assert.Equal(State.Lure, Scp.state);
            Play("noise 12 3", "wait 0.5");
            Assert.NotEqual(State.Lure, Scp.state);
        }

        [Fact]
        public void WithNoRecordingTheTalkersTtsVoiceSpeaksFromHisHead()
        {
            Plugin.LureChance.Value = 1f;
            // Same scene as the test before but with a 0.3 s talk; the lure still happens, a [tts]
            // line is printed and the mimic source is left without a clip.
            var printed = Play("player Alice 0 0", "spawn -16 0", "wait 2.5", "talk Alice 0.3", "wait 1.2", "player Alice -3 12", "wait 25");
            Assert.Contains("[939] Lure", printed);
            Assert.Contains("[tts]", printed);
            Assert.Null(Scp.mimicSource.clip);
        }

        [Fact]
        public void HurtFleesOnceInTenSecondsStunsDiesAndFlashes()
        {
            // One hit makes him flee, play a pain sound and set the skin's colour overlay to full.
            var printed = Play("player Alice 15 15", "spawn 0 0", "wait 3", "hurt 10", "wait 0.1");
            Assert.Contains("pain_", printed);
            Assert.Equal(State.Flee, Scp.state);
            var skin = Scp.model.GetComponentInChildren<SkinnedMeshRenderer>();
            Assert.Equal(1f, skin.materials[0].GetFloat("_ColorOverlayAmount"));
            // A second hit 4.1 s later still plays the pain sound but, inside the ten seconds,
            // does not make him flee again.
            printed = Play("wait 4", "hurt 10", "wait 0.1");
            Assert.Contains("pain_", printed);
            Assert.NotEqual(State.Flee, Scp.state);
            // A 2 s stun holds him in Stun, and once it runs out he goes to Search.
            Play("stun 2", "wait 0.5");
            Assert.Equal(State.Stun, Scp.state);
            Play("wait 2");
            Assert.Equal(State.Search, Scp.state);
            // A hit far above his health prints the death sound and deactivates his object.
            Assert.Contains("death2", Play("hurt 1000", "wait 0.1"));
            Assert.False(Scp.gameObject.activeInHierarchy);
        }

        [Fact]
        public void DespawnSilencesHimAndTakesHimAway()
        {
            Play("spawn 0 0", "wait 3");
            Assert.True(Scp.breath.isPlaying);
            // Despawning stops the breathing that was playing and deactivates his object.
            Assert.Contains("[939] Despawn", Play("despawn", "wait 0.5"));
            Assert.False(Scp.breath.isPlaying);
            Assert.False(Scp.gameObject.activeInHierarchy);
        }

        [Fact]
        public void ClipsFollowTheStatesAndTheFeetStayOnTheFloor()
        {
            Play("player Alice 0 0", "spawn 5 -3", "wait 3");
            Assert.True(Scp.anim.IsPlaying("939_idle"));
            // A short sprint then stillness puts him in Crouch, whose clip begins with the
            // idle-to-crouched blend and 0.5 s later loops the crouched clip.
            Play("move Alice sprint", "wait 0.3", "move Alice still");
            Assert.Equal(State.Crouch, Scp.state);
            Assert.True(Scp.anim.IsPlaying("939_idleToCrouched"));
            Play("wait 0.5");
            Assert.True(Scp.anim.IsPlaying("939_crouched"));
            // The lowest contact sits within 5 cm of the floor at height 0, both while crouched
            // and after 20 s of moving about.
            Assert.InRange(Scp.contacts.Min(c => c.position.y), -0.05f, 0.05f);
            var printed = Play("player Alice 30 30", "wait 20");
            Assert.Contains("939 Feet: SCP-939 footstep", printed);
            Assert.InRange(Scp.contacts.Min(c => c.position.y), -0.05f, 0.05f);
        }

        [Fact]
        public void BreathFollowsTheStateWithStingsOnDetectionAndCrouch()
        {
            // While idle the breath source plays idle_breathing; a talk he hears prints the
            // detection sting and switches the breath clip to chase_quiet, and 4 s later the
            // crouch sting chase_made_sound is printed.
            Assert.Contains("939 Breath: SCP-939 idle_breathing", Play("player Alice 0 0", "spawn -16 0", "wait 3"));
            Assert.Contains("chase_detected", Play("talk Alice 1", "wait 0.3"));
            Assert.Equal("SCP-939 chase_quiet", Scp.breath.clip.name);
            Assert.Contains("chase_made_sound", Play("wait 4"));
        }

        [Fact]
        public void OnlineTheVictimsOwnClientConfirmsAndTheHostApplies()
        {
            // Online, Bob sprints near him while Alice stays far off.
            var printed = Play("online", "player Alice 20 20", "player Bob 0 0", "spawn 5 -3", "wait 3", "move Bob sprint", "wait 1.5");
            Assert.Contains("[rpc] Scp939_StateRPC to Others", printed);
            Assert.Contains("[rpc] Scp939_SoundRPC to All", printed);
            // The strike goes to player 2, Bob's own client; that player is not local in the stub,
            // so the RPC is only printed and Bob's health stays at 100.
            Assert.Contains("[rpc] Scp939_StrikeRPC to player 2", printed);
            var bob = Player("Bob");
            Assert.Equal(100, bob.playerHealth.health);
            // A catch reported by the local player, actor 1, leaves Bob unhurt; the same report
            // sent by actor 2 takes his health to 0.
            Scp.Scp939_CaughtRPC(bob.photonView.ViewID, 1, new PhotonMessageInfo { Sender = PhotonNetwork.LocalPlayer });
            Assert.Equal(100, bob.playerHealth.health);
            Scp.Scp939_CaughtRPC(bob.photonView.ViewID, 1, new PhotonMessageInfo { Sender = Photon.Pun.Player.Get(2) });
            Assert.Equal(0, bob.playerHealth.health);
        }
    }
}
