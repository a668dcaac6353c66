using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dalneto.Core;

public static class SubscriptionParser
{
    public static ImportResult Parse(string content) => throw new NotImplementedException();
    public static ServerProfile ValidateProfile(ServerProfile profile) => throw new NotImplementedException();
}
