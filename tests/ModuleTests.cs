/*
 * Checks the delayed-explosion, radiation and shrapnel modules against the stubbed scene with
 * xUnit. Each test builds parts, steps Engine.Run and checks screen messages, temperatures and
 * scene objects at set times. The scene, the message list and the flight flag are static and
 * shared. The constructor therefore empties the scene, clears the messages and sets flight before
 * each test, and the assembly attribute stops parallel runs. Time.time keeps counting across
 * tests, so timings are measured from each test's own calls, with Run(0.02f) being one frame.
 */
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
            // Destroy only queues each object, so one frame carries the removals out. A coroutine
            // whose owner is gone is also dropped on that frame.
            Engine.Run(0.02f);
            ScreenMessages.messages.Clear();
            HighLogic.LoadedSceneIsFlight = true;
        }

        private static ModuleDelayedExplosion Charge()
        {
            return PartBuilder.Build("charge", Vector3.zero, typeof(ModuleDecouple), typeof(ModuleDelayedExplosion)).FindModuleImplementing<ModuleDelayedExplosion>();
        }

        private static void SetOff(ModuleDelayedExplosion charge)
        {
            // Running one frame first means each module's OnStart has run before the part-death
            // event fires.
            Engine.Run(0.02f);
            GameEvents.onPartDie.Fire(charge.part);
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
            // Setting the radius to 25 m empties the info, so the text depends on maxDamageRadius
            // rather than being fixed.
            Assert.Equal(string.Empty, charge.GetInfo());
            Assert.Equal("Generator", trickle.GetModuleDisplayName());
            // The second paragraph matches what the stub ModuleGenerator.GetInfo returns when
            // isAlwaysActive is true.
            Assert.Equal("Trickle-charges a small amount through radiation.\n\nAlways active", trickle.GetInfo());
        }

        [Fact]
        public void SelfDestructArmsOneCountdownThenExplodes()
        {
            ModuleDelayedExplosion charge = Charge();
            charge.explosionDelay = 1f;
            Part part = charge.part;
            Part neighbour = PartBuilder.Build("neighbour", new Vector3(5f, 0f, 0f));
            // This one frame starts the modules before the charge is armed.
            Engine.Run(0.02f);

            charge.SelfDestruct();
            Assert.Equal(new string[] { "DEMOLITION CHARGE ARMED: 1s" }, ScreenMessages.messages);
            Engine.Run(0.5f);
            // A second call half a second in must neither post a message nor restart the
            // countdown. A restart would move the blast to 1.5 s, but the part is still there at
            // 0.96 s and gone at 1.26 s.
            charge.SelfDestruct();
            Engine.Run(0.46f);
            Assert.True(part != null);
            Assert.Equal(0.1f, part.explosionPotential);

            Engine.Run(0.3f);
            Assert.True(part == null);
            // A destroyed part keeps its fields as a C# object, so explosionPotential can still be
            // read after == reports it null.
            Assert.Equal(2f, part.explosionPotential);
            Assert.Single(ScreenMessages.messages);
            // The neighbour 5 m away rises 9000 above its starting 300.
            Assert.Equal(9300.0, neighbour.temperature, 3);
            Assert.Single(Object.FindObjectsOfType<ExplosionVisualizer>());
            Assert.Equal(40, Object.FindObjectsOfType<ShrapnelDetonator>().Length);
        }

        [Fact]
        public void ActionGroupArmsTheCountdown()
        {
            ModuleDelayedExplosion charge = Charge();
            charge.explosionDelay = 1f;
            Engine.Run(0.02f);

            charge.TriggerSelfDestructAction(new KSPActionParam());
            Assert.Equal(new string[] { "DEMOLITION CHARGE ARMED: 1s" }, ScreenMessages.messages);
            // 1.04 s is the 1 s delay plus two frames, which is enough for the blast and the
            // part's removal.
            Engine.Run(1.04f);
            Assert.True(charge == null);
        }

        [Fact]
        public void DecouplerFiringArmsTheCountdownInFlightOnly()
        {
            HighLogic.LoadedSceneIsFlight = false;
            ModuleDelayedExplosion editorCharge = Charge();
            Engine.Run(0.02f);
            editorCharge.part.FindModuleImplementing<ModuleDecouple>().isDecoupled = true;
            // In the editor scene the flag does nothing for 0.1 s. The charge is then removed so
            // that it cannot affect the flight half.
            Engine.Run(0.1f);
            Assert.Empty(ScreenMessages.messages);
            Object.Destroy(editorCharge.gameObject);
            Engine.Run(0.02f);

            HighLogic.LoadedSceneIsFlight = true;
            ModuleDelayedExplosion charge = Charge();
            charge.explosionDelay = 1f;
            Engine.Run(0.02f);
            charge.part.FindModuleImplementing<ModuleDecouple>().isDecoupled = true;
            // In flight the flag alone arms the countdown, and 1.1 s covers the 1 s delay.
            Engine.Run(1.1f);
            Assert.Single(ScreenMessages.messages);
            Assert.True(charge == null);
        }

        [Fact]
        public void PartDyingSetsTheChargeOffAtOnce()
        {
            ModuleDelayedExplosion charge = Charge();
            ModuleDelayedExplosion removed = Charge();
            Part other = PartBuilder.Build("other", new Vector3(100f, 0f, 0f));
            Engine.Run(0.02f);
            Part removedPart = removed.part;
            // Only the module component is destroyed, so its part stays in the scene.
            Object.Destroy(removed);
            Engine.Run(0.02f);

            // explode fires onPartDie for an unrelated part and destroys it. Neither that death
            // nor the death of the part whose module is gone may set off a blast.
            other.explode();
            GameEvents.onPartDie.Fire(removedPart);
            Engine.Run(0.02f);
            Assert.Empty(Object.FindObjectsOfType<ExplosionVisualizer>());

            // When the charge's own part dies, the charge goes off on the next frame. There is no
            // countdown message, and explosionPotential drops to 0.1.
            GameEvents.onPartDie.Fire(charge.part);
            Engine.Run(0.02f);
            Assert.Single(Object.FindObjectsOfType<ExplosionVisualizer>());
            Assert.Empty(ScreenMessages.messages);
            Assert.Equal(0.1f, charge.part.explosionPotential);
        }

        [Fact]
        public void GreenVisualsRecolourTheOwnPartAndAddAGlow()
        {
            ModuleDelayedExplosion charge = Charge();
            charge.isGreenVisuals = true;
            // The child part sits under the charge, which shows that the recolour stays on the
            // charge's own renderer.
            Part child = PartBuilder.Build("child", Vector3.one);
            child.transform.SetParent(charge.transform, false);
            Part plain = PartBuilder.Build("plain", new Vector3(50f, 0f, 0f), typeof(ModuleDelayedExplosion));
            // After 13 frames the shader is still unchanged. The next frame switches it, so the
            // recolour lands on the 14th frame after building.
            Engine.Run(0.26f);
            Assert.Equal("KSP/Bumped Specular", charge.GetComponent<Renderer>().material.shader.name);

            Engine.Run(0.02f);
            Material material = charge.GetComponent<Renderer>().material;
            Assert.Equal("KSP/Emissive/Specular", material.shader.name);
            Assert.Equal(new Color(0.6f, 1.0f, 0.6f, 1.0f), material.color);
            Assert.Equal(new Color(0.06f, 0.66f, 0.06f, 1.0f), material.GetColor("_EmissiveColor"));
            // The main texture survives the shader change.
            Assert.NotNull(material.GetTexture("_MainTex"));
            // GetComponentInChildren searches the charge's own object first and then its child
            // parts.
            Light glow = charge.GetComponentInChildren<Light>();
            Assert.Equal("NuclearGlowCenter", glow.name);
            Assert.Equal(new Color(0.1f, 1.0f, 0.1f, 1.0f), glow.color);
            Assert.Equal("KSP/Bumped Specular", child.GetComponent<Renderer>().material.shader.name);
            Assert.Equal("KSP/Bumped Specular", plain.GetComponent<Renderer>().material.shader.name);
            Assert.Null(plain.GetComponentInChildren<Light>());
        }

        [Fact]
        public void BlastWaveHeatsPartsInReachNearestFirst()
        {
            ModuleDelayedExplosion charge = Charge();
            // Distances from the charge are: near 5 m, far 10 m, outside 21 m.
            Part far = PartBuilder.Build("far", new Vector3(-10f, 0f, 0f));
            Part near = PartBuilder.Build("near", new Vector3(0f, 5f, 0f));
            Part outside = PartBuilder.Build("outside", new Vector3(0f, 0f, 21f));
            Engine.Run(0.02f);

            GameEvents.onPartDie.Fire(charge.part);
            Engine.Run(0.04f);
            // Two frames after the event the wave has not yet reached 5 m. By the third frame,
            // near has risen 9000 and far has not changed.
            Assert.Equal(300.0, near.temperature);
            Engine.Run(0.02f);
            Assert.Equal(9300.0, near.temperature, 3);
            Assert.Equal(9000.0, near.thermalFlux, 3);
            Assert.Equal(300.0, far.temperature);
            Assert.Single(Object.FindObjectsOfType<BlastWaveManager>());

            Engine.Run(0.06f);
            // Far, at twice the distance, rises 6000. Outside at 21 m never heats, and the manager
            // is gone by then.
            Assert.Equal(6300.0, far.temperature, 3);
            Assert.Equal(300.0, outside.temperature);
            Assert.Empty(Object.FindObjectsOfType<BlastWaveManager>());
        }

        [Fact]
        public void BlastSphereGrowsFadesAndGoes()
        {
            ModuleDelayedExplosion charge = Charge();
            SetOff(charge);
            ExplosionVisualizer sphere = Object.FindObjectsOfType<ExplosionVisualizer>().Single();

            Engine.Run(0.1f);
            Assert.Null(sphere.GetComponent<Collider>());
            float scale = sphere.transform.localScale.x;
            float alpha = sphere.GetComponent<Renderer>().material.GetColor("_TintColor").a;
            Assert.InRange(scale, 1f, 20f);
            Assert.InRange(alpha, 0.1f, 0.79f);

            Engine.Run(0.4f);
            // 0.4 s later the sphere has grown at least 1 in scale and lost at least 0.1 alpha.
            // After 0.24 s more it is destroyed, so it lasts under about 0.76 s after setting off.
            Assert.InRange(sphere.transform.localScale.x, scale + 1f, 20f);
            Assert.InRange(sphere.GetComponent<Renderer>().material.GetColor("_TintColor").a, 0f, alpha - 0.1f);
            Engine.Run(0.24f);
            Assert.True(sphere == null);
        }

        [Fact]
        public void ShrapnelFliesApartWithoutHittingItself()
        {
            ModuleDelayedExplosion charge = Charge();
            charge.isGreenVisuals = true;
            SetOff(charge);
            // No pieces exist 0.18 s after the event but all 40 do at 0.2 s, so the spawn is
            // delayed.
            Engine.Run(0.18f);
            Assert.Empty(Object.FindObjectsOfType<ShrapnelDetonator>());

            Engine.Run(0.02f);
            ShrapnelDetonator[] pieces = Object.FindObjectsOfType<ShrapnelDetonator>();
            Assert.Equal(40, pieces.Length);
            foreach (ShrapnelDetonator piece in pieces)
            {
                Rigidbody body = piece.GetComponent<Rigidbody>();
                Assert.Equal(0.005f, body.mass);
                Assert.Equal(0.2f, body.drag);
                // The 0.01 slack on each side of 120 to 165 m/s absorbs float error.
                Assert.InRange(body.velocity.magnitude, 119.99f, 165.01f);
                Assert.Equal(new Color(0.1f, 1.0f, 0.1f, 1.0f), piece.trailObj.GetComponent<TrailRenderer>().startColor);
                // Every piece must ignore every other piece's collider. GetIgnoreCollision accepts
                // the pair in either order.
                Assert.All(pieces.Where(other => other != piece), other => Assert.True(Physics.GetIgnoreCollision(piece.GetComponent<Collider>(), other.GetComponent<Collider>())));
            }
            // Once the pieces are out, no ShrapnelSpawner is left in the scene.
            Assert.Empty(Object.FindObjectsOfType<ShrapnelSpawner>());
        }

        [Fact]
        public void ShrapnelImpactsBreakWhatTheyHitHardEnough()
        {
            Part weak = PartBuilder.Build("weak", new Vector3(100f, 0f, 0f));
            weak.crashTolerance = 2f;
            Part strong = PartBuilder.Build("strong", new Vector3(-100f, 0f, 0f));
            strong.crashTolerance = 3f;
            DestructibleBuilding intact = new GameObject("intact").AddComponent<DestructibleBuilding>();
            DestructibleBuilding demolished = new GameObject("demolished").AddComponent<DestructibleBuilding>();
            demolished.IsIntact = false;
            ModuleDelayedExplosion charge = Charge();
            SetOff(charge);
            Engine.Run(0.2f);
            ShrapnelDetonator[] pieces = Object.FindObjectsOfType<ShrapnelDetonator>();
            Engine.Run(0.02f);
            Vector3 velocity = pieces[0].GetComponent<Rigidbody>().velocity;
            Engine.Run(0.1f);
            // Five 0.02 s frames at 9.81 m/s² take 0.981 m/s off the vertical speed, because the
            // stub Rigidbody adds force times the step each frame.
            Assert.Equal(velocity.y - 0.981f, pieces[0].GetComponent<Rigidbody>().velocity.y, 0.01);

            // Pieces 0 to 3 each get one 100 m/s hit. Their targets are a part with tolerance 2, a
            // part with tolerance 3, an intact building and a demolished one.
            Component[] targets = new Component[] { weak, strong, intact, demolished };
            for (int i = 0; i < targets.Length; i++)
            {
                Collision collision = new Collision();
                collision.gameObject = targets[i].gameObject;
                collision.relativeVelocity = new Vector3(100f, 0f, 0f);
                pieces[i].gameObject.SendMessage("OnCollisionEnter", collision);
            }
            // Piece 4 hits nothing but gets a 0.5 s lifespan, to show that pieces also expire on
            // time.
            pieces[4].lifespan = 0.5f;
            Engine.Run(0.2f);
            Assert.True(weak == null);
            Assert.True(strong != null);
            // After 0.2 s only the tolerance-2 part is broken. The intact building has 0.5 damage
            // and the demolished one none. The pieces that hit a part or the intact building are
            // gone, while the one that hit the ruin stays.
            Assert.Equal(0.5f, intact.damage, 4);
            Assert.Equal(0f, demolished.damage);
            Assert.True(pieces[0] == null && pieces[1] == null && pieces[2] == null);
            Assert.True(pieces[3] != null && pieces[4] != null);
            Engine.Run(0.4f);
            // Piece 4 is gone once its 0.5 s has run out, while piece 3 still remains 0.6 s after
            // its hit.
            Assert.True(pieces[3] != null && pieces[4] == null);
        }
    }
}
