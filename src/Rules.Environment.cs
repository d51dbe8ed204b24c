using System;

namespace PovStrongboxes;

public static partial class Rules
{
    /// <summary>Test worlds and characters are named with the VFTest prefix, such as VFTestWorld and VFTester.</summary>
    public static bool HasTestPrefix(string name) => name?.StartsWith("VFTest", StringComparison.Ordinal) == true;
}
