/*
 * Adds a minimap pin for a treasure map when its window is filled. Apply uses reflection to
 * resolve the window's item field, the record's position and the state lookup. It also picks the
 * longest AddPin overload and prepares defaults for its trailing parameters, then patches
 * TreasureMapWindow.Fill with Pin as a postfix. Pin reads the window's item, gets its state and
 * record, and pins the record's position unless a similar pin already exists.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValsaNor
{
    public static class TreasurePinFix
    {
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        private static FieldInfo fItem;
        private static FieldInfo fPos;
        private static MethodInfo mState, mKind, mAddPin, mSimilar;
        /// <summary>
        /// Template argument array for AddPin, built once; Pin clones it on each call so the shared
        /// copy keeps its tail defaults.
        /// </summary>
        private static object[] addArgs;

        public static string Apply(Assembly pov)
        {
            Type win = pov.GetType("PassiveTree.Encounters.TreasureMapWindow", true);
            Type mod = pov.GetType("PassiveTree.Encounters.TreasureMaps", true);
            Type rec = pov.GetType("PassiveTree.Encounters.TreasureMaps+Record", true);
            fItem = win.GetField("item", Flags) ?? throw new Exception("TreasureMapWindow.item missing");
            fPos = rec.GetField("Pos", Flags) ?? throw new Exception("Record.Pos missing");
            if (fPos.FieldType != typeof(Vector3)) throw new Exception("Record.Pos changed");
            mState = mod.GetMethod("StateOf", Flags, null, new[] { typeof(ItemDrop.ItemData), rec.MakeByRefType() }, null)
                ?? throw new Exception("TreasureMaps.StateOf missing");
            // KindOf and HaveSimilarPin are optional: without them the label has no kind suffix
            // and no duplicate check is made.
            mKind = mod.GetMethod("KindOf", Flags, null, new[] { typeof(ItemDrop.ItemData) }, null);

            // The longest AddPin overload is chosen. Its first three parameters must be position,
            // pin type and text, and it needs at least five because Pin fills slots 0 to 4.
            mAddPin = typeof(Minimap).GetMethods(Flags).Where(m => m.Name == "AddPin")
                .OrderByDescending(m => m.GetParameters().Length).FirstOrDefault()
                ?? throw new Exception("Minimap.AddPin missing");
            var ps = mAddPin.GetParameters();
            if (ps.Length < 5 || ps[0].ParameterType != typeof(Vector3) || ps[1].ParameterType != typeof(Minimap.PinType) || ps[2].ParameterType != typeof(string))
                throw new Exception("Minimap.AddPin changed");
            addArgs = new object[ps.Length]; // optional tail: defaults
            // Each extra parameter gets its declared default, or default(T) for value types and
            // null for references; with seven parameters, slots 5 and 6 are filled here.
            for (int i = 5; i < ps.Length; i++)
                addArgs[i] = ps[i].HasDefaultValue && ps[i].DefaultValue != null ? ps[i].DefaultValue
                    : ps[i].ParameterType.IsValueType ? Activator.CreateInstance(ps[i].ParameterType) : null;

            mSimilar = typeof(Minimap).GetMethod("HaveSimilarPin", Flags, null,
                new[] { typeof(Vector3), typeof(Minimap.PinType), typeof(string), typeof(bool) }, null);

            MethodInfo fill = win.GetMethod("Fill", Flags, null, Type.EmptyTypes, null)
                ?? throw new Exception("TreasureMapWindow.Fill missing");
            Plugin.Harmony.Patch(fill, postfix: new HarmonyMethod(typeof(TreasurePinFix), "Pin"));
            return "applied";
        }

        public static void Pin(object __instance)
        {
            try
            {
                ItemDrop.ItemData it = fItem.GetValue(__instance) as ItemDrop.ItemData;
                if (it == null || Minimap.instance == null) return;
                object[] a = { it, null };
                // StateOf's second parameter is by ref, so Invoke writes the record back into
                // a[1]; only state 0 with a record present gets a pin.
                if (Convert.ToInt32(mState.Invoke(null, a)) != 0 || a[1] == null) return;
                Vector3 pos = (Vector3)fPos.GetValue(a[1]);
                string kind = mKind != null ? mKind.Invoke(null, new object[] { it }) as string : null;
                const string tag = "Treasure";
                // The label is Treasure, or Treasure (K) when KindOf returns a non-empty kind K.
                string label = tag + (string.IsNullOrEmpty(kind) ? string.Empty : " (" + kind + ")");

                if (mSimilar != null && (bool)mSimilar.Invoke(Minimap.instance, new object[] { pos, Minimap.PinType.Icon3, label, true }))
                    return; // already marked
                object[] args = (object[])addArgs.Clone();
                args[0] = pos; args[1] = Minimap.PinType.Icon3; args[2] = label; args[3] = true; args[4] = false;
                mAddPin.Invoke(Minimap.instance, args);
                // The log shows x and z rounded to whole units.
                Plugin.Log.LogInfo("PoV: treasure map pins: pinned " + label + " at " + pos.x.ToString("0") + ", " + pos.z.ToString("0"));
            }
            catch (Exception e) { Plugin.Log.LogWarning("PoV: treasure map pins: " + e.Message); }
        }
    }
}
