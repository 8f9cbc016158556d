/*
 * Finds the one method whose IL both calls the badge locked getter and stores the status field, so
 * DisplayPatch can transpile it. The entry method is used directly when it contains that loop.
 * Otherwise, Resolve checks the parameterless IEnumerator instance methods that the entry calls on
 * its own type, and inspects each one's compiler-generated MoveNext. For an iterator match,
 * OwnerField is the state-machine field holding the owning instance, which the patch loads to
 * reach the object that the entry method would have used.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;

namespace QuietBadges
{
    internal sealed class BadgeBuildHook
    {
        public MethodInfo Method { get; }
        public FieldInfo OwnerField { get; }

        private BadgeBuildHook(MethodInfo method, FieldInfo ownerField = null) { Method = method; OwnerField = ownerField; }

        public static BadgeBuildHook Resolve(MethodInfo entry, MethodInfo lockedGetter, FieldInfo status)
        {
            List<CodeInstruction> code = PatchProcessor.GetOriginalInstructions(entry);
            if (HasBadgeLoop(code, lockedGetter, status)) return new BadgeBuildHook(entry);

            // Otherwise the badge loop may live in an iterator state machine started by the entry method.
            // Accept it only if the iterator captures exactly one reference to the owning instance.
            var candidates = new List<BadgeBuildHook>();
            // Distinct stops an iterator that is called twice from counting as two candidates,
            // which would fail the uniqueness check.
            foreach (var call in code.Where(i => i.opcode == OpCodes.Call || i.opcode == OpCodes.Callvirt).Select(i => i.operand).OfType<MethodInfo>().Distinct())
            {
                if (call.DeclaringType != entry.DeclaringType || call.IsStatic || call.GetParameters().Length != 0 || call.ReturnType != typeof(IEnumerator)) continue;
                Type machine = call.GetCustomAttribute<IteratorStateMachineAttribute>()?.StateMachineType;
                if (machine == null || machine.DeclaringType != entry.DeclaringType || !machine.IsDefined(typeof(CompilerGeneratedAttribute), false) || !typeof(IEnumerator).IsAssignableFrom(machine)) continue;
                MethodInfo moveNext = AccessTools.DeclaredMethod(machine, "MoveNext", Type.EmptyTypes);
                if (moveNext == null || moveNext.IsStatic || moveNext.ReturnType != typeof(bool)) continue;
                List<CodeInstruction> body = PatchProcessor.GetOriginalInstructions(moveNext);
                if (!HasBadgeLoop(body, lockedGetter, status)) continue;
                // The captured owner must be the only field typed as the entry's declaring type.
                // If there are none or several, the owner is ambiguous and the iterator is
                // skipped.
                FieldInfo[] owners = machine.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                    .Where(f => f.FieldType == entry.DeclaringType).ToArray();
                if (owners.Length != 1) continue;
                FieldInfo owner = owners[0];
                List<CodeInstruction> creator = PatchProcessor.GetOriginalInstructions(call);
                // Pairs each instruction with its successor to find ldarg.0 followed directly by a
                // store into the owner field, meaning the iterator method writes its own instance
                // into the state machine.
                bool starts = creator.Zip(creator.Skip(1), (a, b) => a.opcode == OpCodes.Ldarg_0 && b.opcode == OpCodes.Stfld && Equals(b.operand, owner)).Any(v => v);
                bool reads = body.Any(i => i.opcode == OpCodes.Ldfld && Equals(i.operand, owner));
                if (starts && reads) candidates.Add(new BadgeBuildHook(moveNext, owner));
            }
            // Zero or several matches throw, so the patch is never applied to an uncertain method.
            if (candidates.Count != 1) throw new NotSupportedException("A unique supported badge-building loop was not found; hiding is disabled.");
            return candidates[0];
        }

        private static bool HasBadgeLoop(IEnumerable<CodeInstruction> body, MethodInfo getter, FieldInfo status) =>
            body.Any(i => i.Calls(getter)) && body.Any(i => i.opcode == OpCodes.Stfld && Equals(i.operand, status));
    }
}
