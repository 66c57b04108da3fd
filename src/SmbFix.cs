using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace ValsaNor
{
    public static class SmbFix
    {
        // --- helpers that run inside the host's middle-click / equip logic ---

        private static Func<KeyCode, bool, bool> getKey;

        public static bool IsShieldLike(ItemDrop.ItemData.ItemType t) =>
            t == ItemDrop.ItemData.ItemType.Shield || t == ItemDrop.ItemData.ItemType.OneHandedWeapon;

        public static bool ShiftHeld() =>
            getKey(KeyCode.LeftShift, false) || getKey(KeyCode.RightShift, false);

        public static string Apply(Assembly smb)
        {
            var zInput = AccessTools.TypeByName("ZInput") ?? throw new Exception("ZInput missing");
            // This is bound before any patch goes in, because patched middle-click code calls
            // ShiftHeld.
            getKey = (Func<KeyCode, bool, bool>)Delegate.CreateDelegate(typeof(Func<KeyCode, bool, bool>),
                AccessTools.Method(zInput, "GetKey", new[] { typeof(KeyCode), typeof(bool) }) ?? throw new Exception("ZInput.GetKey missing"));

            int total = 0, methods = 0;

            // every method in every ShieldMeBruh* type that compares item kind against Shield
            var targets = new List<MethodBase>();
            var flags = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            foreach (var t in AccessTools.GetTypesFromAssembly(smb))
            {
                if (t.FullName == null || !t.FullName.StartsWith("ShieldMeBruh")) continue;
                foreach (MethodBase m in t.GetMethods(flags).Cast<MethodBase>().Concat(t.GetConstructors(flags)))
                {
                    if (m.IsAbstract || m.ContainsGenericParameters || m.GetMethodBody() == null) continue;
                    List<CodeInstruction> body;
                    // Methods whose IL cannot be read are skipped instead of failing the whole
                    // pass.
                    try { body = PatchProcessor.GetOriginalInstructions(m); } catch { continue; }
                    // The hook methods are kept even without a Shield comparison, because steps 2
                    // and 3 must still run on them.
                    bool anchor = (t.Name == "AutoShield" && m.Name == "OnMiddleClick") ||
                                  (t.Name == "HumanoidEquipItemPatch" && m.Name == "Postfix");
                    if (!anchor && CountShieldChecks(body) == 0) continue;
                    targets.Add(m);
                }
            }

            var mid = targets.FirstOrDefault(m => m.DeclaringType.Name == "AutoShield" && m.Name == "OnMiddleClick");
            var eq = targets.FirstOrDefault(m => m.DeclaringType.Name == "HumanoidEquipItemPatch" && m.Name == "Postfix");
            if (mid == null || eq == null) throw new Exception("middle-click or equip hook missing");
            // Both layouts are checked before anything is patched, so a mismatch throws with
            // nothing applied.
            if (!FindMiddleAnchors(PatchProcessor.GetOriginalInstructions(mid), out _, out _)) throw new Exception("middle-click code changed");
            if (EquipCalls(PatchProcessor.GetOriginalInstructions(eq)).Count == 0) throw new Exception("equip hook changed");

            var patched = new List<MethodBase>();
            try
            {
                foreach (var m in targets)
                {
                    // The transpiler increments Hits while Patch runs, so the count is reset first
                    // and read afterwards.
                    Plugin.Hits[m] = 0;
                    Plugin.Harmony.Patch(m, transpiler: new HarmonyMethod(typeof(SmbFix), nameof(Transpile)));
                    patched.Add(m);
                    total += Plugin.Hits[m];
                    methods++;
                }
            }
            catch { foreach (var m in patched) Plugin.Harmony.Unpatch(m, HarmonyPatchType.Transpiler, Plugin.Guid); throw; }
            return "applied (" + methods + " methods, " + total + " changes)";
        }

        private static bool ShieldCheck(List<CodeInstruction> c, int k) =>
            Plugin.LdFld(c[k], "m_itemType") && Plugin.LoadsInt(c[k + 1], (int)ItemDrop.ItemData.ItemType.Shield) &&
            (c[k + 2].opcode == OpCodes.Beq || c[k + 2].opcode == OpCodes.Beq_S || c[k + 2].opcode == OpCodes.Bne_Un || c[k + 2].opcode == OpCodes.Bne_Un_S || c[k + 2].opcode == OpCodes.Ceq);

        private static int CountShieldChecks(List<CodeInstruction> c)
        {
            int n = 0;
            for (int i = 0; i + 2 < c.Count; i++) if (ShieldCheck(c, i)) n++;
            return n;
        }

        // AutoShield's middle-click handler: the kind check and the code that reads the left-hand item
        private static bool FindMiddleAnchors(List<CodeInstruction> c, out int typeCheck, out int select)
        {
            typeCheck = -1; select = -1;
            for (int i = 0; i + 3 < c.Count; i++)
            {
                if (typeCheck < 0 && Plugin.IsLd(c[i]) && Plugin.LdFld(c[i + 1], "m_shared") && Plugin.LdFld(c[i + 2], "m_itemType") && Plugin.LoadsInt(c[i + 3], (int)ItemDrop.ItemData.ItemType.OneHandedWeapon)) typeCheck = i;
                if (select < 0 && Plugin.IsLd(c[i]) && Plugin.LdFld(c[i + 1], "m_leftItem")) select = i;
            }
            return typeCheck >= 0 && select >= 0;
        }

        // the EquipItem calls
        private static List<int> EquipCalls(List<CodeInstruction> c)
        {
            var calls = new List<int>();
            // The search starts at 3 because each hit later reads c[at - 2] and inserts at at - 3.
            for (int i = 3; i < c.Count; i++)
                if (c[i].opcode == OpCodes.Callvirt && Plugin.Calls(c[i], "EquipItem")) calls.Add(i);
            return calls;
        }

        private static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> ins, MethodBase original, ILGenerator gen)
        {
            var c = ins.ToList();
            var isShield = AccessTools.Method(typeof(SmbFix), nameof(IsShieldLike));

            // 1) any target: shield kind comparisons also match one-handed weapons
            for (int i = 0; i + 2 < c.Count; i++)
            {
                if (!ShieldCheck(c, i)) continue;
                // Swapping the constant load for a call to IsShieldLike consumes the item type
                // already on the stack and leaves a bool. For example, "ldfld m_itemType; ldc.i4
                // Shield; beq L" becomes "ldfld m_itemType; call IsShieldLike; brtrue L". The old
                // labels move across so jumps into the constant still land.
                c[i + 1] = new CodeInstruction(OpCodes.Call, isShield).WithLabels(c[i + 1].labels);
                var br = c[i + 2];
                // The bool already is the comparison result. So beq turns into brtrue, bne.un into
                // brfalse, and ceq into a nop.
                if (br.opcode == OpCodes.Beq || br.opcode == OpCodes.Beq_S) br.opcode = OpCodes.Brtrue;
                else if (br.opcode == OpCodes.Bne_Un || br.opcode == OpCodes.Bne_Un_S) br.opcode = OpCodes.Brfalse;
                else { br.opcode = OpCodes.Nop; br.operand = null; }
                Plugin.Hits[original]++;
            }

            // 2) middle-click: hold Shift to skip the kind check
            if (original.Name == "OnMiddleClick" && original.DeclaringType.Name == "AutoShield" && FindMiddleAnchors(c, out int typeCheck, out int select))
            {
                var keepShield = gen.DefineLabel();
                // The label is attached before InsertRange, so the shifted indexes don't matter.
                // With Shift held, control jumps from just before the kind check straight to the
                // left-hand item read. Jumps that went to the kind check land on the Shift test.
                c[select].labels.Add(keepShield);
                c.InsertRange(typeCheck, new[]
                {
                    new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(SmbFix), nameof(ShiftHeld))).MoveLabelsFrom(c[typeCheck]),
                    new CodeInstruction(OpCodes.Brtrue, keepShield)
                });
                Plugin.Hits[original]++;
            }

            // 3) equip hook: skip each equip call whose item is the one just equipped
            if (original.Name == "Postfix" && original.DeclaringType.Name == "HumanoidEquipItemPatch")
            {
                var calls = EquipCalls(c);
                // The final ret is the jump target for skipped calls, so nothing is inserted
                // without one.
                if (calls.Count > 0 && c[c.Count - 1].opcode == OpCodes.Ret)
                {
                    var endLabel = gen.DefineLabel();
                    c[c.Count - 1].labels.Add(endLabel);
                    for (int n = calls.Count - 1; n >= 0; n--)   // insert later ones first so earlier indexes stay valid
                    {
                        int at = calls[n];
                        var callCode = c[at - 2];
                        // This assumes the call's three preceding instructions load the receiver,
                        // the item, and one more argument. The copy of the item load is compared
                        // with argument 1. A match jumps to the final ret, so the rest of the
                        // method after that point is skipped too. Jumps that went to the receiver load
                        // land on the comparison.
                        c.InsertRange(at - 3, new[]
                        {
                            new CodeInstruction(callCode.opcode, callCode.operand).MoveLabelsFrom(c[at - 3]),   // load the item that call would equip
                            new CodeInstruction(OpCodes.Ldarg_1),
                            new CodeInstruction(OpCodes.Beq, endLabel)          // only when it is the same item
                        });
                        Plugin.Hits[original]++;
                    }
                }
            }
            return c;
        }
    }
}
