/*
 * Looks up each serialized type name in the executing assembly, whatever assembly name the stream
 * recorded.
 */
using System;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Reflection;

public sealed class VersionDeserializationBinder : System.Runtime.Serialization.SerializationBinder
{
    public override Type BindToType(string assemblyName, string typeName)
    {
        if (!String.IsNullOrEmpty(assemblyName) && !String.IsNullOrEmpty(typeName))
        {
            assemblyName = Assembly.GetExecutingAssembly().FullName;

            // The following line of code returns the type.
            return Type.GetType(String.Format("{0}, {1}", typeName, assemblyName));
        }

        // Either name empty returns null instead of a type.
        return null;
    }
}
