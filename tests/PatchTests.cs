/*
 * Loads the compiled ItemManagerModTemplate.dll from the test output, runs Patch on it, and
 * inspects the IL with Mono.Cecil. The helpers flatten every method body into one instruction
 * list, so they can count string literals, zero constants and ZRoutedRpc.Everybody loads across
 * the whole assembly or within one method named.
 */
using System;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Xunit;

namespace BELROLIA.SouthsilArmorCompatibility.Tests
{
    public class PatchTests
    {
        // The stand-in for SouthsilArmor 3.1.8's assembly, built from stubs/ into the test output.
        internal static readonly string StandIn = Path.Combine(AppContext.BaseDirectory, "ItemManagerModTemplate.dll");

        /// <summary>
        /// Reading from a MemoryStream of the bytes gives each test its own definition, so edits
        /// made in one test never reach the file or another test.
        /// </summary>
        private static AssemblyDefinition ReadStandIn() => AssemblyDefinition.ReadAssembly(new MemoryStream(File.ReadAllBytes(StandIn)));

        private static Instruction[] Instructions(AssemblyDefinition assembly, string method = null) =>
            assembly.MainModule.GetTypes().SelectMany(type => type.Methods)
                .Where(m => m.HasBody && (method == null || m.Name == method))
                .SelectMany(m => m.Body.Instructions).ToArray();

        private static int Strings(AssemblyDefinition assembly, string value, string method = null) =>
            Instructions(assembly, method).Count(i => i.OpCode == OpCodes.Ldstr && (string)i.Operand == value);

        private static int EverybodyLoads(AssemblyDefinition assembly) =>
            Instructions(assembly).Count(i => i.OpCode == OpCodes.Ldsfld && ((FieldReference)i.Operand).FullName == "System.Int64 ZRoutedRpc::Everybody");

        [Fact]
        public void PatchRewritesTheVersionRpcTargetAndRecipeIdentifiers()
        {
            AssemblyDefinition assembly = ReadStandIn();
            SouthsilArmorCompatibilityPatcher.Patch(ref assembly);
            var written = new MemoryStream();
            assembly.Write(written);
            written.Position = 0;
            // Reading the written stream back checks what Patch produces once serialized, not only
            // the definition in memory.
            AssemblyDefinition patched = AssemblyDefinition.ReadAssembly(written);

            Assert.Equal(new Version(3, 1, 8, 1), patched.Name.Version);
            Assert.Equal("3.1.8.1", patched.CustomAttributes.Single(a => a.AttributeType.Name == "AssemblyFileVersionAttribute").ConstructorArguments[0].Value);
            Assert.Equal(0, EverybodyLoads(patched));
            // The three 64-bit zero constants match the three Everybody loads the unpatched
            // assembly holds, as the last test counts.
            Assert.Equal(3, Instructions(patched).Count(i => i.OpCode == OpCodes.Ldc_I8 && (long)i.Operand == 0L));
            Assert.Equal(4, Strings(patched, "3.1.8.1"));
            Assert.Equal(0, Strings(patched, "3.1.8"));
            Assert.Equal(2, Strings(patched, "BlackMetal"));
            Assert.Equal(1, Strings(patched, "YggdrasilWood"));
            // Blackmetal disappears from Awake yet stays once in DescribeMaterial, so the rename
            // is limited to Awake's literals.
            Assert.Equal(0, Strings(patched, "Blackmetal", "Awake"));
            Assert.Equal(1, Strings(patched, "Blackmetal", "DescribeMaterial"));
        }

        [Fact]
        public void PatchRefusesAnAssemblyOfAnotherVersion()
        {
            AssemblyDefinition assembly = ReadStandIn();
            SouthsilArmorCompatibilityPatcher.Patch(ref assembly);

            Assert.Throws<InvalidOperationException>(() => SouthsilArmorCompatibilityPatcher.Patch(ref assembly));
        }

        [Fact]
        public void PatchEditsNothingWhenACountDoesNotMatch()
        {
            AssemblyDefinition assembly = ReadStandIn();
            // Renaming the one Yggdrasil literal makes that count zero, while every other count
            // still matches.
            Instructions(assembly).Single(i => i.OpCode == OpCodes.Ldstr && (string)i.Operand == "Yggdrasil").Operand = "Oak";

            var error = Assert.Throws<InvalidOperationException>(() => SouthsilArmorCompatibilityPatcher.Patch(ref assembly));
            Assert.Contains("expected 1 Yggdrasil recipe identifiers", error.Message);
            // The Everybody loads and the version are unchanged, so Patch checks every count
            // before it edits anything.
            Assert.Equal(3, EverybodyLoads(assembly));
            Assert.Equal(new Version(3, 1, 8, 0), assembly.Name.Version);
        }
    }
}
