using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dalneto.Core;

public static class SignedDocuments
{
    public static ReleaseManifest Release(string json, string publicKey, string appId, string currentVersion, DateTimeOffset now, bool signed, string architecture) => throw new NotImplementedException();
    public static bool RolloutEligible(ReleaseManifest manifest, string cohort) => throw new NotImplementedException();
}
