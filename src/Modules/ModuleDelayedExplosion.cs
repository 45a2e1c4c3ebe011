/*
 * Turns a part into a demolition charge. Four things can set it off: the Self Destruct event, its
 * action group, the stock decoupler firing, or the part dying. The first three start a countdown;
 * the last detonates at once. Every path ends in DetonatePayload. It spawns a brief light flash, a
 * BlastWaveManager that heats nearby parts in order of distance, an expanding sphere visual and a
 * ShrapnelSpawner, then explodes the part itself on the countdown path. The shared flags
 * isCountingDown and hasDetonated keep the countdown to one start and the payload to one firing.
 * The onPartDie handler added in flight is removed in OnDestroy.
 */
using UnityEngine;
using System.Collections.Generic;

namespace ExplosiveDecoupler
{
    public class ModuleDelayedExplosion : PartModule
    {
        /// <summary>
        /// Persisted and tweakable from 0 to 60 seconds in 1 second steps; ExplosionSequence waits
        /// this long between arming and detonation.
        /// </summary>
        [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Explosion Delay")]
        [UI_FloatRange(minValue = 0f, maxValue = 60f, stepIncrement = 1f, scene = UI_Scene.All)]
        public float explosionDelay = 10f;
        /// <summary>
        /// Heat given to a part at the epicenter; it falls linearly to zero at maxDamageRadius.
        /// </summary>
        [KSPField]
        public float centerDamage = 12000f;
        /// <summary>
        /// Radius of the overlap sphere the blast wave searches. Rounded, it also picks the GetInfo
        /// text.
        /// </summary>
        [KSPField]
        public float maxDamageRadius = 20f;
        [KSPField]
        public bool isGreenVisuals = false;

        /// <summary>
        /// Final scale of the blast sphere. Divided by 10, it also becomes the part's
        /// explosionPotential just before part.explode() (20 gives 2).
        /// </summary>
        [KSPField]
        public float explosionVisualScale = 20f;
        /// <summary>
        /// Rounded to a whole fragment count when passed to the spawner.
        /// </summary>
        [KSPField]
        public float shrapnelCount = 40f;
        /// <summary>
        /// Divided by 1000 for each fragment's rigidbody mass, so 5 gives 0.005.
        /// </summary>
        [KSPField]
        public float shrapnelMass = 5f;
        [KSPField]
        public float shrapnelDrag = 0.2f;
        /// <summary>
        /// Each fragment's speed is drawn between 80% and 110% of this value, so 150 gives 120 to
        /// 165.
        /// </summary>
        [KSPField]
        public float shrapnelSpeed = 150f;
        /// <summary>
        /// Distance the wave covers per second. With 100, a part 50 units away is heated 0.5 s
        /// after detonation.
        /// </summary>
        [KSPField]
        public float blastWaveSpeed = 100f;

        /// <summary>
        /// Settings for the interior point light, which is created only when isGreenVisuals is set.
        /// </summary>
        [KSPField]
        public float glowIntensity = 1.5f;
        [KSPField]
        public float glowRange = 4f;
        /// <summary>
        /// Range and intensity of the 0.05 s detonation flash. If either is zero or less, no flash
        /// is made.
        /// </summary>
        [KSPField]
        public float flashRange = 150f;
        [KSPField]
        public float flashIntensity = 15f;

        /// <summary>
        /// Set at the start of ExplosionSequence and never cleared, so a charge can be armed only
        /// once.
        /// </summary>
        private bool isCountingDown = false;
        /// <summary>
        /// Set at the top of DetonatePayload so that the timer and a part death cannot both fire
        /// the payload.
        /// </summary>
        private bool hasDetonated = false;
        /// <summary>
        /// Null when the part has no ModuleDecouple; FixedUpdate then never arms from decoupling.
        /// </summary>
        private ModuleDecouple stockDecoupler;

        public override string GetModuleDisplayName()
        {
            return "Attention!";
        }

        public override string GetInfo()
        {
            // Rounds the radius and returns text only for the listed values. For example, 31.6
            // rounds to 32 and matches; 25 falls to the default and gives an empty string.
            switch (Mathf.RoundToInt(this.maxDamageRadius))
            {
                case 20:
                    return "Min 'safe' distance: Exactly 50 rubberbands stretched to their limits";
                case 32:
                    return "Min 'safe' distance: 3 Mun hops";
                case 43:
                    return "Min 'safe' distance: 216 and a half eaten banana";
                case 54:
                    return "Min 'safe' distance: Approximately 52,307,692,307,692.31 picometers. Rounded up";
                case 65:
                    return "Min 'safe' distance: At least 103 Bob Kerman steps in panic mode";
                case 100:
                    return "Min 'safe' distance: Far enough that you can plausibly deny being the one who pressed the button";
                default:
                    return string.Empty;
            }
        }

        [KSPEvent(guiActive = true, guiName = "Self Destruct", active = true)]
        public void SelfDestruct()
        {
            // Ignores repeated presses while a countdown runs or after detonation.
            if (!isCountingDown && !hasDetonated)
            {
                StartCoroutine(ExplosionSequence());
            }
        }

        [KSPAction("Trigger Self Destruct")]
        public void TriggerSelfDestructAction(KSPActionParam param)
        {
            SelfDestruct();
        }

        public override void OnStart(StartState state)
        {
            // Kept low until detonation. DetonatePayload raises it right before exploding the
            // part.
            part.explosionPotential = 0.1f;
            stockDecoupler = part.FindModuleImplementing<ModuleDecouple>();
            // Subscribes only in flight. The handler receives every part's death and filters for
            // this one.
            if (HighLogic.LoadedSceneIsFlight)
            {
                GameEvents.onPartDie.Add(OnPartDieTrigger);
            }

            // Apply green visuals with a slight delay
            if (isGreenVisuals)
            {
                StartCoroutine(ApplyGreenVisualsDelayed());
            }
        }

        /// <summary>
        /// Waits 0.25 s, then recolors the part's own meshes green with an emissive shader and adds
        /// a green point light at the part's origin.
        /// </summary>
        private System.Collections.IEnumerator ApplyGreenVisualsDelayed()
        {
            // Wait a bit for the part to be fully loaded
            yield return new WaitForSeconds(0.25f);

            // 1. Recolor existing mesh to nuclear green
            Renderer[] renderers = part.GetComponentsInChildren<Renderer>();
            foreach (Renderer r in renderers)
            {
                // Skips renderers whose nearest Part is another part, such as children attached
                // below this one.
                if (r.GetComponentInParent<Part>() != this.part) continue;
                if (r is MeshRenderer || r is SkinnedMeshRenderer)
                {
                    if (r.material != null)
                    {
                        // The textures are captured before the shader swap and reapplied
                        // afterwards, so the new shader keeps the part's textures.
                        Texture mainTex = r.material.HasProperty("_MainTex") ? r.material.GetTexture("_MainTex") : null;
                        Texture bumpMap = r.material.HasProperty("_BumpMap") ? r.material.GetTexture("_BumpMap") : null;

                        // If the shader is not found, the original shader stays and only the color
                        // values below change.
                        Shader greenEmissiveShader = Shader.Find("KSP/Emissive/Specular");
                        if (greenEmissiveShader != null)
                        {
                            r.material.shader = greenEmissiveShader;
                        }

                        if (mainTex != null)
                        {
                            r.material.SetTexture("_MainTex", mainTex);
                        }
                        if (bumpMap != null)
                        {
                            r.material.SetTexture("_BumpMap", bumpMap);
                        }

                        r.material.color = new Color(0.6f, 1.0f, 0.6f, 1.0f);
                        r.material.SetColor("_EmissiveColor", new Color(0.06f, 0.66f, 0.06f, 1.0f));
                    }
                }
            }

            // 2. Add static green glow light to interior
            CreateGlowLight("NuclearGlowCenter", Vector3.zero, glowRange, glowIntensity);
        }

        /// <summary>
        /// Parents the light without keeping world position, so localPos is relative to the part.
        /// The light then moves with the part and is destroyed with it.
        /// </summary>
        private void CreateGlowLight(string lightName, Vector3 localPos, float range, float intensity)
        {
            GameObject lightObj = new GameObject(lightName);
            lightObj.transform.SetParent(part.transform, false);
            lightObj.transform.localPosition = localPos;

            Light glowComp = lightObj.AddComponent<Light>();
            glowComp.type = LightType.Point;
            glowComp.color = new Color(0.1f, 1.0f, 0.1f, 1.0f);
            glowComp.range = range;
            glowComp.intensity = intensity;
            glowComp.renderMode = LightRenderMode.ForcePixel;
        }

        /// <summary>
        /// Polls the decoupler on each physics step. StartCoroutine runs ExplosionSequence up to
        /// its first yield at once, so isCountingDown is already true on the next step and the
        /// countdown is not started twice.
        /// </summary>
        public void FixedUpdate()
        {
            if (HighLogic.LoadedSceneIsFlight && !isCountingDown && !hasDetonated)
            {
                if (stockDecoupler != null && stockDecoupler.isDecoupled)
                {
                    StartCoroutine(ExplosionSequence());
                }
            }
        }

        /// <summary>
        /// Death of this part detonates immediately and skips part.explode(), since the part is
        /// already being removed.
        /// </summary>
        public void OnPartDieTrigger(Part p)
        {
            if (p == this.part)
            {
                DetonatePayload(false);
            }
        }

        private System.Collections.IEnumerator ExplosionSequence()
        {
            // Repeats the caller's guard because FixedUpdate, SelfDestruct and the action can each
            // start this coroutine.
            if (isCountingDown || hasDetonated)
            {
                yield break;
            }

            isCountingDown = true;

            ScreenMessages.PostScreenMessage("DEMOLITION CHARGE ARMED: " + explosionDelay.ToString() + "s", 4.0f, ScreenMessageStyle.UPPER_CENTER);

            yield return new WaitForSeconds(explosionDelay);

            // Passes true so that the part itself explodes after the payload objects are spawned.
            DetonatePayload(true);
        }

        private void DetonatePayload(bool triggerStructuralExplosion)
        {
            if (hasDetonated)
            {
                return;
            }
            hasDetonated = true;

            // All effects are separate scene objects placed at this position, so they outlive the
            // part's own explosion.
            Vector3 epicenter = part.transform.position;

            // 1. Initial cinematic Cherenkov / physical flash of light
            if (flashIntensity > 0f && flashRange > 0f)
            {
                // The flash is not parented to the part; it is destroyed 0.05 s later.
                GameObject flashObj = new GameObject("CherenkovFlash");
                flashObj.transform.position = epicenter;
                Light flashLight = flashObj.AddComponent<Light>();
                flashLight.type = LightType.Point;
                flashLight.color = isGreenVisuals ? new Color(0.1f, 1.0f, 0.1f, 1.0f) : new Color(1.0f, 0.9f, 0.7f, 1.0f);
                flashLight.range = flashRange;
                flashLight.intensity = flashIntensity;
                flashLight.renderMode = LightRenderMode.ForcePixel;
                Destroy(flashObj, 0.05f);
            }

            // 2. Create and initialize the radial blast wave manager
            GameObject waveObj = new GameObject("BlastWaveManager");
            // The manager runs the wave from Initialize and destroys its own object when done.
            waveObj.transform.position = epicenter;
            BlastWaveManager waveMgr = waveObj.AddComponent<BlastWaveManager>();
            waveMgr.Initialize(epicenter, maxDamageRadius, centerDamage, blastWaveSpeed);

            // 3. Spawn purely geometric blast sphere
            try
            {
                // The primitive comes with a collider, which ExplosionVisualizer removes in Start.
                // The try block swallows any failure here, so the shrapnel and structural steps
                // still run.
                GameObject visualizer = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                if (visualizer != null)
                {
                    visualizer.transform.position = epicenter;
                    ExplosionVisualizer vis = visualizer.AddComponent<ExplosionVisualizer>();
                    vis.maxScale = this.explosionVisualScale;
                    vis.duration = 0.7f;
                    vis.isGreen = this.isGreenVisuals;
                }
            }
            catch (System.Exception) { }

            // 4. Spawn physical ballistic shrapnel debris with mass and collision
            GameObject shrapnelObj = new GameObject("ShrapnelManager");
            shrapnelObj.transform.position = epicenter;
            ShrapnelSpawner spawner = shrapnelObj.AddComponent<ShrapnelSpawner>();

            // The shrapnel material is a new copy of the first renderer's material, so tinting
            // fragments does not change the part. Without a renderer, a shader found by name is
            // used.
            Material shrapnelMat = null;
            Renderer pRenderer = part.GetComponentInChildren<Renderer>();
            if (pRenderer != null && pRenderer.material != null)
            {
                shrapnelMat = new Material(pRenderer.material);
            }
            else
            {
                shrapnelMat = new Material(Shader.Find("KSP/Bumped Specular") ?? Shader.Find("Diffuse"));
            }

            spawner.Initialize(Mathf.RoundToInt(shrapnelCount), shrapnelMass, shrapnelDrag, shrapnelSpeed, shrapnelMat, isGreenVisuals);

            // 5. Break the physical structure
            if (triggerStructuralExplosion)
            {
                // For example, explosionVisualScale 20 sets explosionPotential to 2 just before
                // the part explodes.
                part.explosionPotential = this.explosionVisualScale / 10f;
                part.explode();
            }
        }

        /// <summary>
        /// Removes the part-death handler so it is not called after this module is gone.
        /// </summary>
        void OnDestroy()
        {
            GameEvents.onPartDie.Remove(OnPartDieTrigger);
        }
    }

    /// <summary>
    /// Heats the parts inside maxRadius with linear falloff, timing each hit by distance divided by
    /// waveSpeed, then destroys its own object.
    /// </summary>
    public class BlastWaveManager : MonoBehaviour
    {
        private Vector3 epicenter;
        private float maxRadius;
        private float centerDamage;
        private float waveSpeed;

        public void Initialize(Vector3 epicenter, float maxRadius, float centerDamage, float waveSpeed)
        {
            this.epicenter = epicenter;
            this.maxRadius = maxRadius;
            this.centerDamage = centerDamage;
            this.waveSpeed = waveSpeed;

            StartCoroutine(PropagateWave());
        }

        private struct BlastTarget
        {
            public Part part;
            public float distance;
            public float damage;
        }

        private System.Collections.IEnumerator PropagateWave()
        {
            Collider[] colliders = Physics.OverlapSphere(epicenter, maxRadius);
            List<BlastTarget> targets = new List<BlastTarget>();
            HashSet<Part> uniqueParts = new HashSet<Part>();

            foreach (Collider c in colliders)
            {
                try
                {
                    if (c == null || c.transform == null) continue;
                    Part p = c.GetComponentInParent<Part>();
                    // Each part counts once, at the distance of the first of its colliders
                    // returned. The distance is measured to the collider's transform position.
                    if (p != null && !uniqueParts.Contains(p))
                    {
                        uniqueParts.Add(p);
                        float dist = Vector3.Distance(epicenter, c.transform.position);
                        // Example: radius 20 and distance 5 give a factor of 0.75, so with
                        // centerDamage 12000 the part gets 9000.
                        float damageFactor = Mathf.Clamp01(1.0f - (dist / maxRadius));
                        // A part exactly at the radius or beyond gets a factor of 0 and is left
                        // out.
                        if (damageFactor > 0f)
                        {
                            targets.Add(new BlastTarget
                            {
                                part = p,
                                distance = dist,
                                damage = centerDamage * damageFactor
                            });
                        }
                    }
                }
                catch (System.Exception) { }
            }

            // Sorting nearest first makes each wait the gap from the previous target, so waits are
            // never negative.
            targets.Sort((a, b) => a.distance.CompareTo(b.distance));

            float currentTime = 0f;
            foreach (BlastTarget t in targets)
            {
                // Example: with speed 100, targets at 10 and 30 wait 0.1 s and then 0.2 s more.
                // Targets at equal distance are heated in the same frame.
                float targetTime = t.distance / waveSpeed;
                float waitTime = targetTime - currentTime;
                if (waitTime > 0f)
                {
                    yield return new WaitForSeconds(waitTime);
                    currentTime += waitTime;
                }

                // A part may be destroyed during the wait; this check skips it.
                if (t.part != null)
                {
                    try
                    {
                        // The same value is added directly as temperature and again as thermal
                        // flux.
                        t.part.temperature += t.damage;
                        t.part.AddThermalFlux(t.damage);
                    }
                    catch (System.Exception) { }
                }
            }

            Destroy(gameObject);
        }
    }
}
