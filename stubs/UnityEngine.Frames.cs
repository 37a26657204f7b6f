// Stand-in for the Unity engine's player loop: frames, coroutines, simulated time, random numbers and scene loads.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    // The stand-in's own: the host advances the game through Step and Run. No real time passes.
    public static class Engine
    {
        internal static readonly List<GameObject> SceneObjects = new List<GameObject>();
        internal static readonly List<Object> PendingDestroy = new List<Object>();
        private static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        private static readonly Dictionary<string, MethodInfo> Methods = new Dictionary<string, MethodInfo>();
        internal static int Frame;
        internal static double Now;
        internal static double LevelLoadedAt;

        public static void Step()
        {
            // What the host destroyed between steps belongs to the frame before this one.
            FlushDestroyed();
            Frame++;
            Now += Time.deltaTime;
            List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
            for (int i = 0; i < SceneObjects.Count; i++)
            {
                foreach (Component component in SceneObjects[i].components)
                {
                    if (component is MonoBehaviour)
                    {
                        behaviours.Add((MonoBehaviour)component);
                    }
                }
            }
            foreach (MonoBehaviour behaviour in behaviours)
            {
                if (!behaviour.started && behaviour != null)
                {
                    behaviour.started = true;
                    Call(behaviour, "Start");
                }
            }
            foreach (MonoBehaviour behaviour in behaviours)
            {
                if (behaviour != null)
                {
                    Call(behaviour, "Update");
                }
            }
            foreach (Coroutine coroutine in Coroutines.ToArray())
            {
                if (coroutine.lastFrame < Frame && coroutine.Ready())
                {
                    Advance(coroutine);
                }
            }
            Coroutines.RemoveAll(c => c.done);
            FlushDestroyed();
        }

        private static void FlushDestroyed()
        {
            while (PendingDestroy.Count > 0)
            {
                Object target = PendingDestroy[0];
                PendingDestroy.RemoveAt(0);
                DestroyNow(target);
            }
        }

        public static void Run(float seconds)
        {
            double end = Now + seconds;
            while (Now + Time.deltaTime / 2 < end)
            {
                Step();
            }
        }

        internal static void Call(MonoBehaviour behaviour, string method)
        {
            string key = behaviour.GetType().FullName + "." + method;
            MethodInfo info;
            if (!Methods.TryGetValue(key, out info))
            {
                for (Type type = behaviour.GetType(); type != null && info == null; type = type.BaseType)
                {
                    info = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                Methods[key] = info;
            }
            if (info != null)
            {
                // A Start declared as IEnumerator is only created by this call, so its body never
                // runs, while Unity would run it as a coroutine.
                info.Invoke(behaviour, null);
            }
        }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(owner, routine);
            Coroutines.Add(coroutine);
            // As in Unity, the first step runs at once.
            Advance(coroutine);
            return coroutine;
        }

        private static void Advance(Coroutine coroutine)
        {
            coroutine.lastFrame = Frame;
            if (coroutine.owner == null || !coroutine.routine.MoveNext())
            {
                coroutine.done = true;
                return;
            }
            object current = coroutine.routine.Current;
            coroutine.waitFor = current as Coroutine;
            coroutine.resumeAt = current is WaitForSeconds ? Now + ((WaitForSeconds)current).seconds : 0;
            if (current is IEnumerator)
            {
                coroutine.waitFor = Start(coroutine.owner, (IEnumerator)current);
            }
        }

        internal static void DestroyNow(Object target)
        {
            if (Object.IsNull(target))
            {
                return;
            }
            GameObject gameObject = target as GameObject;
            // A Transform is still marked destroyed below, though it stays in its GameObject's
            // components, while Unity refuses to destroy a Transform.
            if (target is Component && !(target is Transform))
            {
                ((Component)target).gameObject.components.Remove((Component)target);
            }
            if (gameObject != null)
            {
                while (gameObject.transform.childCount > 0)
                {
                    DestroyNow(gameObject.transform.GetChild(gameObject.transform.childCount - 1).gameObject);
                }
                gameObject.transform.parent = null;
                SceneObjects.Remove(gameObject);
                foreach (Component component in gameObject.components)
                {
                    component.destroyed = true;
                    Object.Live.Remove(component);
                }
            }
            target.destroyed = true;
            Object.Live.Remove(target);
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator routine;
        internal Coroutine waitFor;
        internal double resumeAt;
        internal int lastFrame;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            this.routine = routine;
        }

        internal bool Ready()
        {
            return (waitFor == null || waitFor.done) && Engine.Now + 1e-9 >= resumeAt;
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public static class Time
    {
        // A power of two, so simulated time adds up without rounding drift.
        public static float deltaTime
        {
            // The value is fixed, unlike Unity's deltaTime, which is the measured length of the
            // last frame.
            get { return 1f / 32f; }
        }

        public static float timeSinceLevelLoad
        {
            get { return (float)(Engine.Now - Engine.LevelLoadedAt); }
        }
    }

    public static class Random
    {
        private static System.Random generator = new System.Random();

        public static void InitState(int seed)
        {
            // The same seed gives a different sequence than in Unity, because the numbers come
            // from System.Random.
            generator = new System.Random(seed);
        }

        public static int Range(int minInclusive, int maxExclusive)
        {
            return maxExclusive <= minInclusive ? minInclusive : generator.Next(minInclusive, maxExclusive);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single,
        Additive
    }

    public struct Scene
    {
        public string name;
    }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static void LoadScene(string sceneName)
        {
            // The load happens at once, unlike Unity, whose LoadScene finishes in the next frame.
            // Nothing of the named scene is loaded; only root objects not kept on load are
            // destroyed, with their children.
            foreach (GameObject root in Engine.SceneObjects.ToArray())
            {
                if (root != null && root.transform.parent == null && !root.keptOnLoad)
                {
                    Engine.DestroyNow(root);
                }
            }
            Engine.LevelLoadedAt = Engine.Now;
            Scene scene = new Scene();
            scene.name = sceneName;
            if (sceneLoaded != null)
            {
                sceneLoaded(scene, LoadSceneMode.Single);
            }
        }
    }
}
