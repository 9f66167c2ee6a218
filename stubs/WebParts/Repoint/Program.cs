// Build step: points the running copy of JalmeVia.dll at the WebParts stand-in. Every type reference whose
// scope is System.Web and whose full name the stand-in defines gets the stand-in as its scope; member
// references follow their type. Usage: Repoint <assembly to rewrite> <stand-in assembly>
using System;
using System.Collections.Generic;
using System.IO;
using Mono.Cecil;

namespace Repoint
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: Repoint <assembly to rewrite> <stand-in assembly>");
                return 2;
            }
            string target = args[0];
            HashSet<string> defined = new HashSet<string>();
            AssemblyNameReference standIn;
            using (AssemblyDefinition stubs = AssemblyDefinition.ReadAssembly(args[1]))
            {
                foreach (TypeDefinition type in stubs.MainModule.Types)
                {
                    if (type.IsPublic)
                    {
                        defined.Add(type.FullName);
                    }
                }
                standIn = new AssemblyNameReference(stubs.Name.Name, stubs.Name.Version);
            }

            // Symbols are read and rewritten only when a .pdb lies beside the assembly. InMemory
            // reads the whole file, so Write can replace the same path while the module is open.
            bool symbols = File.Exists(Path.ChangeExtension(target, ".pdb"));
            ReaderParameters reading = new ReaderParameters { InMemory = true, ReadSymbols = symbols };
            using (ModuleDefinition module = ModuleDefinition.ReadModule(target, reading))
            {
                int count = 0;
                foreach (TypeReference reference in module.GetTypeReferences())
                {
                    if (reference.Scope.Name == "System.Web" && defined.Contains(reference.FullName))
                    {
                        reference.Scope = AddReference(module, standIn);
                        count++;
                    }
                }
                // With no match the file is left untouched.
                if (count > 0)
                {
                    module.Write(target, new WriterParameters { WriteSymbols = symbols });
                }
                Console.WriteLine("Repoint: " + count + " type references of " + Path.GetFileName(target) + " now point at " + standIn.Name);
            }
            return 0;
        }

        /// <summary>
        /// Returns the module's existing reference of that name, so every match shares one
        /// reference; only the first call adds it.
        /// </summary>
        private static AssemblyNameReference AddReference(ModuleDefinition module, AssemblyNameReference standIn)
        {
            foreach (AssemblyNameReference reference in module.AssemblyReferences)
            {
                if (reference.Name == standIn.Name)
                {
                    return reference;
                }
            }
            module.AssemblyReferences.Add(standIn);
            return standIn;
        }
    }
}
