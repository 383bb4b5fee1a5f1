// STAND-IN for the obfuscator's runtime (SmartAssembly.HouseOfCards.Strings). It decodes
// nothing: every hidden string becomes a stable placeholder token built from its number, so
// that string number 5297 reads "s5297". The cloud stand-in (stubs/CloudServer) uses the same
// tokens for element names and paths.
using System;
using System.Reflection;

namespace SmartAssembly.HouseOfCards
{
    public static class Strings
    {
        /// <summary>
        /// The placeholder token for string number <paramref name="number"/>.
        /// </summary>
        public static string Token(int number)
        {
            return "s" + number;
        }

        /// <summary>
        /// Fills the static GetString delegate fields of <paramref name="type"/> with Token.
        /// </summary>
        public static void CreateGetStringDelegate(Type type)
        {
            MethodInfo token = typeof(Strings).GetMethod("Token");
            foreach (FieldInfo field in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (field.FieldType.Name == "GetString" && typeof(Delegate).IsAssignableFrom(field.FieldType))
                {
                    field.SetValue(null, Delegate.CreateDelegate(field.FieldType, token));
                }
            }
        }
    }
}
