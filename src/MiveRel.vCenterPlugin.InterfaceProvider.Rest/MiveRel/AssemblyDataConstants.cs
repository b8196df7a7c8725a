/*
 * Holds the assembly description, product and title text as compile-time string constants.
 */
using System;

namespace MiveRel
{
    class AssemblyDataConstants
    {
        public const String AssemblyDescription = "";
        public const String AssemblyProduct = "*TODO:";
        public const String AssemblyTitle = "*TODO:";
    }
}
