// Stand-in for the Unity player: loads a scene as the player would from its file (objects deserialized inactive,
// then activated), then calls the game's [RuntimeInitializeOnLoadMethod(AfterSceneLoad)] methods.
using System;
using System.Reflection;
using DecipheringMaster.View;
using UnityEngine;

namespace UnityPlayer
{
    public static class Scenes
    {
        /// <summary>The game scene: one object with the components GameInstaller finds but never creates.</summary>
        public static void LoadGame()
        {
            Load("Game", null, typeof(GameInstaller), typeof(BoardView), typeof(FullscreenBackgroundView));
        }

        /// <summary>The menu scene: a FullscreenBackgroundView whose serialized usage is MainMenu.</summary>
        public static void LoadMenu()
        {
            Load("MainMenu", root =>
            {
                var view = root.GetComponent<FullscreenBackgroundView>();
                var usage = typeof(FullscreenBackgroundView).GetField("_usage", BindingFlags.Instance | BindingFlags.NonPublic);
                usage.SetValue(view, Enum.Parse(usage.FieldType, "MainMenu"));
            }, typeof(FullscreenBackgroundView));
        }

        private static void Load(string name, Action<GameObject> deserialize, params Type[] components)
        {
            var root = new GameObject(name);
            root.SetActive(false);
            foreach (var component in components)
            {
                root.AddComponent(component);
            }

            deserialize?.Invoke(root);
            root.SetActive(true);
            RunAfterSceneLoadMethods();
        }

        private static void RunAfterSceneLoadMethods()
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (!ReferencesUnityEngine(assembly))
                {
                    continue;
                }

                foreach (var type in assembly.GetTypes())
                {
                    foreach (var method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (method.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>() == null)
                        {
                            continue;
                        }

                        try
                        {
                            method.Invoke(null, null);
                        }
                        catch (TargetInvocationException exception)
                        {
                            Console.WriteLine("[Exception] " + exception.InnerException);
                        }
                    }
                }
            }
        }

        private static bool ReferencesUnityEngine(Assembly assembly)
        {
            foreach (var reference in assembly.GetReferencedAssemblies())
            {
                if (reference.Name == "UnityEngine")
                {
                    return true;
                }
            }

            return false;
        }
    }
}
