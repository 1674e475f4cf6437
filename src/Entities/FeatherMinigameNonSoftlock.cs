/*
 * Runs a breathing minigame that holds the player still while it plays and then gives back their
 * earlier state. An IL hook on the base minigame's routine makes it treat this type as never
 * winnable and never pausing. Hooks.Hook installs that hook and Hooks.Unhook removes it. When
 * added, the entity notes whether the player was already in the dummy state, forces that state and
 * locks it. The FadeOut coroutine waits for Completed, fades the background, restores the player
 * and removes the entity.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;
using Celeste.Mod.Entities;
using MonoMod.Cil;
using System.Reflection;
using MonoMod.Utils;
using MonoMod.RuntimeDetour;
using System.Runtime.CompilerServices;
using System.Collections;
using Celeste.Mod.Helpers;

namespace Celeste.Mod.DorsaTra.Entities;

//this is a FeatherMinigame skin
[CustomEntity("DorsaTra/FeatherMinigameNonSoftlock")]
[Tracked]
public class FeatherMinigameNonSoftlock: BreathingMinigame {

    public static class Hooks 
    {
        public static ILHook hook_BreathingMinigame_Routine;

        public static void Hook() {
            // Routine is an iterator, so its body lives in the state-machine MoveNext that
            // GetStateMachineTarget returns; hooking Routine directly would reach only the
            // enumerator setup.
            hook_BreathingMinigame_Routine = new ILHook(typeof(BreathingMinigame).GetMethod("Routine", BindingFlags.Public | BindingFlags.Instance).GetStateMachineTarget(), BreathingMinigame_Routine);
        }

        public static void Unhook() {
            // The null check makes Unhook harmless if Hook never ran.
            hook_BreathingMinigame_Routine?.Dispose();
        }

        #region Fix FeatherMinigame to keep control after minigame finishes by checking if the minigame is not the skin

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void BreathingMinigame_Routine(ILContext il)
        {
            ILCursor cursor = new ILCursor(il);

            // Local 1 is loaded as the minigame instance; the winnable bool just read goes through
            // ShowTextHook with it, so this type reads false.
            cursor.GotoNextBestFit(MoveType.After,
                instr => instr.MatchLdloc1(),
                instr => instr.MatchLdfld(typeof(BreathingMinigame), "winnable"));
            cursor.EmitLdloc(1);
            cursor.EmitDelegate<Func<bool, BreathingMinigame, bool>>(ShowTextHook);
            // The value about to be stored into Pausing is filtered the same way, keeping it false
            // for this type.
            cursor.GotoNextBestFit(MoveType.Before,
                instr => instr.MatchStfld(typeof(BreathingMinigame), "Pausing"));
            cursor.EmitLdloc(1);
            cursor.EmitDelegate<Func<bool, BreathingMinigame, bool>>(ShowTextHook);
            
        }

        //the idea here is to never show the text if the breathingminigame is FeatherMinigameNonSoftlock, but to show it otherwise
        private static bool ShowTextHook(bool winnable, BreathingMinigame self) =>
            self.GetType() == typeof(FeatherMinigameNonSoftlock) ? false : winnable;

        #endregion
    }

    ///whether the player was in the dummy state before the event
    public bool dummy;

    public FeatherMinigameNonSoftlock(bool winnable = true, BreathingRumbler rumbler = null): base(winnable, rumbler) 
    {
    }

    public override void Added(Scene scene)
	{
		base.Added(scene);
		Add(new Coroutine(FadeOut()));
		// This is read before the state is forced, or dummy would always be true.
		dummy = Scene.Tracker.GetEntity<Player>().StateMachine.State == Player.StDummy;
		Scene.Tracker.GetEntity<Player>().StateMachine.State = Player.StDummy;
		// The lock keeps other code from changing the player's state while the minigame runs.
		Scene.Tracker.GetEntity<Player>().StateMachine.Locked = true; //uh oh, modding
	}

    private IEnumerator FadeOut()
	{
		while (!Completed)
		{
			yield return null;
		}
		while (bgAlpha > 0f)
		{
			// At 60 frames per second each step removes about 1/60, so an alpha of 1 reaches zero
			// after roughly 60 frames.
			bgAlpha -= Engine.DeltaTime;
			yield return null;
		}
		// Subtraction can overshoot below zero, so the alpha is clamped.
		bgAlpha = 0f;
		// The lock stays only if the player began in dummy; otherwise they go back to the normal
		// state.
		Scene.Tracker.GetEntity<Player>().StateMachine.Locked = dummy;
		Scene.Tracker.GetEntity<Player>().StateMachine.State = dummy ? Player.StDummy : Player.StNormal;
		RemoveSelf();
	}
}
