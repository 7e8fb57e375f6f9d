/*
 * Holds one monitor's brightness state: a raw reading within its own Min–Max range, reported as a
 * percent.
 */
using System;

namespace GarraDex {

class Mon {
    public string Name = "";
    public string Device = "";
    public IntPtr Phys = IntPtr.Zero;
    public bool Internal;
    public int Min;
    public int Max = 100;
    public int Raw;

    public int Percent {
        get { return Logic.ToPercent(Raw, Min, Max); }
    }
}

}
