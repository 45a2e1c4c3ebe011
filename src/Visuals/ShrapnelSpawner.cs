/*
 * ShrapnelSpawner waits briefly, then creates count small cubes. Each gets a rigidbody with a
 * random outward velocity, a trail and a ShrapnelDetonator. It then disables collisions among the
 * cubes and destroys itself. Each detonator adds local gravity on every physics step. On its first
 * hit with a part or an intact building it deals damage and removes itself; an unhit fragment
 * expires after a random lifespan. TriggerDestruction hides and freezes a fragment at once,
 * detaches its trail to fade on its own, and destroys the fragment 0.1 s later.
 */
using UnityEngine;
using System.Collections.Generic;

namespace ExplosiveDecoupler
{
    public class ShrapnelSpawner : MonoBehaviour
    {
        private int count;
        private float mass;
        private float drag;
        private float speed;
        private Material mat;
        private bool isGreen;

        /// <summary>
        /// Stores the settings and starts spawning. It must be called right after AddComponent,
        /// since nothing spawns until then.
        /// </summary>
        public void Initialize(int count, float mass, float drag, float speed, Material mat, bool isGreen)
        {
            this.count = count;
            this.mass = mass;
            this.drag = drag;
            this.speed = speed;
            this.mat = mat;
            this.isGreen = isGreen;

            StartCoroutine(SpawnSequence());
        }

        private System.Collections.IEnumerator SpawnSequence()
        {
            // Fragments appear 0.2 s after detonation, which is after DetonatePayload has already
            // called part.explode().
            yield return new WaitForSeconds(0.2f);

            List<Collider> spawnedColliders = new List<Collider>();

            // Each fragment is built inside its own try block, so one failure skips only that
            // fragment.
            for (int i = 0; i < count; i++)
            {
                try
                {
                    GameObject shrapnel = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    if (shrapnel == null) continue;

                    shrapnel.name = "Shrapnel";
                    // A jitter of up to 0.1 units keeps the fragments from starting at exactly the
                    // same point.
                    shrapnel.transform.position = transform.position + (Random.insideUnitSphere * 0.1f);
                    shrapnel.transform.localScale = Vector3.one * 0.06f;

                    Renderer r = shrapnel.GetComponent<Renderer>();
                    if (r != null && mat != null)
                    {
                        r.material = mat;
                        r.material.color = new Color(0.2f, 0.2f, 0.2f, 1.0f);
                    }

                    Collider c = shrapnel.GetComponent<Collider>();
                    if (c != null)
                    {
                        spawnedColliders.Add(c);
                    }

                    Rigidbody rb = shrapnel.AddComponent<Rigidbody>();
                    if (rb != null)
                    {
                        // For example, a shrapnelMass of 5 gives a rigidbody mass of 0.005.
                        rb.mass = this.mass / 1000f;
                        rb.drag = this.drag;
                        // Continuous dynamic detection stops small, fast cubes from passing
                        // through thin colliders between physics steps.
                        rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;

                        Vector3 randomDir = Random.onUnitSphere;
                        float randomSpeed = Random.Range(this.speed * 0.8f, this.speed * 1.1f);
                        rb.velocity = randomDir * randomSpeed;
                        rb.angularVelocity = Random.insideUnitSphere * 30f;
                    }

                    // The trail sits on a child object so that TriggerDestruction can detach it
                    // and let it fade after the fragment is gone.
                    GameObject trailObj = new GameObject("ShrapnelTrail");
                    trailObj.transform.SetParent(shrapnel.transform, false);
                    trailObj.transform.localPosition = Vector3.zero;

                    TrailRenderer tr = trailObj.AddComponent<TrailRenderer>();
                    if (tr != null)
                    {
                        tr.time = 0.5f;
                        tr.startWidth = 0.5f;
                        tr.endWidth = 0f;

                        if (isGreen)
                        {
                            tr.startColor = new Color(0.1f, 1.0f, 0.1f, 1.0f);
                            tr.endColor = new Color(0.0f, 0.4f, 0.0f, 0.0f);
                        }
                        else
                        {
                            tr.startColor = new Color(1.0f, 1.0f, 0.2f, 1.0f);
                            tr.endColor = new Color(1.0f, 0.3f, 0.0f, 0.0f);
                        }

                        Shader trailShader = Shader.Find("KSP/Particles/Additive");
                        if (trailShader != null)
                        {
                            tr.material = new Material(trailShader);
                        }
                    }

                    ShrapnelDetonator det = shrapnel.AddComponent<ShrapnelDetonator>();
                    // Lifespans vary between 17 and 23 s, so unhit fragments do not all vanish at
                    // once.
                    det.lifespan = Random.Range(17.0f, 23.0f);
                    det.trailObj = trailObj;
                }
                catch (System.Exception) { }
            }

            // Ignore physical collisions between all spawned shrapnel parts
            for (int i = 0; i < spawnedColliders.Count; i++)
            {
                // Visits each pair once, which is n(n-1)/2 calls; 40 fragments make 780.
                for (int j = i + 1; j < spawnedColliders.Count; j++)
                {
                    if (spawnedColliders[i] != null && spawnedColliders[j] != null)
                    {
                        Physics.IgnoreCollision(spawnedColliders[i], spawnedColliders[j], true);
                    }
                }
            }

            // Only the spawner object goes away; each fragment lives on under its own detonator.
            Destroy(gameObject);
        }
    }

    public class ShrapnelDetonator : MonoBehaviour
    {
        /// <summary>
        /// Set by the spawner to a random value; the fragment is destroyed after this many seconds
        /// of physics time.
        /// </summary>
        public float lifespan = 20.0f;
        public GameObject trailObj;

        private Rigidbody rb;
        /// <summary>
        /// Guards TriggerDestruction and collision handling, since collision callbacks still arrive
        /// after this component is disabled.
        /// </summary>
        private bool isDestroyed = false;
        private float age = 0f;

        void Start()
        {
            rb = GetComponent<Rigidbody>();
        }

        void FixedUpdate()
        {
            try
            {
                // rb is null until Start has run.
                if (isDestroyed || this == null || gameObject == null || rb == null)
                {
                    return;
                }

                age += Time.fixedDeltaTime;
                if (age >= lifespan)
                {
                    TriggerDestruction();
                    return;
                }

                // Adds the local gravitational acceleration from FlightGlobals at the fragment's
                // position. Since it is an acceleration, it does not depend on mass.
                Vector3 gravity = FlightGlobals.getGeeForceAtPosition(transform.position);
                rb.AddForce(gravity, ForceMode.Acceleration);
            }
            catch (System.Exception)
            {
                // Any exception marks the fragment destroyed, which stops later steps and
                // collision handling.
                isDestroyed = true;
            }
        }

        void OnCollisionEnter(Collision collision)
        {
            if (isDestroyed || collision == null) return;

            float v;
            Part p = null;
            DestructibleBuilding db = null;

            try
            {
                GameObject hitObj = collision.gameObject;
                if (hitObj == null) return;

                v = collision.relativeVelocity.magnitude;
                p = hitObj.GetComponentInParent<Part>();
                if (p == null)
                {
                    db = hitObj.GetComponentInParent<DestructibleBuilding>();
                }
            }
            catch (System.Exception)
            {
                return;
            }

            // Hits on terrain, other objects or damaged buildings do not use up the fragment, and
            // it keeps flying.
            if (p == null && (db == null || !db.IsIntact))
            {
                return;
            }

            if (rb == null) return;

            // Example: mass 0.005 at 150 m/s gives 0.5 × 0.005 × 22500 = 56.25.
            float kineticEnergy = (0.5f * rb.mass * v * v);
            bool destroyed = false;

            if (p != null)
            {
                // The part explodes only above ten times its crash tolerance. With a tolerance of
                // 6 the limit is 60, so 56.25 leaves the part intact. The fragment is removed
                // either way.
                if (kineticEnergy > p.crashTolerance * 10f)
                {
                    p.explode();
                }
                destroyed = true;
            }
            else if (db != null)
            {
                // A building takes 2% of the kinetic energy, so 56.25 gives 1.125 damage.
                float damage = kineticEnergy * 0.02f;
                db.AddDamage(damage);
                destroyed = true;
            }

            if (destroyed)
            {
                TriggerDestruction();
            }
        }

        private void TriggerDestruction()
        {
            if (isDestroyed) return;
            isDestroyed = true;
            // Disabling the component stops FixedUpdate, so the lifespan cannot trigger this a
            // second time.
            enabled = false;

            try
            {
                if (rb != null)
                {
                    // Detection is switched to discrete before the body turns kinematic, because
                    // continuous dynamic detection is not supported on kinematic bodies.
                    rb.collisionDetectionMode = CollisionDetectionMode.Discrete;
                    rb.isKinematic = true;
                }

                Collider c = GetComponent<Collider>();
                if (c != null) c.enabled = false;

                Renderer r = GetComponent<Renderer>();
                if (r != null) r.enabled = false;

                if (trailObj != null)
                {
                    // Unparenting keeps the trail alive after the fragment is destroyed. It stops
                    // emitting and is destroyed once its 0.5 s fade has passed.
                    trailObj.transform.parent = null;
                    TrailRenderer tr = trailObj.GetComponent<TrailRenderer>();
                    if (tr != null)
                    {
                        tr.emitting = false;
                        Destroy(trailObj, tr.time);
                    }
                    else
                    {
                        Destroy(trailObj, 1.0f);
                    }
                }
            }
            catch (System.Exception) { }

            // The object is already hidden and frozen, so the 0.1 s delay is not visible.
            Destroy(gameObject, 0.1f);
        }
    }
}
