using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace ValsaNor
{
    // Profiling helpers.
    //
    // SpikeProfiler reports which game or mod update code is running during the
    // frames where the game slows down. F1 console:
    //
    //   lynx_profile [seconds=60] [ms=100] [TypeName]
    //
    // It reports, to the log, what takes the game's main thread during frames slower than <ms>.
    //
    // On the first run it times the Update / FixedUpdate / LateUpdate methods and the custom update
    // methods of the game and of every loaded plugin, the Harmony patches other mods put on them,
    // and the custom update lists of MonoUpdatersExtra.
    //
    // Every slow frame gets a log line with its length, whether a garbage collection happened, the
    // time spent in MonoUpdaters.FixedUpdate and the most expensive timed methods. When recording
    // ends, the totals inside the slow frames are listed (a list line includes the methods it calls).
    //
    // A type name as the third argument also times every method of that type and its nested types:
    //
    //   lynx_profile 45 10 CanvasManager
    //
    // Purely diagnostic; while recording is off the timers only check a flag.
    public static class SpikeProfiler
    {
        static bool registered, patched, on;
        static float until, threshold = 0.10f;
        static int frame = -1, gcAt, spikes, frames, patchedCount;
        static float spikeSec;
        static readonly Dictionary<string, long> cur = new Dictionary<string, long>();
        static readonly Dictionary<string, long> inSpikes = new Dictionary<string, long>();
        static readonly Dictionary<string, int> spikeHits = new Dictionary<string, int>();
        static readonly Dictionary<MethodBase, string> labels = new Dictionary<MethodBase, string>();
        static readonly HashSet<string> Plain = new HashSet<string> { "Update", "FixedUpdate", "LateUpdate" };
        static readonly HashSet<string> Custom = new HashSet<string> { "CustomUpdate", "CustomFixedUpdate", "CustomLateUpdate", "UpdateAI" };
        static readonly HashSet<string> deepDone = new HashSet<string>();

        // Only registers the command; the timers are patched lazily, on the first lynx_profile run
        // of a session rather than at game start.
        public static void Apply()
        {
            Plugin.Harmony.Patch(
                AccessTools.Method(typeof(Terminal), "InitTerminal"),
                postfix: new HarmonyMethod(typeof(SpikeProfiler), nameof(Register)));
            // Registered now and again after every Terminal.InitTerminal. The registered flag
            // keeps it to a single command.
            Register();
            Plugin.Log.LogInfo("lynx_profile command: applied");
        }

        static void Register()
        {
            if (registered) return;
            registered = true;
            new Terminal.ConsoleCommand("lynx_profile",
                "[seconds=60] [ms=100] [TypeName] - record which game or mod update code is running during frames slower than <ms>, for <seconds>; results go to the log. TypeName (e.g. SorterAI) also times every method of that type",
                Run);
        }

        static void Say(string t)
        {
            Plugin.Log.LogInfo("[Profile] " + t);
            // A missing or failing console must not stop the log line or the command.
            try { Console.instance?.AddString(t); } catch { }
        }

        static void Run(Terminal.ConsoleEventArgs a)
        {
            float seconds = 60, ms = 100;
            if (a.Length > 1 && !float.TryParse(a[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out seconds)) seconds = 60;
            if (a.Length > 2 && !float.TryParse(a[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out ms)) ms = 100;
            // Allowed ranges are 5 to 900 seconds and 20 to 5000 ms.
            seconds = Mathf.Clamp(seconds, 5, 900);
            ms = Mathf.Clamp(ms, 20, 5000);
            if (!patched)
            {
                Say("Preparing timers (the game may hang for a few seconds)…");
                PatchAll();   // first run: name and time the methods of mods loaded so far
            }
            // A type filter can also be given on a later run. PatchDeep handles each name once.
            if (a.Length > 3) PatchDeep(a[3]);
            // A new run discards the previous totals, even while one is still recording.
            cur.Clear(); inSpikes.Clear(); spikeHits.Clear(); spikes = frames = 0; spikeSec = 0;
            threshold = ms / 1000f;
            until = Time.realtimeSinceStartup + seconds;
            // frame = -1 stops the first timed call from closing a frame that was never recorded.
            // gcAt is the collection-count baseline for that first frame.
            frame = -1; gcAt = GC.CollectionCount(0); on = true;
            Say($"Recording for {seconds:0} s ({patchedCount} methods timed), logging frames over {ms:0} ms. Stand where it freezes.");
        }

        static string Asm(MethodBase m) => m.DeclaringType?.Assembly.GetName().Name ?? "?";

        static bool Timed(MethodInfo m)
        {
            if (m == null || m.IsAbstract || m.ContainsGenericParameters
                || m.DeclaringType == null || m.DeclaringType.ContainsGenericParameters) return false;
            // Methods without an IL body cannot be patched.
            try { if (m.GetMethodBody() == null) return false; } catch { return false; }
            var ps = m.GetParameters();
            if (Plain.Contains(m.Name)) return ps.Length == 0 && !m.IsStatic;   // hot loop signatures only
            // Custom names accept any number of float parameters, including none, on instance
            // methods only.
            if (Custom.Contains(m.Name)) return !m.IsStatic && ps.All(x => x.ParameterType == typeof(float));
            return false;
        }

        static void Timer(MethodBase m, string label)
        {
            // The first label wins and a method is patched only once, even when PatchAll and
            // PatchDeep both reach it.
            if (labels.ContainsKey(m)) return;
            labels[m] = label;
            try
            {
                Plugin.Harmony.Patch(m, new HarmonyMethod(typeof(SpikeProfiler), nameof(Pre)), new HarmonyMethod(typeof(SpikeProfiler), nameof(Post)));
                patchedCount++;
            }
            catch { labels.Remove(m); }   // abstract, open generics or runtime stubs: not timeable
        }

        static void PatchAll()
        {
            patched = true;
            // The game assembly plus every loaded plugin, minus this mod's assembly.
            var asms = new HashSet<Assembly> { typeof(Player).Assembly };
            foreach (var pi in Chainloader.PluginInfos.Values)
                if (pi.Instance != null) asms.Add(pi.Instance.GetType().Assembly);
            asms.Remove(typeof(SpikeProfiler).Assembly);

            // 1) Collect the per-frame update methods (Update / FixedUpdate / LateUpdate and the
            //    custom update names) declared by every type of the game and the loaded plugins.
            var called = new List<MethodInfo>();
            foreach (var asm in asms)
            {
                Type[] types;
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                catch { continue; }
                foreach (var t in types)
                {
                    if (t == null || t.IsInterface) continue;
                    MethodInfo[] ms;
                    try { ms = t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly); }
                    catch { continue; }
                    foreach (var m in ms) if (Timed(m)) called.Add(m);
                }
            }
            // 2) Time the prefixes, postfixes and finalizers other mods put on those methods, labelled
            //    with the patch's own assembly and class, so the mod behind the cost is named outright.
            foreach (var m in called)
            {
                Patches info;
                try { info = Harmony.GetPatchInfo(m); } catch { info = null; }
                if (info == null) continue;
                foreach (var pt in info.Prefixes.Concat(info.Postfixes).Concat(info.Finalizers))
                {
                    // This mod's own patches are left out, whether found by Harmony id or by
                    // assembly.
                    if (pt.owner == Plugin.Harmony.Id || pt.PatchMethod == null) continue;
                    if (pt.PatchMethod.DeclaringType?.Assembly == typeof(SpikeProfiler).Assembly) continue;
                    Timer(pt.PatchMethod, $"{Asm(pt.PatchMethod)}: patch {pt.PatchMethod.DeclaringType?.Name}.{pt.PatchMethod.Name} on {m.DeclaringType?.Name}.{m.Name}");
                }
            }
            foreach (var m in called) Timer(m, $"{Asm(m)}: {m.DeclaringType?.Name}.{m.Name}");

            // 3) The custom update lists run by MonoUpdatersExtra, timed as a whole.
            foreach (var name in Custom)
            {
                // Names that MonoUpdatersExtra does not declare are skipped.
                var m = AccessTools.Method(typeof(MonoUpdatersExtra), name);
                if (m == null) continue;
                try
                {
                    Plugin.Harmony.Patch(m, new HarmonyMethod(typeof(SpikeProfiler), nameof(PreList)), new HarmonyMethod(typeof(SpikeProfiler), nameof(PostList)));
                    patchedCount++;
                }
                catch { }
            }
        }

        // TypeName on lynx_profile's command line: time every IL method of that type as well, walking
        // up to the outermost enclosing type so nested and compiler-generated classes are included.
        // Small getters are skipped to keep the count down.
        static void PatchDeep(string filter)
        {
            // Empty names and names already handled are skipped, so a repeated run adds no methods
            // twice.
            if (string.IsNullOrEmpty(filter) || !deepDone.Add(filter)) return;
            int before = patchedCount;
            int types = 0;
            var asms = new HashSet<Assembly> { typeof(Player).Assembly };
            foreach (var pi in Chainloader.PluginInfos.Values)
                if (pi.Instance != null) asms.Add(pi.Instance.GetType().Assembly);
            asms.Remove(typeof(SpikeProfiler).Assembly);
            foreach (var asm in asms)
            {
                Type[] all;
                try { all = asm.GetTypes(); }
                catch (ReflectionTypeLoadException e) { all = e.Types.Where(t => t != null).ToArray(); }
                catch { continue; }
                foreach (var t in all)
                {
                    if (t == null || t.IsInterface || t.ContainsGenericParameters) continue;
                    var top = t;
                    while (top.DeclaringType != null) top = top.DeclaringType;
                    // Matched by the outermost type's short or full name.
                    if (top.Name != filter && top.FullName != filter) continue;
                    types++;
                    MethodInfo[] ms;
                    try { ms = t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly); }
                    catch { continue; }
                    foreach (var m in ms)
                    {
                        if (m.IsAbstract || m.ContainsGenericParameters) continue;
                        try { if (m.GetMethodBody() == null) continue; } catch { continue; }
                        // Getters under 40 bytes of IL are skipped.
                        if (m.Name.StartsWith("get_") && m.GetMethodBody().GetILAsByteArray().Length < 40) continue;
                        Timer(m, $"{Asm(m)}: {(t == top ? t.Name : top.Name + "+" + t.Name)}.{m.Name}");
                    }
                }
            }
            Say(types == 0 ? $"No type named '{filter}' found." : $"Also timing {patchedCount - before} methods of '{filter}' ({types} types).");
        }

        /// <summary>
        /// A __state of 0 marks a call that started while recording was off. Post also drops calls
        /// that end after recording stopped.
        /// </summary>
        public static void Pre(out long __state) { __state = on ? Stopwatch.GetTimestamp() : 0; }
        public static void Post(long __state, MethodBase __originalMethod)
        {
            if (__state == 0 || !on) return;
            Add(labels.TryGetValue(__originalMethod, out string l) ? l : __originalMethod.Name, Stopwatch.GetTimestamp() - __state);
        }

        public static void PreList(out long __state) { __state = on ? Stopwatch.GetTimestamp() : 0; }
        /// <summary>
        /// Harmony binds __2 to the patched method's third argument, which the label shows as the
        /// list name.
        /// </summary>
        public static void PostList(long __state, MethodBase __originalMethod, string __2)
        {
            if (__state == 0 || !on) return;
            Add($"Valheim list '{__2}' ({__originalMethod.Name})", Stopwatch.GetTimestamp() - __state);
        }

        static void Add(string key, long d)
        {
            int f = Time.frameCount;
            // A frame is closed only when the first timed call of the next frame arrives. A frame
            // with no timed calls is never counted, and recording ends only on a timed call after
            // the deadline.
            if (f != frame) { if (frame >= 0) EndFrame(); frame = f; }
            cur.TryGetValue(key, out long c);
            cur[key] = c + d;
        }

        /// <summary>
        /// Stopwatch ticks to ms: at a Frequency of 10,000,000, 25,000 ticks = 2.5 ms.
        /// </summary>
        static double Ms(long ticks) => ticks * 1000d / Stopwatch.Frequency;

        static void EndFrame()
        {
            frames++;
            // Read on the next frame, unscaledDeltaTime is the interval that just ended, the one
            // whose costs are in cur. gcHit means the gen-0 collection count changed since the
            // last closed frame.
            float dt = Time.unscaledDeltaTime;
            int gc = GC.CollectionCount(0);
            bool gcHit = gc != gcAt;
            gcAt = gc;
            if (dt >= threshold)
            {
                spikes++; spikeSec += dt;
                // MonoUpdaters.* entries are left out of the top list, and FixedUpdate's own time
                // is printed separately. With a type filter active, the list grows from 8 to 20
                // entries.
                var top = cur.Where(kv => !kv.Key.StartsWith("assembly_valheim: MonoUpdaters.")).OrderByDescending(kv => kv.Value)
                    .Take(deepDone.Count > 0 ? 20 : 8).ToList();
                foreach (var kv in cur)
                {
                    inSpikes.TryGetValue(kv.Key, out long a);
                    inSpikes[kv.Key] = a + kv.Value;
                    // A hit counts a key that took 5 ms or more in one slow frame. Finish reports
                    // this as "5 ms+ in h of spikes".
                    if (Ms(kv.Value) >= 5)
                    {
                        spikeHits.TryGetValue(kv.Key, out int h);
                        spikeHits[kv.Key] = h + 1;
                    }
                }
                cur.TryGetValue("assembly_valheim: MonoUpdaters.FixedUpdate", out long fu);
                Plugin.Log.LogInfo($"[Profile] slow frame {dt * 1000f:0} ms{(gcHit ? " (garbage collection)" : "")}; MonoUpdaters.FixedUpdate {Ms(fu):0} ms; top: "
                    + string.Join(" | ", top.Select(kv => $"{kv.Key} {Ms(kv.Value):0.0} ms")));
            }
            cur.Clear();
            if (Time.realtimeSinceStartup >= until) Finish();
        }

        static void Finish()
        {
            on = false;
            Say($"Done: {frames} frames, {spikes} over {threshold * 1000f:0} ms ({spikeSec:0.0} s spent in them). Full detail is in LogOutput.log.");
            if (spikes == 0) return;
            Say("Biggest costs inside the slow frames (nested: a list includes the methods it calls):");
            // Shows the top 25 totals, or 40 with a type filter. Ms / 1000 prints seconds.
            foreach (var kv in inSpikes.OrderByDescending(kv => kv.Value).Take(deepDone.Count > 0 ? 40 : 25))
            {
                spikeHits.TryGetValue(kv.Key, out int h);
                Say($"  {kv.Key}: {Ms(kv.Value) / 1000:0.00} s total, 5 ms+ in {h} of {spikes} slow frames");
            }
        }
    }
}
