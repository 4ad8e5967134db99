// Stands in for the tweening plug-in: only ValueTo, Hash and StopByName, as the launcher uses them.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class iTween : MonoBehaviour
{
    private static readonly List<iTween> s_running = new List<iTween>();
    private string _name;
    private float _from;
    private float _to;
    private float _time;
    private float _delay;
    private string _easeType;
    private string _onUpdate;
    private string _onComplete;
    private float _elapsed;

    // Tweens a number from "from" to "to" over "time" seconds after "delay", sending "onupdate" the
    // value each frame and "oncomplete" at the end to the target.
    public static void ValueTo(GameObject target, Hashtable args)
    {
        iTween _tween = target.AddComponent<iTween>();
        _tween._name = args["name"] as string;
        _tween._from = Convert.ToSingle(args["from"]);
        _tween._to = Convert.ToSingle(args["to"]);
        _tween._time = args.ContainsKey("time") ? Convert.ToSingle(args["time"]) : 1f;
        _tween._delay = args.ContainsKey("delay") ? Convert.ToSingle(args["delay"]) : 0f;
        _tween._easeType = args["easetype"] as string;
        _tween._onUpdate = args["onupdate"] as string;
        _tween._onComplete = args["oncomplete"] as string;
        s_running.Add(_tween);
    }

    public static Hashtable Hash(params object[] args)
    {
        Hashtable _hash = new Hashtable();
        for (int i = 0; i + 1 < args.Length; i += 2)
            _hash[args[i]] = args[i + 1];
        return _hash;
    }

    // A stopped tween sends no oncomplete.
    public static void StopByName(string name)
    {
        foreach (iTween _tween in s_running.FindAll(t => t._name == name))
            _tween.Stop();
    }

    private void Update()
    {
        _elapsed += Time.deltaTime;
        if (_elapsed < _delay)
            return;
        float _t = _time > 0 ? Math.Min((_elapsed - _delay) / _time, 1f) : 1f;
        // The last value is exactly "to", so the receiver ends where it was sent.
        float _value = _t >= 1f ? _to : _from + (_to - _from) * Ease(_t);
        if (_onUpdate != null)
            gameObject.SendMessage(_onUpdate, _value);
        if (_t < 1f)
            return;
        Stop();
        if (_onComplete != null)
            gameObject.SendMessage(_onComplete);
    }

    private void Stop()
    {
        s_running.Remove(this);
        Destroy(this);
    }

    private float Ease(float t)
    {
        if (_easeType != "easeInOutExpo")
            return t;
        t *= 2;
        if (t < 1)
            return 0.5f * (float)Math.Pow(2, 10 * (t - 1));
        return 0.5f * (2 - (float)Math.Pow(2, -10 * (t - 1)));
    }
}
