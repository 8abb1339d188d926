// Stand-in for Unity's Debug, Mathf, Random, JsonUtility and UnityEngine.UI, not Unity: only what the game's code calls.
using System;
using Newtonsoft.Json;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }
    }

    public static class Mathf
    {
        public const float Infinity = float.PositiveInfinity;
    }

    public static class Random
    {
        static readonly System.Random random = new System.Random();

        /// max is left out, as in Unity
        public static int Range(int min, int max)
        {
            return random.Next(min, max);
        }
    }

    public static class JsonUtility
    {
        /// fills the public fields; text that isn't JSON throws ArgumentException, as in Unity
        public static T FromJson<T>(string json)
        {
            try
            {
                return JsonConvert.DeserializeObject<T>(json);
            }
            catch(JsonException e)
            {
                throw new ArgumentException(e.Message, e);
            }
        }
    }
}

namespace UnityEngine.UI
{
    public class Text
    {
    }
}
