/*
 * Static class that holds only a private ModuleHandle and a private character array, and has no
 * methods.
 */
using System;

namespace SmartAssembly.HouseOfCards
{
    public static class MemberRefsProxy
    {
        private static ModuleHandle moduleHandle;

        private static char[] symbols;
    }
}
