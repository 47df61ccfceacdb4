/*
 * The RainKit module: its constructor stores itself in a static Instance, Session casts that
 * instance's _Session, so _Session must be set before Session is read, and Load and Unload pass on
 * to HungerController.
 */
using System;

namespace Celeste.Mod.RainKit
{
    public class RainKitModule : EverestModule
    {
        public static RainKitModule Instance { get; private set; }

        public override Type SessionType => typeof(RainKitModuleSession);
        public static RainKitModuleSession Session => (RainKitModuleSession)Instance._Session;

        public RainKitModule()
        {
            Instance = this;
        }

        public override void Load()
        {
            HungerController.Load();
        }

        public override void Unload()
        {
            HungerController.Unload();
        }
    }
}
