using System.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ExplosiveDecoupler.Tests
{
    public class ModuleTests
    {
        public ModuleTests()
        {
            foreach (GameObject gameObject in Object.FindObjectsOfType<GameObject>())
            {
                Object.Destroy(gameObject);
            }
            Engine.Run(0.02f);
            ScreenMessages.messages.Clear();
            HighLogic.LoadedSceneIsFlight = true;
        }

        [Fact]
        public void EditorPartInfo()
        {
            HighLogic.LoadedSceneIsFlight = false;
            Part part = PartBuilder.Build("part", Vector3.zero, typeof(ModuleDelayedExplosion), typeof(ModuleRadiationTrickle));
            ModuleDelayedExplosion charge = part.FindModuleImplementing<ModuleDelayedExplosion>();
            ModuleRadiationTrickle trickle = part.FindModuleImplementing<ModuleRadiationTrickle>();
            trickle.isAlwaysActive = true;

            Assert.Equal("Attention!", charge.GetModuleDisplayName());
            Assert.Equal("Min 'safe' distance: Exactly 50 rubberbands stretched to their limits", charge.GetInfo());
            charge.maxDamageRadius = 25f;
            Assert.Equal(string.Empty, charge.GetInfo());
            Assert.Equal("Generator", trickle.GetModuleDisplayName());
            Assert.Equal("Trickle-charges a small amount through radiation.\n\nAlways active", trickle.GetInfo());
        }
    }
}
