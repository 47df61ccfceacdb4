/*
 * Trigger that pauses or resumes the hunger timer in RainKitModule.Session when the player enters
 * it.
 */
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.RainKit
{
    /// Tooling - Stops or resumes the hunger meter countdown
    [CustomEntity("RainKit/HungerPauseTrigger")]
    public class HungerPauseTrigger : Trigger
    {
        readonly bool unpause;

        public HungerPauseTrigger(EntityData data, Vector2 offset) : base(data, offset)
        {
            unpause = data.Bool("unpause", false);
        }

        public override void OnEnter(Player player)
        {
            base.OnEnter(player);

            // Without the unpause option the trigger pauses; with it set, the trigger resumes the
            // timer.
            RainKitModule.Session.HungerPaused = !unpause;
        }
    }
}
