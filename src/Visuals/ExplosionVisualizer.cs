/*
 * Animates the blast sphere. Start removes its collider and gives it an additive tinted material.
 * Each frame, Update grows it from zero to maxScale along a square-root curve and fades alpha from
 * 0.8 to 0, and the object destroys itself once duration has passed. The creator sets the public
 * fields right after AddComponent, before Start runs.
 */
using UnityEngine;

namespace ExplosiveDecoupler
{
    public class ExplosionVisualizer : MonoBehaviour
    {
        public float maxScale = 20f;
        public float duration = 0.7f;
        public bool isGreen = false;

        private float timer = 0f;
        private Material mat;

        void Start()
        {
            try
            {
                Collider c = GetComponent<Collider>();
                if (c != null) Destroy(c);

                Renderer r = GetComponent<Renderer>();
                // If anything here throws, such as a missing shader or renderer, the catch removes
                // the whole object.
                mat = new Material(Shader.Find("KSP/Particles/Additive"));

                Color startColor = isGreen
                    ? new Color(0.1f, 1.0f, 0.1f, 0.8f)
                    : new Color(1.0f, 0.4f, 0.1f, 0.8f);

                mat.SetColor("_TintColor", startColor);
                if (mat.HasProperty("_Color"))
                {
                    mat.color = startColor;
                }
                r.material = mat;
            }
            catch (System.Exception)
            {
                Destroy(gameObject);
            }
        }

        void Update()
        {
            timer += Time.deltaTime;
            float t = timer / duration;
            if (t >= 1.0f)
            {
                Destroy(gameObject);
                return;
            }

            // The square root makes growth fast early: at a quarter of the duration the sphere is
            // already at half of maxScale (10 for 20).
            transform.localScale = Vector3.Lerp(Vector3.zero, Vector3.one * maxScale, Mathf.Sqrt(t));

            Color c = isGreen
                ? new Color(0.1f, 1.0f, 0.1f, Mathf.Lerp(0.8f, 0f, t))
                : new Color(1.0f, 0.4f, 0.1f, Mathf.Lerp(0.8f, 0f, t));

            if (mat != null)
            {
                mat.SetColor("_TintColor", c);
                if (mat.HasProperty("_Color"))
                {
                    mat.color = c;
                }
            }
        }
    }
}
