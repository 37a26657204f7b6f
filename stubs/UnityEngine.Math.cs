// Stand-in for the Unity engine's math types: Mathf, vectors, rotations and animation curves.
using System;

namespace UnityEngine
{
    public static class Mathf
    {
        public static int Max(int a, int b)
        {
            return Math.Max(a, b);
        }

        public static float Max(float a, float b)
        {
            return Math.Max(a, b);
        }

        public static int Min(int a, int b)
        {
            return Math.Min(a, b);
        }

        public static float Min(float a, float b)
        {
            return Math.Min(a, b);
        }

        public static int Clamp(int value, int min, int max)
        {
            return value < min ? min : (value > max ? max : value);
        }

        public static int CeilToInt(float f)
        {
            return (int)Math.Ceiling(f);
        }

        // Halves round to the even neighbour, as Unity's does.
        public static int RoundToInt(float f)
        {
            return (int)Math.Round(f);
        }
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static float Distance(Vector2 a, Vector2 b)
        {
            float dx = a.x - b.x;
            float dy = a.y - b.y;
            return (float)Math.Sqrt(dx * dx + dy * dy);
        }
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero
        {
            get { return new Vector3(0f, 0f, 0f); }
        }

        public float sqrMagnitude
        {
            get { return x * x + y * y + z * z; }
        }

        public static float Distance(Vector3 a, Vector3 b)
        {
            return (float)Math.Sqrt((a - b).sqrMagnitude);
        }

        public static Vector3 operator +(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        }

        public static Vector3 operator -(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        }
    }

    // Holds the Euler angles it was made from; nothing here turns vectors.
    public struct Quaternion
    {
        public Vector3 eulerAngles;

        public static Quaternion identity
        {
            get { return new Quaternion(); }
        }

        public static Quaternion Euler(Vector3 euler)
        {
            Quaternion rotation = new Quaternion();
            rotation.eulerAngles = euler;
            return rotation;
        }
    }

    public enum WrapMode
    {
        Default = 0,
        Once = 1,
        Clamp = 1,
        Loop = 2,
        PingPong = 4,
        ClampForever = 8
    }

    public struct Keyframe
    {
        public float time;
        public float value;

        public Keyframe(float time, float value)
        {
            this.time = time;
            this.value = value;
        }
    }

    // Evaluates straight lines between keys; tangents are not modelled.
    public class AnimationCurve
    {
        private Keyframe[] curveKeys;
        public WrapMode preWrapMode = WrapMode.ClampForever;
        public WrapMode postWrapMode = WrapMode.ClampForever;

        public AnimationCurve(params Keyframe[] keys)
        {
            curveKeys = keys == null ? new Keyframe[0] : (Keyframe[])keys.Clone();
            Array.Sort(curveKeys, (a, b) => a.time.CompareTo(b.time));
        }

        public Keyframe[] keys
        {
            get { return (Keyframe[])curveKeys.Clone(); }
        }

        public float Evaluate(float time)
        {
            if (curveKeys.Length == 0)
            {
                return 0f;
            }
            float first = curveKeys[0].time;
            float last = curveKeys[curveKeys.Length - 1].time;
            float span = last - first;
            WrapMode wrap = time < first ? preWrapMode : (time > last ? postWrapMode : WrapMode.Clamp);
            if (span > 0f && wrap == WrapMode.Loop)
            {
                time = first + (float)(((time - first) % span + span) % span);
            }
            else if (span > 0f && wrap == WrapMode.PingPong)
            {
                float t = (float)(((time - first) % (2 * span) + 2 * span) % (2 * span));
                time = first + (t > span ? 2 * span - t : t);
            }
            if (time <= first)
            {
                return curveKeys[0].value;
            }
            for (int i = 1; i < curveKeys.Length; i++)
            {
                if (time <= curveKeys[i].time)
                {
                    Keyframe a = curveKeys[i - 1];
                    Keyframe b = curveKeys[i];
                    return a.value + (b.value - a.value) * (time - a.time) / (b.time - a.time);
                }
            }
            return curveKeys[curveKeys.Length - 1].value;
        }
    }
}
