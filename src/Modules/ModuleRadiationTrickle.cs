/*
 * A stock generator with its own display name, whose info text puts a fixed line before the base
 * generator's info.
 */
using UnityEngine;

namespace ExplosiveDecoupler
{
    public class ModuleRadiationTrickle : ModuleGenerator
    {
        public override string GetModuleDisplayName()
        {
            return "Generator";
        }

        public override string GetInfo()
        {
            return "Trickle-charges a small amount through radiation.\n\n" + base.GetInfo();
        }
    }
}
