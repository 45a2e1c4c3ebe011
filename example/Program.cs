/*
 * Runs the explosive module outside the game. It first prints the editor info of a part that has a
 * charge and a radiation module. It then switches to flight, arms a charge by click, action group
 * or staging, and steps the frames one by one, reporting each distinct effect once.
 * HighLogic.LoadedSceneIsFlight is static state, and Part.Start reads it on the first frame after
 * a part is built. Engine.Run advances Time.time, which both the event loop and Say read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ExplosiveDecoupler
{
    // Plays KSP's part: shows the part info, builds the parts, passes on what the player does and runs the frames.
    public class Program
    {
        public static void Main(string[] args)
        {
            // The first argument picks how the charge is set off. "action" and "stage" have their
            // own branches, and anything else, including no argument, means a click. Run with only
            // "green", that word becomes the trigger too and falls to the click branch.
            string trigger = args.Length > 0 ? args[0] : "click";
            // The green flag may sit at any position in the arguments.
            bool green = args.Contains("green");

            HighLogic.LoadedSceneIsFlight = false;
            Part editorPart = PartBuilder.Build("editorPart", Vector3.zero, typeof(ModuleDelayedExplosion), typeof(ModuleRadiationTrickle));
            foreach (PartModule module in editorPart.GetComponentsInChildren<PartModule>())
            {
                // GetInfo text can hold blank-line breaks. Turning each double newline into a
                // space keeps one console line per module.
                Console.WriteLine("[editor] " + module.GetModuleDisplayName() + ": " + module.GetInfo().Replace("\n\n", " "));
            }
            // Destroy only queues the part, and it is removed during the next Engine.Run frame.
            UnityEngine.Object.Destroy(editorPart.gameObject);

            HighLogic.LoadedSceneIsFlight = true;
            Part charge = PartBuilder.Build("charge", Vector3.zero, typeof(ModuleDecouple), typeof(ModuleDelayedExplosion));
            ModuleDelayedExplosion explosive = charge.FindModuleImplementing<ModuleDelayedExplosion>();
            explosive.explosionDelay = 2f;
            explosive.maxDamageRadius = 20f;
            explosive.shrapnelCount = 12f;
            explosive.isGreenVisuals = green;
            // The charge sits at the origin, so these parts are 5, 12 and 30 m away. With the 20 m
            // radius set above, the probe lies beyond it.
            Part[] neighbours = new Part[] { PartBuilder.Build("tank at 5 m", new Vector3(5f, 0f, 0f)), PartBuilder.Build("engine at 12 m", new Vector3(0f, -12f, 0f)), PartBuilder.Build("probe at 30 m", new Vector3(0f, 30f, 0f)) };
            // Starting temperatures are recorded so that later frames can report each neighbour's
            // rise, and the last line can list the parts that never changed.
            Dictionary<Part, double> temperatures = neighbours.ToDictionary(p => p, p => p.temperature);
            // Half a second lets each part's Start reach OnStart and gives the green recolour time
            // to happen. The tests see it appear between 0.26 and 0.28 s.
            Engine.Run(0.5f);
            if (green)
            {
                Material model = charge.GetComponent<Renderer>().material;
                Say("charge recoloured: shader " + model.shader.name + ", colour " + model.color + ", emissive " + model.GetColor("_EmissiveColor"));
                Light glow = charge.GetComponentInChildren<Light>();
                Say("glow light " + glow.name + " on the charge: colour " + glow.color + ", range " + glow.range + ", intensity " + glow.intensity);
            }

            Say("player: " + trigger);
            if (trigger == "action")
            {
                explosive.TriggerSelfDestructAction(new KSPActionParam());
            }
            else if (trigger == "stage")
            {
                // Staging is modelled only by setting the decoupler's flag, with no call. The
                // tests show that the flag alone arms the countdown in flight.
                charge.FindModuleImplementing<ModuleDecouple>().isDecoupled = true;
            }
            else
            {
                explosive.SelfDestruct();
            }

            HashSet<string> seen = new HashSet<string>();
            // The end time is fixed once, three seconds past the explosion delay, so the blast and
            // what follows it fit in the window. Each pass is exactly one frame.
            for (float end = Time.time + explosive.explosionDelay + 3f; Time.time < end; )
            {
                Engine.Run(Time.fixedDeltaTime);
                List<string> events = new List<string>();
                // Effects are found by scanning the whole scene every frame rather than by
                // tracking objects. The flash light is picked out by its name.
                events.AddRange(UnityEngine.Object.FindObjectsOfType<Light>().Where(l => l.name == "CherenkovFlash").Select(l => "flash of light: colour " + l.color + ", range " + l.range + ", intensity " + l.intensity));
                events.AddRange(UnityEngine.Object.FindObjectsOfType<ExplosionVisualizer>().Select(v => "blast sphere, growing to " + v.maxScale + " m"));
                int shrapnel = UnityEngine.Object.FindObjectsOfType<ShrapnelDetonator>().Length;
                if (shrapnel > 0)
                {
                    events.Add(shrapnel + " shrapnel pieces fly");
                }
                // The Object == override counts a destroyed object as null, so this turns true
                // once the charge's part has been removed.
                if (charge == null)
                {
                    events.Add("the charge part is gone");
                }
                // The rise is printed rounded to whole degrees. A neighbour heated again yields a
                // new string and so a new line.
                events.AddRange(neighbours.Where(p => p.temperature != temperatures[p]).Select(p => p.name + " heated by " + (p.temperature - temperatures[p]).ToString("0")));
                // HashSet.Add returns false for a string already seen, so an effect that lasts
                // many frames is printed only once.
                foreach (string e in events.Where(seen.Add))
                {
                    Say(e);
                }
            }
            Say("not heated: " + string.Join(", ", neighbours.Where(p => p.temperature == temperatures[p]).Select(p => p.name)));
        }

        private static void Say(string text)
        {
            // Each line is stamped with the stub clock, which moves 0.02 s per frame.
            Console.WriteLine("[" + Time.time.ToString("0.00") + " s] " + text);
        }
    }
}
