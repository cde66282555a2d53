/*
 * Tick handlers under a name: a fault in one is written to the error stream under that name and
 * the clock goes on.
 */
using System;

namespace LHCore;

public static class LHTicks
{
    public static Action<float> W(string name, Action<float> tick) => dt =>
    {
        try { tick(dt); }
        catch (Exception e) { Console.Error.WriteLine("[{0}] {1}", name, e); }
    };
}
