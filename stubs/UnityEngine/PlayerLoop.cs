// Stand-in for the Unity engine: the player loop (Start, Update, coroutines, LateUpdate, OnGUI), Time and coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// The part of the engine that the player drives: one <see cref="RunFrame"/> a frame, the mouse as the device
    /// gives it, the texts on screen in the last frame, and <see cref="Quit"/> at the end.
    /// </summary>
    public static class Engine
    {
        private static readonly List<Component> Components = new List<Component>();
        private static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        private static readonly List<Action> NextFrameActions = new List<Action>();
        private static readonly List<Event> MouseEvents = new List<Event>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();
        private static List<string> _screenTexts = new List<string>();
        private static List<string> _drawnTexts = new List<string>();
        private static Vector2 _mousePosition;
        private static float _lastFrameTime = -1f;

        /// <summary>The texts put on screen in the last frame: IMGUI labels, then the text of active TMP objects.</summary>
        public static IReadOnlyList<string> ScreenTexts => _screenTexts;

        /// <summary>Queues a mouse event (GUI coordinates: origin top left) for the next frame's OnGUI.</summary>
        public static void QueueMouseEvent(EventType type, Vector2 position, int button, int clickCount)
        {
            MouseEvents.Add(new Event { type = type, mousePosition = position, button = button, clickCount = clickCount });
        }

        /// <summary>One pass of the player loop.</summary>
        public static void RunFrame()
        {
            var now = Time.realtimeSinceStartup;
            var delta = _lastFrameTime < 0f ? 0f : now - _lastFrameTime;
            _lastFrameTime = now;
            Time.Advance(delta, now);

            var actions = NextFrameActions.ToArray();
            NextFrameActions.Clear();
            foreach (var action in actions)
            {
                Guard(action);
            }

            RunStarts();
            foreach (var behaviour in LiveBehaviours())
            {
                if (behaviour.Started && behaviour.ActiveAndEnabled)
                {
                    Send(behaviour, "Update");
                }
            }

            RunCoroutines();
            foreach (var behaviour in LiveBehaviours())
            {
                if (behaviour.Started && behaviour.ActiveAndEnabled)
                {
                    Send(behaviour, "LateUpdate");
                }
            }

            RunGui();
        }

        /// <summary>What the player does on quitting: every object is destroyed and PlayerPrefs are written.</summary>
        public static void Quit()
        {
            foreach (var component in LiveComponents())
            {
                Object.Destroy(component.gameObject);
            }

            Coroutines.Clear();
            NextFrameActions.Clear();
            MouseEvents.Clear();
            PlayerPrefs.Save();
        }

        internal static void Register(Component component) => Components.Add(component);

        internal static void Unregister(Component component) => Components.Remove(component);

        internal static Component[] LiveComponents() => Components.ToArray();

        internal static void NextFrame(Action action) => NextFrameActions.Add(action);

        private static List<Behaviour> LiveBehaviours()
        {
            var behaviours = new List<Behaviour>();
            foreach (var component in Components)
            {
                if (component is Behaviour behaviour)
                {
                    behaviours.Add(behaviour);
                }
            }

            return behaviours;
        }

        private static void RunStarts()
        {
            bool started;
            do
            {
                started = false;
                foreach (var behaviour in LiveBehaviours())
                {
                    if (!behaviour.Started && behaviour.Awoken && behaviour.ActiveAndEnabled)
                    {
                        behaviour.Started = true;
                        started = true;
                        Send(behaviour, "Start");
                    }
                }
            }
            while (started);
        }

        private static void RunGui()
        {
            var guiBehaviours = new List<Behaviour>();
            foreach (var behaviour in LiveBehaviours())
            {
                if (behaviour.Started && behaviour.ActiveAndEnabled && FindMessage(behaviour.GetType(), "OnGUI") != null)
                {
                    guiBehaviours.Add(behaviour);
                }
            }

            var events = MouseEvents.ToArray();
            MouseEvents.Clear();
            foreach (var mouseEvent in events)
            {
                _mousePosition = mouseEvent.mousePosition;
                SendGui(guiBehaviours, mouseEvent);
            }

            _drawnTexts = new List<string>();
            SendGui(guiBehaviours, new Event { type = EventType.Repaint, mousePosition = _mousePosition });
            foreach (var component in Components)
            {
                if (component is TMPro.TextMeshProUGUI tmp && tmp.ActiveAndEnabled && !string.IsNullOrEmpty(tmp.text))
                {
                    _drawnTexts.Add(tmp.text);
                }
            }

            _screenTexts = _drawnTexts;
        }

        private static void SendGui(List<Behaviour> behaviours, Event guiEvent)
        {
            Event.current = guiEvent;
            foreach (var behaviour in behaviours)
            {
                if (behaviour.ActiveAndEnabled)
                {
                    GUI.BeginOnGui();
                    Send(behaviour, "OnGUI");
                }
            }

            Event.current = null;
        }

        /// <summary>GUI.Label during the repaint: a text put on screen (a repeat of the text just drawn is one text).</summary>
        internal static void RecordText(string text)
        {
            if (Event.current == null || Event.current.type != EventType.Repaint || string.IsNullOrEmpty(text))
            {
                return;
            }

            if (_drawnTexts.Count == 0 || _drawnTexts[_drawnTexts.Count - 1] != text)
            {
                _drawnTexts.Add(text);
            }
        }

        // ---------------- messages ----------------

        /// <summary>Calls a lifecycle method (Awake, Start, Update, OnGUI...) declared on the behaviour's type, private too.</summary>
        internal static void Send(Behaviour behaviour, string message)
        {
            var method = FindMessage(behaviour.GetType(), message);
            if (method == null)
            {
                return;
            }

            try
            {
                method.Invoke(behaviour, null);
            }
            catch (TargetInvocationException exception)
            {
                LogException(exception.InnerException ?? exception);
            }
        }

        private static MethodInfo FindMessage(Type type, string message)
        {
            if (Messages.TryGetValue((type, message), out var found))
            {
                return found;
            }

            for (var current = type; current != null && current != typeof(Behaviour); current = current.BaseType)
            {
                found = current.GetMethod(
                    message,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null,
                    Type.EmptyTypes,
                    null);
                if (found != null)
                {
                    break;
                }
            }

            Messages[(type, message)] = found;
            return found;
        }

        private static void Guard(Action action)
        {
            try
            {
                action();
            }
            catch (Exception exception)
            {
                LogException(exception);
            }
        }

        private static void LogException(Exception exception)
        {
            Console.WriteLine("[Exception] " + exception);
        }

        // ---------------- coroutines ----------------

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (!owner.gameObject.ActiveInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + owner.name + "' is inactive!");
                return null;
            }

            var coroutine = new Coroutine(owner, routine);
            Coroutines.Add(coroutine);
            Step(coroutine);
            return coroutine;
        }

        internal static void StopCoroutine(Coroutine coroutine)
        {
            if (coroutine == null)
            {
                return;
            }

            coroutine.Done = true;
            Coroutines.Remove(coroutine);
        }

        internal static void StopCoroutines(Behaviour owner)
        {
            foreach (var coroutine in Coroutines.ToArray())
            {
                if (coroutine.Owner == owner)
                {
                    StopCoroutine(coroutine);
                }
            }
        }

        private static void RunCoroutines()
        {
            foreach (var coroutine in Coroutines.ToArray())
            {
                if (!coroutine.Done && coroutine.CanResume())
                {
                    Step(coroutine);
                }
            }
        }

        /// <summary>Runs the routine to its next yield and works out when it resumes.</summary>
        private static void Step(Coroutine coroutine)
        {
            while (!coroutine.Done)
            {
                var routine = coroutine.Routines.Peek();
                bool moved;
                try
                {
                    moved = routine.MoveNext();
                }
                catch (Exception exception)
                {
                    LogException(exception);
                    StopCoroutine(coroutine);
                    return;
                }

                if (coroutine.Done)
                {
                    return;
                }

                if (!moved)
                {
                    coroutine.Routines.Pop();
                    if (coroutine.Routines.Count == 0)
                    {
                        StopCoroutine(coroutine);
                        return;
                    }

                    continue;
                }

                var yielded = routine.Current;
                if (yielded is IEnumerator nested)
                {
                    coroutine.Routines.Push(nested);
                    continue;
                }

                coroutine.WaitFor(yielded);
                return;
            }
        }
    }

    public static class Time
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();

        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        internal static int frameCount { get; private set; }
        public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds;

        internal static void Advance(float delta, float now)
        {
            frameCount++;
            deltaTime = delta;
            unscaledDeltaTime = delta;
            unscaledTime = now;
        }
    }

    public sealed class WaitForSecondsRealtime
    {
        internal readonly float Seconds;

        public WaitForSecondsRealtime(float seconds)
        {
            Seconds = seconds;
        }
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour Owner;
        internal readonly Stack<IEnumerator> Routines = new Stack<IEnumerator>();
        internal bool Done;
        private Func<bool> _canResume;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Owner = owner;
            Routines.Push(routine);
        }

        internal bool CanResume() => _canResume();

        /// <summary>null and anything else: the next frame; the wait: its time; a coroutine: its end.</summary>
        internal void WaitFor(object yielded)
        {
            switch (yielded)
            {
                case WaitForSecondsRealtime wait:
                    var until = Time.realtimeSinceStartup + wait.Seconds;
                    _canResume = () => Time.realtimeSinceStartup >= until;
                    break;
                case Coroutine other:
                    _canResume = () => other.Done;
                    break;
                default:
                    var frame = Time.frameCount;
                    _canResume = () => Time.frameCount > frame;
                    break;
            }
        }
    }
}
