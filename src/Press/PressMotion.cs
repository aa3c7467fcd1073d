using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Winemaking.Features.Press
{
// Tracks the local player's running and jumping on a press floor and turns
// it into pressing work sent to the vat.
internal sealed class PressMotion
{
    private const float SampleInterval = 0.1f;
    private const float SendInterval = 0.5f;
    private const float PaceWindow = 2f;
    /// <summary>
    /// Any jump whose airtime is outside 0.2–2.5 s pays no landing.
    /// </summary>
    private const float MinAirTime = 0.2f;   // below this, a bounce
    private const float MaxAirTime = 2.5f;
    /// <summary>
    /// Jump and bounce state is static because OnLocalJump is static; it belongs to the local
    /// player only. A value of -1 means no jump is open.
    /// </summary>
    private static float s_jumpTime = -1f;
    private static float s_landTime = -1f;
    private static PressVat s_jumpVat;   // pit jump open awaiting landing
    private static bool s_jumpRunUp;     // run-up charged when the jump opened
    static PressVat s_bounceVat;
    static Vector3 s_bounceTo;           // where the bounce put her down
    static float s_bounceAir;            // that airtime
    static bool s_bounceRunUp;           // run-up charged with it
    private float _sampleTimer;
    private float _sendTimer;
    private bool _hasPrev;
    private Vector3 _prevPos;
    private bool _prevOnFloor;
    private float _meters;      // run to send
    private float _landings;    // landing weight to send
    private float _runUp;
    private float _airPath;
    /// <summary>
    /// A value of -1 means the token bucket has not been seeded yet; Sample fills it with one
    /// second's worth on first use.
    /// </summary>
    private float _tokens = -1f;
    private float _tokensTime;
    private readonly Queue<KeyValuePair<float, float>> _recent =
        new Queue<KeyValuePair<float, float>>(); // (time, points)
    private float _lastLanding = -10f;   // game time, for the cooldown
    private float _lastRunTime = -10f;  // last counted run
    internal float TotalMeters;
    internal int TotalLandings;
    internal int TotalRunUpLandings;
    internal float TotalLandingWeight;
    internal int Reports;       // work reports sent

    // Set while the player wears leg armor; nothing is counted then.
    internal bool LegArmor { get; private set; }
    // Metres of take-off run collected since the last jump or halt.
    internal float RunUp { get { return _runUp; } }
    // Points credited within the pace window, per second.
    internal float Pace
    {
        get
        {
            float total = 0f;
            foreach (KeyValuePair<float, float> e in _recent) total += e.Value;
            // Credited points are divided over the whole 2 s window; for example 6 points gives a
            // Pace of 3/s.
            return total / PaceWindow;
        }
    }

    // The nearest pit this character stands on (floor + work zone), or null.
    private static PressVat FloorUnder(Player p)
    {
        foreach (PressVat vat in PressVat.Instances)
            if (vat != null && vat.IsFloorCollider(p.GetLastGroundCollider())
                    && vat.InWorkZone(p.transform.position, 0f)) return vat;
        return null;
    }

    // A jump opens wherever the player left the ground on the vat's floor;
    // a second jump on the same vat within the air-time window turns the
    // first into a bounce landing.
    internal static void OnLocalJump(Player p)
    {
        PressVat vat = FloorUnder(p);
        Vector3 pos = p.transform.position;
        float age = Time.time - s_jumpTime;
        // A new jump on the same vat 0.2–2.5 s after the previous one means the earlier jump ended
        // in an unsampled touchdown; that touchdown is recorded as a pending bounce at the current
        // position.
        if (s_jumpTime > 0f && s_jumpVat != null && s_jumpVat == vat
            && age >= MinAirTime && age <= MaxAirTime)
        {
            s_bounceVat = vat; s_bounceTo = pos;
            s_bounceAir = age; s_bounceRunUp = s_jumpRunUp;
        }
        s_jumpTime = Time.time; s_landTime = -1f;
        s_jumpVat = vat;
        // The run-up is judged and spent at take-off, not at landing.
        s_jumpRunUp = vat != null && vat.Motion.TakeRunUp();
    }

    // A jump charges only with real take-off run-up - and spends it, so
    // consecutive hops pay again.
    private bool TakeRunUp()
    {
        bool ok = _runUp >= PressConfig.RunUpMeters.Value
                  && Time.time - _lastRunTime <= PressConfig.RunUpGrace;
        // The run-up is cleared even when it falls short, so every hop must build it up again.
        _runUp = 0f;
        return ok;
    }

    public void Reset()
    {
        _hasPrev = false; _meters = 0f; _landings = 0f; _runUp = 0f;
        _sampleTimer = _sendTimer = 0f; _recent.Clear(); _tokens = -1f;
        LegArmor = false;
    }

    // Called for the pit this character is standing on (or died on).
    public void Tick(PressVat vat, Player p, float dt)
    {
        // Leaving the zone (with 0.3 m of slack), dying or teleporting flushes the pending work
        // and drops any open jump on this vat.
        if (p.IsDead() || p.IsTeleporting()
            || !vat.InWorkZone(p.transform.position, 0.3f))
        {
            Flush(vat);
            _hasPrev = false;
            _runUp = 0f; _airPath = 0f;
            if (s_jumpVat == vat) s_jumpVat = null;
            LegArmor = false;
            return;
        }
        // Airtime closes on the first tick back on the ground.
        if (s_jumpTime > 0f && s_landTime < 0f
            && Time.time - s_jumpTime >= MinAirTime && p.IsOnGround())
            s_landTime = Time.time;
        LegArmor = Barefoot.WearsLegArmor(p);
        // With leg armour on, nothing is sampled and pending jumps and bounces are dropped;
        // earlier work is still flushed once.
        if (LegArmor)
        {
            Flush(vat);
            _hasPrev = false;
            _runUp = 0f; _airPath = 0f; _sampleTimer = 0f;
            if (s_jumpVat == vat) s_jumpVat = null;
            if (s_bounceVat == vat) s_bounceVat = null;
        }
        else
        {
            _sampleTimer += dt; _sendTimer += dt;
            if (_sampleTimer >= SampleInterval)
            {
                // The actual elapsed time is passed in rather than 0.1 s, so speed stays correct
                // when frames overshoot.
                Sample(vat, p, _sampleTimer);
                _sampleTimer = 0f;
            }
            if (_sendTimer >= SendInterval)
            {
                _sendTimer = 0f;
                Flush(vat);
            }
        }
        while (_recent.Count > 0
               && Time.time - _recent.Peek().Key > PaceWindow) _recent.Dequeue();
        PressHud.Show(vat, Pace, LegArmor);
    }

    internal void Flush(PressVat vat)
    {
        // A send happens only when there is something to report, so the report count is not
        // inflated.
        if (_meters <= 0f && _landings <= 0f) return;
        vat.SendWork(_meters, _landings);
        Reports++;
        _meters = 0f; _landings = 0f;
    }

    void Sample(PressVat vat, Player p, float dt)
    {
        Vector3 pos = p.transform.position;
        bool onGround = p.IsOnGround();
        bool onFloor = onGround && vat.IsFloorCollider(p.GetLastGroundCollider())
                          && vat.InWorkZone(pos, 0f);
        float counted = 0f;
        bool ran = false;
        // Running is counted only between two consecutive samples that are both on this floor.
        if (_hasPrev && onFloor && _prevOnFloor) counted += Run(pos - _prevPos, dt, out ran);
        // leaving the floor or a halt starts the take-off run over
        if (!onFloor || (!ran && Time.time - _lastRunTime > PressConfig.RunUpGrace)) _runUp = 0f;
        // the flight of a jump charged with run-up is collected as air path
        if (_hasPrev && s_jumpTime > 0f && s_jumpVat == vat && s_jumpRunUp
            && (!onFloor || !_prevOnFloor))
        {
            Vector3 flat = pos - _prevPos; flat.y = 0f;
            float airSpeed = flat.magnitude / Mathf.Max(0.001f, dt);
            if (airSpeed >= PressConfig.MinRunSpeed.Value && airSpeed <= PressConfig.MaxPlausibleSpeed)
                _airPath += Mathf.Min(flat.magnitude, PressConfig.MaxCountedRunSpeed.Value * dt);
        }
        // a pending bounce is paid as a landing
        if (s_bounceVat == vat)
        {
            s_bounceVat = null;
            counted += Landing(vat, s_bounceTo, s_bounceAir, s_bounceRunUp);
        }
        if (s_jumpTime > 0f && Time.time - s_jumpTime >= MinAirTime && onGround)
        {
            // The landing time recorded in Tick is used if there is one; otherwise airtime runs to
            // now.
            float air = (s_landTime > 0f ? s_landTime : Time.time) - s_jumpTime;
            bool genuine = s_jumpVat == vat && onFloor && air <= MaxAirTime;
            // The jump state is cleared even when the landing does not count, so an off-floor
            // landing cannot be paid later.
            bool withRun = s_jumpRunUp; s_jumpTime = -1f; s_landTime = -1f;
            s_jumpVat = null; s_jumpRunUp = false;
            if (genuine) counted += Landing(vat, pos, air, withRun);
            _airPath = 0f;
        }
        // An open jump is dropped after 5 s.
        if (s_jumpTime > 0f && Time.time - s_jumpTime > 5f) s_jumpTime = -1f;
        if (counted > 0f)
        {
            float cap = PressConfig.MaxPointsPerSecond.Value;
            if (_tokens < 0f) { _tokens = cap; _tokensTime = Time.time; }
            // A token bucket refills at cap per second up to a burst of 2·cap; for example, with
            // cap 10 and 0.5 s idle, it gains 5 tokens.
            _tokens = Mathf.Min(cap * 2f, _tokens + cap * (Time.time - _tokensTime));
            _tokensTime = Time.time;
            // Anything over the available tokens is only dropped from Pace. _meters and _landings,
            // and therefore the work sent, still carry the full amount.
            float credited = Mathf.Min(counted, _tokens);
            _tokens -= credited;
            _recent.Enqueue(new KeyValuePair<float, float>(Time.time, credited));
        }
        _prevPos = pos; _prevOnFloor = onFloor; _hasPrev = true;
    }

    private float Run(Vector3 delta, float dt, out bool ran)
    {
        delta.y = 0f;
        float dist = delta.magnitude;
        float speed = dist / Mathf.Max(0.001f, dt);
        // Too slow is standing; too fast is a teleport or a server move.
        ran = speed >= PressConfig.MinRunSpeed.Value
              && speed <= PressConfig.MaxPlausibleSpeed;
        if (!ran) return 0f;
        _runUp += dist;
        _lastRunTime = Time.time;
        return Count(dist, dt);
    }

    private float Count(float dist, float dt)
    {
        // full speed is rewarded; anything faster is capped
        float limit = PressConfig.MaxCountedRunSpeed.Value * dt;
        return Counted(Mathf.Min(dist, limit));
    }

    private float Counted(float meters)
    {
        _meters += meters; TotalMeters += meters;
        return meters * PressConfig.PointsPerMeter.Value;
    }

    private float Landing(PressVat vat, Vector3 to, float air,
                          bool runUp)
    {
        // The flight distance is taken and cleared even when the cooldown rejects the landing, so
        // the next landing cannot collect it.
        float flight = _airPath;
        _airPath = 0f;
        if (Time.time - _lastLanding < PressConfig.LandingCooldown.Value)
            return 0f;
        _lastLanding = Time.time;
        // a landing after a run-up also pays for the flight it covered
        float onTheWay = runUp ? Counted(flight) : 0f;
        // The weight is the airtime factor, multiplied when the jump had run-up.
        float weight = PressConfig.AirFactor(air)
                       * (runUp ? PressConfig.RunUpLandingMultiplier.Value : 1f);
        _landings += weight;
        TotalLandings++; TotalLandingWeight += weight;
        if (runUp) TotalRunUpLandings++;
        vat.OnLocalLanding(to);
        return onTheWay + weight * PressConfig.PointsPerLanding.Value;
    }
}
}
