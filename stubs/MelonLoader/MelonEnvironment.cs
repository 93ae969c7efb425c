// Stand-in for MelonLoader's folders: UserData under the current folder, or where a test points it.
using System;
using System.IO;

namespace MelonLoader.Utils;

public static class MelonEnvironment
{
    public static string UserDataDirectory { get; set; } = Path.Combine(Environment.CurrentDirectory, "UserData");
}
