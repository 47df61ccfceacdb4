/*
 * Session values that hold the hunger meter's pips, their maximum, its timer and whether it is
 * paused.
 */
namespace Celeste.Mod.RainKit
{
    public class RainKitModuleSession : EverestModuleSession
    {
        // -1 until a HungerController sets it
        public int FoodPips { get; set; } = -1;
        public int MaxFoodPips { get; set; }
        public float HungerTimer { get; set; }
        public bool HungerPaused { get; set; }
    }
}
