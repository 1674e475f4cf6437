/*
 * Checks the FeatherMinigameTrigger and the FeatherMinigameNonSoftlock it spawns against a plain
 * BreathingMinigame. Trigger builds a level where the player stands on a floor inside a winnable
 * 32x32 trigger. The tests then follow the player's state machine from the moment it enters until
 * the challenge removes itself.
 */
using Celeste;
using Celeste.Mod.DorsaTra.Entities;
using Microsoft.Xna.Framework;
using Xunit;

namespace DorsaTra.Tests;

public class FeatherMinigameTests : ModTest {
    private static Level Trigger() =>
        Load("{'name':'player','x':10,'y':100},{'name':'solid','x':0,'y':100,'width':64,'height':8}," +
            "{'name':'DorsaTra/FeatherMinigameTrigger','x':0,'y':80,'width':32,'height':32,'winnable':true}");

    [Fact]
    public void EnteringStartsTheChallengeWithoutTextAndGivesControlBackWhenDone() {
        Level level = Trigger();
        Player player = Get<Player>(level);
        // Two frames let the player overlap the trigger and the challenge be added.
        Run(level, 2 / 60f);
        FeatherMinigameNonSoftlock challenge = Get<FeatherMinigameNonSoftlock>(level);
        Assert.Equal((Player.StDummy, true), (player.StateMachine.State, player.StateMachine.Locked));

        Run(level, 1f);
        Assert.True(challenge.winnable);
        Assert.False(challenge.TextShown || challenge.Pausing || challenge.Completed);
        // By 3.5 s in total the challenge has removed itself and faded its background to zero.
        Run(level, 2.5f);
        Assert.DoesNotContain(challenge, level.Entities);
        Assert.Equal(0f, challenge.bgAlpha);
        Assert.Equal((Player.StNormal, false), (player.StateMachine.State, player.StateMachine.Locked));
    }

    [Fact]
    public void OnlyOneChallengeRunsAndADummyPlayerStaysADummy() {
        Level level = Trigger();
        Player player = Get<Player>(level);
        // The player is already a dummy before it enters.
        player.StateMachine.State = Player.StDummy;
        Run(level, 2 / 60f);
        // Leaving the trigger and entering again must not start a second challenge.
        player.Position = new Vector2(50f, 100f);
        Run(level, 1 / 60f);
        player.Position = new Vector2(10f, 100f);
        Run(level, 2 / 60f);
        Assert.Single(level.Entities.OfType<FeatherMinigameNonSoftlock>());

        Run(level, 4f);
        Assert.Empty(level.Entities.OfType<FeatherMinigameNonSoftlock>());
        // A player that was a dummy before the challenge stays a locked dummy after it.
        Assert.Equal((Player.StDummy, true), (player.StateMachine.State, player.StateMachine.Locked));
    }

    [Fact]
    public void APlainChallengeStillShowsItsTextAndPauses() {
        Level level = Trigger();
        // The plain minigame is added straight to the level, without the trigger.
        BreathingMinigame plain = new(true);
        level.Add(plain);
        Run(level, 1f);
        Assert.True(plain.TextShown && plain.Pausing);
    }
}
