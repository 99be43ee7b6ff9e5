/*
 * Reports the name and version of the calling assembly and of each assembly it references. Every
 * assembly goes through GetAssemblyData, which marks it internal from InternalAssemblyAttribute
 * and picks its version string. AssemblyDetails splits the references into internal and external
 * lists on demand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace CommonUtils {
    public class AssemblyUtils {
        public static AssemblyDetails GetCurrentAssemblyDetails() {
            // Resolves to the assembly whose code called this method, not this utility assembly,
            // so the results describe the caller.
            var curAsm = Assembly.GetCallingAssembly();
            var result = new AssemblyDetails();
            result.AssemblyData = GetAssemblyData(curAsm);
            result.ReferenceAssemblyData = new List<AssemblyData>();
            var refAssemblies = curAsm?.GetReferencedAssemblies();
            foreach (var item in refAssemblies) {
                // Loading a referenced name throws if it cannot be resolved, which aborts the
                // whole call.
                result.ReferenceAssemblyData.Add(GetAssemblyData(Assembly.Load(item)));
            }

            return result;
        }

        public static AssemblyData GetAssemblyData(Assembly assembly) {
            if (assembly == null)
                return null;
            var result = new AssemblyData();
            var asmName = assembly.GetName();
            result.Name = asmName.Name;
            var att = Attribute.GetCustomAttribute(assembly, typeof(InternalAssemblyAttribute)) as InternalAssemblyAttribute;
            if (att?.IsInternal ?? false) {
                result.IsInternal = true;
                var versAtt = Attribute.GetCustomAttribute(assembly, typeof(AssemblyInformationalVersionAttribute)) as AssemblyInformationalVersionAttribute;
                // Internal assemblies prefer a non-blank informational version and otherwise fall
                // back to the numeric assembly version, the only choice for external ones.
                result.Version = !string.IsNullOrWhiteSpace(versAtt?.InformationalVersion) 
                    ? versAtt.InformationalVersion 
                    : asmName.Version.ToString();
            } else {
                result.Version = asmName.Version.ToString();
            }
            return result;
        }

        [AttributeUsage(AttributeTargets.Assembly)]
        public class InternalAssemblyAttribute : Attribute {
            public bool IsInternal { get; private set; }

            /// <summary>
            /// Accepts text such as "true" or "False", parsed case-insensitively by bool.TryParse;
            /// any other text leaves IsInternal false.
            /// </summary>
            public InternalAssemblyAttribute(string isInternal) {
                if (bool.TryParse(isInternal, out var value))
                {
                    IsInternal = value;
                }
            }
        }

        public class AssemblyDetails {
            public AssemblyData AssemblyData { get; set; }
            public List<AssemblyData> ReferenceAssemblyData { get; set; }
            /// <summary>
            /// Both views filter again on every read and return a new list, or null when
            /// ReferenceAssemblyData is unset.
            /// </summary>
            public List<AssemblyData> InternalReferenceAssemblyData => ReferenceAssemblyData?.Where(query => query.IsInternal).ToList();
            public List<AssemblyData> ExternalReferenceAssemblyData => ReferenceAssemblyData?.Where(query => !query.IsInternal).ToList();
        }

        public class AssemblyData {
            public string Name { get; set; }
            public string Version { get; set; }
            public bool IsInternal { get; set; }
        }
    }
}
