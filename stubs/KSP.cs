// A stand-in for KSP's API (Assembly-CSharp), not the game's code: just the members that the
// plug-in calls, and PartBuilder, which builds a part from a part config as the game does.
using System.Collections.Generic;
using UnityEngine;

public class KSPField : System.Attribute
{
    public bool isPersistant;
    public bool guiActive;
    public bool guiActiveEditor;
    public string guiName;
}

public class UI_FloatRange : System.Attribute
{
    public float minValue;
    public float maxValue;
    public float stepIncrement;
    public UI_Scene scene;
}

public enum UI_Scene { All }

public class KSPEvent : System.Attribute
{
    public bool guiActive;
    public string guiName;
    public bool active;
}

public class KSPAction : System.Attribute
{
    public string guiName;

    public KSPAction(string guiName)
    {
        this.guiName = guiName;
    }
}

public class KSPActionParam
{
}

public enum StartState { Editor, Flying }

public static class HighLogic
{
    /// <summary>
    /// This is a settable field here. In KSP it is a read-only value derived from the loaded scene.
    /// </summary>
    public static bool LoadedSceneIsFlight = false;
}

public class PartModule : MonoBehaviour
{
    public Part part
    {
        get { return GetComponent<Part>(); }
    }

    public virtual void OnStart(StartState state)
    {
    }

    public virtual string GetModuleDisplayName()
    {
        return GetType().Name;
    }

    public virtual string GetInfo()
    {
        return string.Empty;
    }
}

public class ModuleDecouple : PartModule
{
    public bool isDecoupled = false;
}

public class ModuleGenerator : PartModule
{
    [KSPField]
    public bool isAlwaysActive = false;

    public override string GetInfo()
    {
        return isAlwaysActive ? "Always active" : "Activate to start";
    }
}

public class Part : MonoBehaviour
{
    public float explosionPotential = 0.5f;
    public double temperature = 300.0;
    public float crashTolerance = 9f;
    public double thermalFlux = 0.0;

    void Start()
    {
        foreach (PartModule module in GetComponentsInChildren<PartModule>())
        {
            if (module.part == this)
            {
                module.OnStart(HighLogic.LoadedSceneIsFlight ? StartState.Flying : StartState.Editor);
            }
        }
    }

    public void AddThermalFlux(double kilowatts)
    {
        thermalFlux += kilowatts;
    }

    public T FindModuleImplementing<T>() where T : class
    {
        return GetComponent<T>();
    }

    public void explode()
    {
        GameEvents.onPartDie.Fire(this);
        Destroy(gameObject);
    }
}

public static class PartBuilder
{
    public static Part Build(string name, Vector3 position, params System.Type[] modules)
    {
        GameObject partObject = new GameObject(name);
        partObject.transform.position = position;
        Part part = partObject.AddComponent<Part>();
        MeshRenderer model = partObject.AddComponent<MeshRenderer>();
        model.material = new Material(Shader.Find("KSP/Bumped Specular"));
        model.material.SetTexture("_MainTex", new Texture());
        model.material.color = new Color(1f, 1f, 1f, 1f);
        partObject.AddComponent<Collider>();
        foreach (System.Type module in modules)
        {
            partObject.AddComponent(module);
        }
        return part;
    }
}

public class EventData<T>
{
    private List<System.Action<T>> handlers = new List<System.Action<T>>();

    public void Add(System.Action<T> handler)
    {
        handlers.Add(handler);
    }

    public void Remove(System.Action<T> handler)
    {
        handlers.Remove(handler);
    }

    public void Fire(T data)
    {
        foreach (System.Action<T> handler in handlers.ToArray())
        {
            handler(data);
        }
    }
}

public static class GameEvents
{
    public static EventData<Part> onPartDie = new EventData<Part>();
}

public enum ScreenMessageStyle { UPPER_CENTER }

public static class ScreenMessages
{
    public static List<string> messages = new List<string>();

    /// <summary>
    /// This stub prints the message and keeps it in messages, ignoring duration and style. In KSP
    /// the message shows on screen for the given time.
    /// </summary>
    public static void PostScreenMessage(string message, float duration, ScreenMessageStyle style)
    {
        System.Console.WriteLine("[screen] " + message);
        messages.Add(message);
    }
}

public static class FlightGlobals
{
    /// <summary>
    /// This stub gives a fixed 9.81 m/s² downwards for any position. In KSP the value depends on
    /// the position and the nearby body.
    /// </summary>
    public static Vector3 getGeeForceAtPosition(Vector3 position)
    {
        return new Vector3(0f, -9.81f, 0f);
    }
}

public class DestructibleBuilding : MonoBehaviour
{
    public bool IsIntact = true;
    public float damage = 0f;

    public void AddDamage(float amount)
    {
        damage += amount;
    }
}
