/*
 * Checks from the plug-in's start log that it registered its patches and loaded, and that each
 * patch class that failed did so only through its own IL check. The log is cut into one block per
 * entry, and the number of blocks that name a failed patch class must equal the failed count in
 * the summary line. For each such block, the class is looked up in the plug-in assembly. What the
 * block's exception shows decides which kind of class the failure must come from, and that is then
 * checked by reflection on the class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using Xunit;

namespace UltraMisery.Tests
{
    [Collection(PluginCollection.Name)]
    public sealed class RegistrationTests
    {
        private readonly PluginFixture fixture;

        public RegistrationTests(PluginFixture fixture) => this.fixture = fixture;

        /// <summary>
        /// A class may fail only where its own transpiler or IL-scanning TargetMethods threw on the
        /// stand-in's plain bodies; a missing member makes Harmony or reflection throw instead.
        /// </summary>
        [Fact]
        public void EveryFailedPatchClassWasRejectedByItsOwnIlCheck()
        {
            string log = fixture.StartLog;
            // Group 1 captures the succeeded count and group 2 the failed count; passing the log
            // as the message prints the whole start output if the line is missing.
            Match summary = Regex.Match(log, @"UltraMisery patch registration finished: (\d+) succeeded, (\d+) failed\.");
            Assert.True(summary.Success, log);
            Assert.Contains("UltraMisery 0.2.8 loaded.", log);

            // The lookahead splits before every line that opens with "[" without consuming it, so
            // each block is one log entry together with its stack-trace lines.
            string[] blocks = Regex.Split(log, @"(?m)^(?=\[)").Where(b => b.Contains("] Patch class ")).ToArray();
            // With "2 failed" in the summary, exactly two entries must report a failed patch
            // class.
            Assert.Equal(int.Parse(summary.Groups[2].Value), blocks.Length);
            Assembly src = typeof(Plugin).Assembly;
            foreach (string block in blocks)
            {
                string className = Regex.Match(block, @"Patch class (\S+) failed:").Groups[1].Value;
                // Passing true makes an unknown class name throw, which fails the test instead of
                // returning null.
                Type type = src.GetType(className, true);
                // Captures the first "at" frame under the exception message line; if that frame is
                // in UltraMisery code, the class's own code raised the error.
                Match thrown = Regex.Match(block, @"System\.InvalidOperationException: [^\r\n]*\r?\n\s+at (\S+)");
                if (thrown.Success && thrown.Groups[1].Value.StartsWith("UltraMisery."))
                    Assert.True(Declares(type, "Transpiler", typeof(HarmonyTranspiler)) || Declares(type, "TargetMethods", typeof(HarmonyTargetMethods)),
                        className + " threw its own layout error but neither rewrites nor scans IL:\n" + block);
                else
                    Assert.True(block.Contains("Undefined target method") && ScansMethodBodies(type) && !TargetMethods(type).Any(),
                        className + " failed for another reason than its own IL check:\n" + block);
            }
        }

        /// <summary>
        /// Either a method with the given name or one carrying the Harmony attribute is enough.
        /// </summary>
        private static bool Declares(Type type, string name, Type attribute) =>
            type.GetMethods(AccessTools.all).Any(m => m.Name == name || m.IsDefined(attribute));

        /// <summary>
        /// Single throws unless exactly one method is named TargetMethods; it is invoked as static
        /// with no arguments.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods(Type type) =>
            (IEnumerable<MethodBase>)type.GetMethods(AccessTools.all).Single(m => m.Name == "TargetMethods").Invoke(null, null);

        /// <summary>True when the class or its compiler-made helpers read method bodies (GetMethodBody) to pick targets.</summary>
        private static bool ScansMethodBodies(Type type) =>
            new[] { type }.Concat(type.GetNestedTypes(AccessTools.all))
                .SelectMany(t => t.GetMethods(AccessTools.all | BindingFlags.DeclaredOnly))
                .Where(m => m.GetMethodBody() != null)
                .SelectMany(m => PatchProcessor.GetOriginalInstructions(m))
                .Any(i => i.operand is MethodInfo called && called.Name == nameof(MethodBase.GetMethodBody));
    }
}
