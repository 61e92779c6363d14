using System;
using System.Reflection;
using Newtonsoft.Json.Serialization;

namespace DravaZo.Workflow
{
    /// <summary>
    /// Reads the type names saved in workflow and settings files, whichever runtime and assembly
    /// names wrote them: .NET Core's System.Private.CoreLib is read as mscorlib, and a type of any
    /// assembly whose name starts with DravaZo is looked up by its full name in the engine
    /// (DravaZoWorkflow) and then in the SDK (DravaZo.Integrations). Names are written as the
    /// assembly's short name and the type's full name.
    /// </summary>
    public class NetCoreSerializationBinder : ISerializationBinder
    {
        private static readonly Assembly engineAssembly = typeof(NetCoreSerializationBinder).Assembly;
        private static readonly Assembly sdkAssembly = typeof(DravaZo.Integrations.IMessage).Assembly;

        public Type BindToType(string assemblyName, string typeName)
        {
            var name = assemblyName == null ? typeName : typeName + ", " + assemblyName;
            return Type.GetType(name, ResolveAssembly, ResolveType, true);
        }

        public void BindToName(Type serializedType, out string assemblyName, out string typeName)
        {
            assemblyName = serializedType.Assembly.GetName().Name;
            typeName = serializedType.FullName;
        }

        private static Assembly ResolveAssembly(AssemblyName assemblyName)
        {
            if (assemblyName.Name == "System.Private.CoreLib")
            {
                return typeof(object).Assembly;
            }
            if (assemblyName.Name.StartsWith("DravaZo", StringComparison.Ordinal))
            {
                return engineAssembly;
            }
            return Assembly.Load(assemblyName);
        }

        private static Type ResolveType(Assembly assembly, string typeName, bool ignoreCase)
        {
            if (assembly == null)
            {
                return Type.GetType(typeName, false, ignoreCase);
            }
            if (assembly == engineAssembly)
            {
                return engineAssembly.GetType(typeName, false, ignoreCase) ?? sdkAssembly.GetType(typeName, false, ignoreCase);
            }
            return assembly.GetType(typeName, false, ignoreCase);
        }
    }
}
