/*
 * Enumerates the stages an update preparation can report, in declared order Downloading,
 * Verifying, Extracting and Checking, plus Retrying and FullPackage.
 */
using System.Buffers;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dalneto.Desktop.Services;

public enum UpdatePreparationStage
{
    Downloading,
    Verifying,
    Extracting,
    Checking,
    Retrying,
    FullPackage,
}
