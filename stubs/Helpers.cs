// Stand-in for the mod loader's helpers (Celeste.Mod.Helpers) that the mod calls: best-fit IL
// pattern search and the fake entry assembly that answers for the game's and the mods' types.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Mono.Cecil.Cil;
using MonoMod.Cil;

namespace Celeste.Mod.Helpers {
    public static class ILCursorExtensions {
        public static void GotoNextBestFit(this ILCursor cursor, MoveType moveType, params Func<Instruction, bool>[] predicates) {
            if (!cursor.TryGotoNextBestFit(moveType, predicates)) {
                throw new KeyNotFoundException($"No match after instruction {cursor.Index} of {cursor.Context.Method.FullName}");
            }
        }

        public static void GotoPrevBestFit(this ILCursor cursor, MoveType moveType, params Func<Instruction, bool>[] predicates) {
            if (!TryGotoBestFit(cursor, moveType, false, predicates)) {
                throw new KeyNotFoundException($"No match before instruction {cursor.Index} of {cursor.Context.Method.FullName}");
            }
        }

        public static bool TryGotoNextBestFit(this ILCursor cursor, MoveType moveType, params Func<Instruction, bool>[] predicates) =>
            TryGotoBestFit(cursor, moveType, true, predicates);

        /// <summary>
        /// Finds the predicates matched in order with the fewest instructions between the first and
        /// the last; a tie goes to the match nearest the cursor. A forward match starts at or after
        /// the cursor, a backward one ends before it.
        /// </summary>
        private static bool TryGotoBestFit(ILCursor cursor, MoveType moveType, bool forward, Func<Instruction, bool>[] predicates) {
            var instrs = cursor.Instrs;
            int bestStart = -1, bestEnd = -1;
            for (int start = 0; start < instrs.Count; start++) {
                if (!predicates[0](instrs[start])) {
                    continue;
                }
                int end = start;
                for (int p = 1; p < predicates.Length && end < instrs.Count; p++) {
                    do {
                        end++;
                    } while (end < instrs.Count && !predicates[p](instrs[end]));
                }
                if (end >= instrs.Count) {
                    break;
                }
                if (forward ? start < cursor.Index : end >= cursor.Index) {
                    continue;
                }
                int span = end - start, bestSpan = bestEnd - bestStart;
                if (bestStart < 0 || span < bestSpan || (span == bestSpan && !forward)) {
                    bestStart = start;
                    bestEnd = end;
                }
            }
            if (bestStart < 0) {
                return false;
            }
            cursor.Index = moveType == MoveType.After ? bestEnd + 1 : bestStart;
            return true;
        }
    }

    /// <summary>Answers type lookups for the game and every loaded assembly that builds on it (the mods).</summary>
    public class FakeAssembly : Assembly {
        private static readonly FakeAssembly instance = new();

        public static Assembly GetFakeEntryAssembly() => instance;

        public static IEnumerable<Assembly> GameAndMods() {
            Assembly game = typeof(Player).Assembly;
            return AppDomain.CurrentDomain.GetAssemblies()
                .Where(assembly => assembly == game || assembly.GetReferencedAssemblies().Any(name => name.Name == game.GetName().Name));
        }

        public override Type GetType(string name, bool throwOnError, bool ignoreCase) =>
            GameAndMods().Select(assembly => assembly.GetType(name, false, ignoreCase)).FirstOrDefault(type => type != null)
            ?? (throwOnError ? throw new TypeLoadException(name) : null);
    }
}
