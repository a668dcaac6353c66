using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dalneto.Core;

public static class LinuxPlatform
{
    public static void Run(string file, IReadOnlyList<string> arguments) => throw new NotImplementedException();
    public static void RegisterDesktop(bool enabled, bool startup, string executable) => throw new NotImplementedException();
    public static bool CanUseTun => throw new NotImplementedException();
    public static string Executable(string name) => throw new NotImplementedException();
}
