using System;
using System.Runtime.Serialization;

namespace Ixtelin.Emily.Common
{
    /// <summary>
    /// Lets a BinaryFormatter that reads the elevated-launch pipe make an RzProcess and nothing
    /// else; any other type in a message is a SerializationException.
    /// </summary>
    public sealed class RzProcessBinder : SerializationBinder
    {
        public override Type BindToType(string assemblyName, string typeName)
        {
            if (typeName == typeof(RzProcess).FullName)
                return typeof(RzProcess);
            throw new SerializationException(string.Format("{0} is not an RzProcess", typeName));
        }
    }
}
