using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dalneto.Core;

public static class ProfileSelection
{
    public static bool IsNativeAutomatic(ServerProfile profile) => throw new NotImplementedException();
}
