/*
 * Checks and rewrites, in place, one plugin assembly that Mono.Cecil reads and writes. Initialize
 * finds the plugins directory and picks out the single copy whose SHA-256 matches a known original
 * or patched build. It stops if that copy is already patched. Otherwise it secures a verified
 * backup of the original, runs Patch into a temporary file, checks that output against the
 * expected patched digest, and only then swaps it over the installed file. Patch finds every
 * target instruction and attribute and checks their exact counts before changing any of them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace BELROLIA.SouthsilArmorCompatibility
{
    public static class SouthsilArmorCompatibilityPatcher
    {
        private const string SupportedAssemblyName = "ItemManagerModTemplate";
        private const string SupportedAssemblyVersion = "3.1.8.0";
        /// <summary>
        /// Uppercase hex digests compared exactly against Sha256 output; any of the three marks a
        /// file as recognised, but only this one counts as unpatched.
        /// </summary>
        private const string OriginalSha256 = "82E14F4823D68ED8A8444CD191DDFF270EE857270740B51F1943EF91A85464EE";
        private const string GeneratedPatchedSha256 = "184D1A04C0A135D3BE9D380C72BA926B5E0374CDC3E4100391FD005E04C57F4F";
        private const string LegacyPatchedSha256 = "AE822DEAF98A33EF5D6AC03375CE8D54351D804F6448CDF2DCA6FD9141E77FE6";

        public static IEnumerable<string> TargetDLLs => new string[0];

        public static void Initialize()
        {
            string pluginRoot = FindPluginRoot();
            string[] candidates = Directory.GetFiles(pluginRoot, "ItemManagerModTemplate.dll", SearchOption.AllDirectories);
            string[] verified = candidates.Where(path =>
            {
                string hash = Sha256(path);
                return hash == OriginalSha256 || hash == GeneratedPatchedSha256 || hash == LegacyPatchedSha256;
            }).ToArray();
            // Zero matches and several matches both abort, so an unknown build or a stray extra
            // copy leaves every file untouched.
            if (verified.Length != 1)
                throw new InvalidOperationException("Expected exactly one verified SouthsilArmor 3.1.8 assembly but found " + verified.Length + " among " + candidates.Length + " ItemManagerModTemplate.dll file(s). No file was modified.");

            string assemblyPath = verified[0];
            string firstHash = Sha256(assemblyPath);
            // Either patched digest means the work is already done, and nothing below runs.
            if (firstHash == GeneratedPatchedSha256 || firstHash == LegacyPatchedSha256)
            {
                Console.WriteLine("[SouthsilArmor Valheim 1.0 Compatibility Fix] Verified existing patched SouthsilArmor 3.1.8 DLL.");
                return;
            }

            string backup = assemblyPath + ".before-valheim-1.0-fix";
            // An existing backup is never overwritten; the hash check that follows rejects any
            // backup that is not the exact original.
            if (!File.Exists(backup))
                File.Copy(assemblyPath, backup, false);
            if (Sha256(backup) != OriginalSha256)
                throw new InvalidOperationException("The existing SouthsilArmor backup is not an exact original. No file was modified.");

            string temporary = assemblyPath + ".valheim-1.0-fix.tmp";
            // A temp file left over from an earlier run is removed so Write starts from nothing.
            if (File.Exists(temporary)) File.Delete(temporary);
            try
            {
                AssemblyDefinition assembly = AssemblyDefinition.ReadAssembly(assemblyPath);
                // The finally disposes the assembly even when Patch throws, and releases the
                // reader's hold on the installed file before it is hashed and replaced.
                try
                {
                    Patch(ref assembly);
                    assembly.Write(temporary);
                }
                finally { assembly.Dispose(); }
                string written = Sha256(temporary);
                // The output must match one exact digest, so the rewrite must reproduce the
                // expected bytes exactly from the original; any other result leaves the installed
                // file as it was.
                if (written != GeneratedPatchedSha256)
                    throw new InvalidOperationException("Patched SouthsilArmor output failed its exact SHA-256 check. Expected " + GeneratedPatchedSha256 + " but found " + written + ". The installed DLL was left unchanged.");

                // File.Replace moves the verified temp file into place without a further backup,
                // so the outer finally only finds a temp file to delete when a step failed before
                // this point.
                File.Replace(temporary, assemblyPath, null);
                if (Sha256(assemblyPath) != GeneratedPatchedSha256)
                    throw new InvalidOperationException("SouthsilArmor replacement did not verify after writing.");
                Console.WriteLine("[SouthsilArmor Valheim 1.0 Compatibility Fix] Installed and verified the guarded SouthsilArmor 3.1.8 repair. Original backup: " + backup);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }

        /// <summary>
        /// Tries BepInEx/plugins under the game's base directory first, then climbs from this
        /// patcher's own directory looking for an ancestor named BepInEx, in any case, that
        /// contains plugins. The climb checks the starting directory and at most seven parents. For
        /// example, a patcher in BepInEx/patchers/Fix checks Fix, then patchers, then BepInEx,
        /// where plugins is found. Every plugins path tried goes into the error message.
        /// </summary>
        private static string FindPluginRoot()
        {
            var attempted = new List<string>();
            string shipped = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BepInEx", "plugins");
            attempted.Add(shipped);
            if (Directory.Exists(shipped)) return shipped;

            string location = typeof(SouthsilArmorCompatibilityPatcher).Assembly.Location;
            if (!string.IsNullOrEmpty(location))
            {
                var directory = new DirectoryInfo(Path.GetDirectoryName(location));
                for (int i = 0; directory != null && i < 8; i++, directory = directory.Parent)
                {
                    if (!string.Equals(directory.Name, "BepInEx", StringComparison.OrdinalIgnoreCase)) continue;
                    string plugins = Path.Combine(directory.FullName, "plugins");
                    attempted.Add(plugins);
                    if (Directory.Exists(plugins)) return plugins;
                }
            }
            throw new InvalidOperationException("BepInEx/plugins was not found beside the game or the installed patcher. Checked: " + string.Join("; ", attempted) + ". SouthsilArmor was not modified.");
        }

        public static void Patch(ref AssemblyDefinition assembly)
        {
            if (assembly == null || assembly.Name.Name != SupportedAssemblyName || assembly.Name.Version.ToString() != SupportedAssemblyVersion)
                throw new InvalidOperationException("SouthsilArmor Valheim 1.0 Compatibility Fix supports only the verified original SouthsilArmor 3.1.8 assembly. The installed DLL was not modified.");

            var everybody = new List<Instruction>();
            var version = new List<Instruction>();
            var blackmetal = new List<Instruction>();
            var yggdrasil = new List<Instruction>();
            foreach (TypeDefinition type in AllTypes(assembly.MainModule.Types))
            foreach (MethodDefinition method in type.Methods)
            {
                if (!method.HasBody) continue;
                foreach (Instruction instruction in method.Body.Instructions)
                {
                    var field = instruction.Operand as FieldReference;
                    // Only a static load of the long field Everybody on ZRoutedRpc counts, matched
                    // by declaring type, name and field type.
                    if (instruction.OpCode == OpCodes.Ldsfld && field != null &&
                        field.DeclaringType.FullName == "ZRoutedRpc" &&
                        field.Name == "Everybody" &&
                        field.FieldType.FullName == "System.Int64")
                    {
                        everybody.Add(instruction);
                        continue;
                    }

                    if (instruction.OpCode != OpCodes.Ldstr) continue;
                    string value = instruction.Operand as string;
                    // Strings are collected only inside the named owner methods, so equal literals
                    // elsewhere are neither counted nor changed.
                    if (value == "3.1.8" && IsVersionOwner(method))
                        version.Add(instruction);
                    else if (value == "Blackmetal" && IsSouthsilAwake(method))
                        blackmetal.Add(instruction);
                    else if (value == "Yggdrasil" && IsSouthsilAwake(method))
                        yggdrasil.Add(instruction);
                }
            }

            RequireCount("ZRoutedRpc.Everybody references", everybody.Count, 3);
            RequireCount("Southsil compatibility version strings", version.Count, 4);
            RequireCount("Blackmetal recipe identifiers", blackmetal.Count, 2);
            RequireCount("Yggdrasil recipe identifiers", yggdrasil.Count, 1);

            // Matches the one-argument file-version attribute whose value is still 3.1.8.
            CustomAttribute[] fileVersion = assembly.CustomAttributes.Where(attribute =>
                attribute.AttributeType.FullName == "System.Reflection.AssemblyFileVersionAttribute" &&
                attribute.ConstructorArguments.Count == 1 &&
                (string)attribute.ConstructorArguments[0].Value == "3.1.8").ToArray();
            RequireCount("AssemblyFileVersion attributes", fileVersion.Length, 1);

            foreach (Instruction instruction in everybody)
            {
                // Ldc_I8 with 0L pushes an int64 just as the field load did, so the stack shape of
                // the surrounding code is unchanged.
                instruction.OpCode = OpCodes.Ldc_I8;
                instruction.Operand = 0L;
            }
            foreach (Instruction instruction in version) instruction.Operand = "3.1.8.1";
            foreach (Instruction instruction in blackmetal) instruction.Operand = "BlackMetal";
            foreach (Instruction instruction in yggdrasil) instruction.Operand = "YggdrasilWood";
            // CustomAttributeArgument is a struct, so the argument is replaced in the collection
            // rather than edited where it sits.
            fileVersion[0].ConstructorArguments[0] = new CustomAttributeArgument(assembly.MainModule.TypeSystem.String, "3.1.8.1");
            assembly.Name.Version = new Version(3, 1, 8, 1);

            Console.WriteLine("[SouthsilArmor Valheim 1.0 Compatibility Fix] Applied 11 guarded metadata and compatibility repairs to original SouthsilArmor 3.1.8.");
        }

        /// <summary>
        /// Owners of the version literal are the plugin type's static constructor and two named
        /// methods; Patch expects four matching literals across them in total.
        /// </summary>
        private static bool IsVersionOwner(MethodDefinition method) =>
            (method.DeclaringType.FullName == "ItemManagerModTemplate.ItemManagerModTemplatePlugin" && method.Name == ".cctor") ||
            (method.DeclaringType.FullName == "ItemManagerModTemplate.RegisterAndCheckVersion" && method.Name == "Prefix") ||
            (method.DeclaringType.FullName == "ItemManagerModTemplate.RpcHandlers" && method.Name == "RPC_ItemManagerModTemplate_Version");

        private static bool IsSouthsilAwake(MethodDefinition method) =>
            method.DeclaringType.FullName == "ItemManagerModTemplate.ItemManagerModTemplatePlugin" && method.Name == "Awake";

        /// <summary>
        /// Throws on any difference, too few or too many, and names the repair and both counts.
        /// </summary>
        private static void RequireCount(string repair, int actual, int expected)
        {
            if (actual != expected) throw new InvalidOperationException("SouthsilArmor Valheim 1.0 Compatibility Fix expected " + expected + " " + repair + " in original SouthsilArmor 3.1.8 but found " + actual + ". Nothing was patched.");
        }

        /// <summary>
        /// Hashes the file's bytes and returns uppercase hex without separators. For example, bytes
        /// 1A F0 give "1A-F0" from BitConverter and then "1AF0", the form the digest constants use.
        /// </summary>
        private static string Sha256(string path)
        {
            using (FileStream stream = File.OpenRead(path))
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
        }

        /// <summary>
        /// Module.Types lists only top-level types, so this walks nested types recursively, depth
        /// first, yielding each type before its nested ones.
        /// </summary>
        private static IEnumerable<TypeDefinition> AllTypes(IEnumerable<TypeDefinition> roots)
        {
            foreach (TypeDefinition type in roots)
            {
                yield return type;
                foreach (TypeDefinition nested in AllTypes(type.NestedTypes)) yield return nested;
            }
        }
    }
}
