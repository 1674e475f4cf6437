/*
 * Trigger that starts a FeatherMinigameNonSoftlock when the player enters, passing the map's
 * winnable flag.
 */
using Microsoft.Xna.Framework;
using Celeste.Mod.Entities;

namespace Celeste.Mod.DorsaTra.Entities;

[CustomEntity("DorsaTra/FeatherMinigameTrigger")]
public class FeatherMinigameTrigger : Trigger
{
	public bool winnable;

	public FeatherMinigameTrigger(EntityData data, Vector2 offset)
		: base(data, offset)
	{
		winnable = data.Bool("winnable");
	}

	public override void OnEnter(Player player)
	{
		base.OnEnter(player);
		// The Tracker lookup stops a second minigame from starting while one is still in the
		// scene.
		if (Scene.Tracker.GetEntity<FeatherMinigameNonSoftlock>() == null)
		{
			Scene.Add(new FeatherMinigameNonSoftlock(winnable));
		}
	}
}
