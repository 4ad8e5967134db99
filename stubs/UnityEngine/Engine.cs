// Stands in for the game engine's player loop: frames, typed commands for the text GUI, and output.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    /// <summary>
    /// Each frame gives OnGUI an optional input pass and then a Repaint pass; no Layout event is
    /// sent, unlike Unity, which runs a Layout pass of OnGUI before each event.
    /// </summary>
    public static class Engine
    {
        private const double FrameSeconds = 1.0 / 60;
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        private static readonly object s_outputLock = new object();
        private static volatile bool s_quit;
        private static float s_waitUntil;

        // Runs frames until quit, then sends OnApplicationQuit to every component and clears the scene.
        public static void Run(TextReader commands)
        {
            ConcurrentQueue<string> _queue = new ConcurrentQueue<string>();
            Thread _reader = new Thread(() => ReadCommands(commands, _queue));
            _reader.IsBackground = true;
            _reader.Start();

            s_quit = false;
            s_waitUntil = 0;
            Time.Frame = 0;
            Time.time = Time.deltaTime = 0;
            Stopwatch _clock = Stopwatch.StartNew();
            double _nextFrame = 0;
            while (!s_quit)
            {
                double _now = _clock.Elapsed.TotalSeconds;
                // A long stall counts as a third of a second, as the engine caps its frame time.
                Time.deltaTime = Math.Min((float)_now - Time.time, 1f / 3);
                Time.time = (float)_now;
                Time.Frame++;
                RunFrame(TakeCommand(_queue));

                _nextFrame = Math.Max(_nextFrame + FrameSeconds, _clock.Elapsed.TotalSeconds);
                int _sleep = (int)((_nextFrame - _clock.Elapsed.TotalSeconds) * 1000);
                if (_sleep > 0)
                    Thread.Sleep(_sleep);
            }

            foreach (MonoBehaviour _behaviour in Behaviours.ToArray())
                Messages.Call(_behaviour, "OnApplicationQuit");
            Behaviours.Clear();
            GameObject.All.Clear();
            Coroutine.Clear();
        }

        internal static void Quit()
        {
            s_quit = true;
        }

        // Lines from several threads must not mix, and a parent reading the pipe must see each at once.
        internal static void Print(string text)
        {
            lock (s_outputLock)
            {
                Console.Out.WriteLine(text);
                Console.Out.Flush();
            }
        }

        internal static void LogException(Exception error)
        {
            while (error is TargetInvocationException && error.InnerException != null)
                error = error.InnerException;
            Debug.LogError(error.Message + "\n" + error.StackTrace);
        }

        private static void ReadCommands(TextReader commands, ConcurrentQueue<string> queue)
        {
            try
            {
                string _line;
                while ((_line = commands.ReadLine()) != null)
                    queue.Enqueue(_line);
            }
            catch (Exception _error)
            {
                Debug.LogError("Reading commands failed: " + _error.Message);
            }
            // null marks the end of input, which quits.
            queue.Enqueue(null);
        }

        // Takes one command unless a wait is pending; returns the input it delivers to OnGUI, if any.
        private static GuiInput TakeCommand(ConcurrentQueue<string> queue)
        {
            string _line;
            if (Time.time < s_waitUntil || !queue.TryDequeue(out _line))
                return null;
            if (_line == null)
            {
                s_quit = true;
                return null;
            }
            _line = _line.TrimEnd('\r');
            string _trimmed = _line.Trim();
            int _space = _trimmed.IndexOf(' ');
            string _command = _space < 0 ? _trimmed : _trimmed.Substring(0, _space);
            string _rest = _space < 0 ? string.Empty : _trimmed.Substring(_space + 1).TrimStart();
            float _seconds;
            KeyCode _key;
            switch (_command)
            {
                case "":
                    return null;
                case "show":
                    Print("--- show\n" + string.Join(string.Empty, GUI.Shown.ConvertAll(l => l + "\n")) + "---");
                    return null;
                case "quit":
                    s_quit = true;
                    return null;
                case "wait":
                    if (!float.TryParse(_rest, NumberStyles.Float, CultureInfo.InvariantCulture, out _seconds))
                        break;
                    s_waitUntil = Time.time + _seconds;
                    return null;
                case "click":
                    if (_rest.Length == 0)
                        break;
                    return new GuiInput { Line = _line, Type = EventType.mouseUp, Click = _rest };
                case "type":
                    // The text is everything after the field name's single separating space.
                    int _fieldEnd = _rest.IndexOf(' ');
                    if (_rest.Length == 0)
                        break;
                    return new GuiInput
                    {
                        Line = _line,
                        Type = EventType.mouseUp,
                        Field = _fieldEnd < 0 ? _rest : _rest.Substring(0, _fieldEnd),
                        Text = _fieldEnd < 0 ? string.Empty : _rest.Substring(_fieldEnd + 1),
                    };
                case "key":
                    if (!Enum.TryParse(_rest, true, out _key))
                        break;
                    return new GuiInput { Line = _line, Type = EventType.keyDown, Key = _key };
            }
            Print("Unknown command: " + _line);
            return null;
        }

        private static void RunFrame(GuiInput input)
        {
            MonoBehaviour[] _behaviours = Behaviours.ToArray();
            foreach (MonoBehaviour _behaviour in _behaviours)
            {
                if (_behaviour.IsStarted || _behaviour.IsDestroyed)
                    continue;
                _behaviour.IsStarted = true;
                IEnumerator _routine = Messages.Call(_behaviour, "Start") as IEnumerator;
                if (_routine != null && !_behaviour.IsDestroyed)
                    _behaviour.StartCoroutine(_routine);
            }
            foreach (MonoBehaviour _behaviour in _behaviours)
            {
                if (!_behaviour.IsDestroyed)
                    Messages.Call(_behaviour, "Update");
            }
            // No LateUpdate message is sent here, unlike Unity, which calls LateUpdate each frame
            // after Update.
            Coroutine.StepAll();

            // The input pass reaches every OnGUI before the frame's Repaint pass, as the engine's events do.
            if (input != null)
            {
                GuiPass(_behaviours, input);
                if (input.Type == EventType.mouseUp && !input.Matched)
                    Print("No control for: " + input.Line);
            }
            GuiPass(_behaviours, null);
        }

        private static void GuiPass(MonoBehaviour[] behaviours, GuiInput input)
        {
            GUI.BeginPass(input);
            foreach (MonoBehaviour _behaviour in behaviours)
            {
                if (_behaviour.IsDestroyed)
                    continue;
                GUI.BeginBehaviour();
                Messages.Call(_behaviour, "OnGUI");
            }
            GUI.EndPass();
        }
    }

    // One typed command's event, delivered in an input pass of OnGUI.
    internal sealed class GuiInput
    {
        internal string Line;
        internal EventType Type;
        internal string Click;
        internal string Field;
        internal string Text;
        internal KeyCode Key;
        internal bool Matched;
    }
}
