/*
 * Finds monitors and reads and writes their brightness. All enumerates display handles and names
 * each one by its display-config friendly name. It probes every physical monitor through the
 * high-level brightness call and then the brightness VCP code, and falls back to WMI for a monitor
 * that answers neither, adding at most one such entry. Set and Reread use whichever path the Mon
 * records: Internal selects WMI, and otherwise the handle in Phys is used. Callers own those
 * handles and must pass the list to Release when done.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;

namespace GarraDex {

static class Monitors {
    const byte VCP_BRIGHTNESS = 0x10;
    const uint QDC_ONLY_ACTIVE_PATHS = 2;
    const uint GET_SOURCE_NAME = 1;
    const uint GET_TARGET_NAME = 2;
    const uint TECH_INTERNAL = 0x80000000;

    [DllImport("dxva2.dll")]
    static extern bool GetNumberOfPhysicalMonitorsFromHMONITOR(IntPtr hMon, out uint n);

    [DllImport("dxva2.dll")]
    static extern bool GetPhysicalMonitorsFromHMONITOR(IntPtr hMon, uint n, [Out] PHYSICAL_MONITOR[] arr);

    [DllImport("dxva2.dll")]
    static extern bool DestroyPhysicalMonitor(IntPtr h);

    [DllImport("dxva2.dll")]
    static extern bool GetMonitorBrightness(IntPtr h, out uint min, out uint cur, out uint max);

    [DllImport("dxva2.dll")]
    static extern bool SetMonitorBrightness(IntPtr h, uint v);

    [DllImport("dxva2.dll")]
    static extern bool GetVCPFeatureAndVCPFeatureReply(IntPtr h, byte code, IntPtr type, out uint cur, out uint max);

    [DllImport("dxva2.dll")]
    static extern bool SetVCPFeature(IntPtr h, byte code, uint v);

    [DllImport("user32.dll")]
    static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr clip, MonProc f, IntPtr data);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern bool GetMonitorInfo(IntPtr h, ref MONITORINFOEX mi);

    [DllImport("user32.dll")]
    static extern int GetDisplayConfigBufferSizes(uint flags, out uint np, out uint nm);

    [DllImport("user32.dll")]
    static extern int QueryDisplayConfig(uint flags, ref uint np, [Out] PATH_INFO[] paths, ref uint nm, [Out] MODE_INFO[] modes, IntPtr topo);

    [DllImport("user32.dll")]
    static extern int DisplayConfigGetDeviceInfo(ref SOURCE_NAME r);

    [DllImport("user32.dll")]
    static extern int DisplayConfigGetDeviceInfo(ref TARGET_NAME r);

    delegate bool MonProc(IntPtr hMon, IntPtr hdc, IntPtr rc, IntPtr data);

    /// <summary>
    /// Friendly names are fetched first. The enumeration callback only collects display handles,
    /// and all probing happens afterwards in the loop.
    /// </summary>
    public static List<Mon> All() {
        Dictionary<string, string> names = FriendlyNames();
        List<Mon> list = new List<Mon>();
        List<IntPtr> hmons = new List<IntPtr>();
        EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (h, dc, rc, d) => { hmons.Add(h); return true; }, IntPtr.Zero);

        // WMI brightness is not tied to a particular physical handle, so this flag stops a second
        // WMI entry from being added when several monitors fail both DDC paths.
        bool wmiAdded = false;
        foreach (IntPtr hmon in hmons) {
            MONITORINFOEX info = new MONITORINFOEX { cb = Marshal.SizeOf(typeof(MONITORINFOEX)) };
            GetMonitorInfo(hmon, ref info);
            string friendly;
            // friendly stays null when the GDI device name has no friendly-name entry. The name
            // then falls back to the physical description.
            names.TryGetValue(info.dev ?? "", out friendly);

            uint count;
            if (!GetNumberOfPhysicalMonitorsFromHMONITOR(hmon, out count) || count == 0) continue;
            PHYSICAL_MONITOR[] phys = new PHYSICAL_MONITOR[count];
            if (!GetPhysicalMonitorsFromHMONITOR(hmon, count, phys)) continue;

            foreach (PHYSICAL_MONITOR p in phys) {
                Mon mon = new Mon { Device = info.dev, Name = !string.IsNullOrEmpty(friendly) ? friendly : p.desc, Phys = p.h };
                uint min, cur, max;
                // The condition max > min guarantees a non-empty range, so ToPercent and ToRaw do
                // not hit their degenerate branch.
                if (GetMonitorBrightness(p.h, out min, out cur, out max) && max > min) {
                    mon.Min = (int)min;
                    mon.Max = (int)max;
                    mon.Raw = (int)cur;
                    list.Add(mon);
                } else if (GetVCPFeatureAndVCPFeatureReply(p.h, VCP_BRIGHTNESS, IntPtr.Zero, out cur, out max) && max > 0) {
                    mon.Min = 0;
                    mon.Max = (int)max;
                    mon.Raw = (int)cur;
                    list.Add(mon);
                } else {
                    // The unusable handle is destroyed here. Any WMI entry added below keeps Phys
                    // at zero, so Release skips it and Set routes it through WMI.
                    DestroyPhysicalMonitor(p.h);
                    if (!wmiAdded) {
                        int raw = WmiGet();
                        if (raw >= 0) {
                            wmiAdded = true;
                            list.Add(new Mon { Device = info.dev, Name = !string.IsNullOrEmpty(friendly) ? friendly : "この画面",
                                Internal = true, Min = 0, Max = 100, Raw = raw });
                        }
                    }
                }
            }
        }

        // Duplicate names get suffixes numbered in enumeration order, so two monitors named X
        // become X（1） and X（2）. Program keys its saved day values by name, so the names need to be
        // unique.
        foreach (IGrouping<string, Mon> group in list.GroupBy(x => x.Name).Where(g => g.Count() > 1)) {
            int n = 1;
            foreach (Mon mon in group) {
                mon.Name = mon.Name + "（" + n++ + "）";
            }
        }
        return list;
    }

    /// <summary>
    /// Zeroing Phys after destroying it makes a second Release on the same list harmless.
    /// </summary>
    public static void Release(List<Mon> list) {
        foreach (Mon m in list) {
            if (m.Phys != IntPtr.Zero) {
                DestroyPhysicalMonitor(m.Phys);
                m.Phys = IntPtr.Zero;
            }
        }
    }

    /// <summary>
    /// Raw is updated only when a write succeeds, so Percent keeps showing the last value the
    /// device accepted. For DDC, the high-level call is tried first and the VCP write only if that
    /// fails.
    /// </summary>
    public static bool Set(Mon m, int percent) {
        int raw = Logic.ToRaw(percent, m.Min, m.Max);
        bool ok;
        if (m.Internal) {
            ok = WmiSet(raw);
        } else {
            ok = SetMonitorBrightness(m.Phys, (uint)raw) || SetVCPFeature(m.Phys, VCP_BRIGHTNESS, (uint)raw);
        }
        if (ok) m.Raw = raw;
        return ok;
    }

    /// <summary>
    /// Refreshes only Raw; Min and Max keep their values from All. On a failed read the old Raw
    /// stays.
    /// </summary>
    public static void Reread(Mon m) {
        if (m.Internal) {
            int raw = WmiGet();
            if (raw >= 0) m.Raw = raw;
            return;
        }
        uint min, cur, max;
        if (GetMonitorBrightness(m.Phys, out min, out cur, out max)) m.Raw = (int)cur;
    }

    /// <summary>
    /// Returns CurrentBrightness from the first active instance. It returns -1 when no instance
    /// exists or any exception occurs, and callers test for raw &gt;= 0.
    /// </summary>
    static int WmiGet() {
        try {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\wmi",
                "SELECT CurrentBrightness FROM WmiMonitorBrightness WHERE Active=TRUE")) {
                foreach (ManagementObject obj in searcher.Get()) {
                    using (obj) {
                        return Convert.ToInt32(obj["CurrentBrightness"]);
                    }
                }
            }
        } catch (Exception) {
        }
        return -1;
    }

    /// <summary>
    /// Calls WmiSetBrightness on the first active instance with the arguments shown. It returns
    /// true once the call completes, and false when there is no instance or an exception is thrown.
    /// </summary>
    static bool WmiSet(int v) {
        try {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\wmi",
                "SELECT * FROM WmiMonitorBrightnessMethods WHERE Active=TRUE")) {
                foreach (ManagementObject obj in searcher.Get()) {
                    using (obj) {
                        obj.InvokeMethod("WmiSetBrightness", new object[] { 1u, (byte)v });
                        return true;
                    }
                }
            }
        } catch (Exception) {
        }
        return false;
    }

    /// <summary>
    /// Maps GDI source device names, the same form as MONITORINFOEX.dev and matched
    /// case-insensitively, to display names. Any failure returns whatever was collected so far,
    /// possibly nothing.
    /// </summary>
    static Dictionary<string, string> FriendlyNames() {
        Dictionary<string, string> names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try {
            uint pathCount, modeCount;
            // A nonzero result is an error code, so the empty map is returned.
            if (GetDisplayConfigBufferSizes(QDC_ONLY_ACTIVE_PATHS, out pathCount, out modeCount) != 0) return names;
            PATH_INFO[] paths = new PATH_INFO[pathCount];
            MODE_INFO[] modes = new MODE_INFO[modeCount];
            // QueryDisplayConfig can lower pathCount, and the loop below uses the updated count.
            if (QueryDisplayConfig(QDC_ONLY_ACTIVE_PATHS, ref pathCount, paths, ref modeCount, modes, IntPtr.Zero) != 0) return names;

            for (int i = 0; i < pathCount; i++) {
                SOURCE_NAME source = default(SOURCE_NAME);
                // Each device-info request needs its header type, its own byte size, and the
                // adapter and id taken from the path.
                source.h.type = GET_SOURCE_NAME;
                source.h.size = (uint)Marshal.SizeOf(typeof(SOURCE_NAME));
                source.h.adapter = paths[i].src.adapter;
                source.h.id = paths[i].src.id;

                TARGET_NAME target = default(TARGET_NAME);
                target.h.type = GET_TARGET_NAME;
                target.h.size = (uint)Marshal.SizeOf(typeof(TARGET_NAME));
                target.h.adapter = paths[i].tgt.adapter;
                target.h.id = paths[i].tgt.id;

                if (DisplayConfigGetDeviceInfo(ref source) == 0 && DisplayConfigGetDeviceInfo(ref target) == 0) {
                    // An internal panel without a friendly name gets a generic label. Any other
                    // unnamed target yields an empty string and is skipped.
                    string name = !string.IsNullOrEmpty(target.friendly) ? target.friendly
                        : target.tech == TECH_INTERNAL ? "ノートPCの画面" : "";
                    // When several paths share one source, the first named target wins.
                    if (!string.IsNullOrEmpty(name) && !names.ContainsKey(source.gdi)) {
                        names[source.gdi] = name;
                    }
                }
            }
        } catch (Exception) {
        }
        return names;
    }

    struct LUID {
        public uint lo;
        public int hi;
    }

    struct HEADER {
        public uint type;
        public uint size;
        public LUID adapter;
        public uint id;
    }

    /// <summary>
    /// Allocated only as a receive buffer for QueryDisplayConfig. The 48-byte array fills out the
    /// native mode payload so the element size matches.
    /// </summary>
    struct MODE_INFO {
        public uint type;
        public uint id;
        public LUID adapter;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 48)]
        public byte[] data;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct MONITORINFOEX {
        public int cb;
        public int l;
        public int t;
        public int r;
        public int b;
        public int wl;
        public int wt;
        public int wr;
        public int wb;
        public uint flags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string dev;
    }

    struct PATH_INFO {
        public PATH_SOURCE src;
        public PATH_TARGET tgt;
        public uint flags;
    }

    struct PATH_SOURCE {
        public LUID adapter;
        public uint id;
        public uint modeIdx;
        public uint status;
    }

    struct PATH_TARGET {
        public LUID adapter;
        public uint id;
        public uint modeIdx;
        public uint tech;
        public uint rot;
        public uint scale;
        public RATIONAL refresh;
        public uint scan;
        public bool avail;
        public uint status;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct PHYSICAL_MONITOR {
        public IntPtr h;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string desc;
    }

    struct RATIONAL {
        public uint n;
        public uint d;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct SOURCE_NAME {
        public HEADER h;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string gdi;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct TARGET_NAME {
        public HEADER h;
        public uint flags;
        public uint tech;
        public ushort mfg;
        public ushort prod;
        public uint conn;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string friendly;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string path;
    }
}

}
