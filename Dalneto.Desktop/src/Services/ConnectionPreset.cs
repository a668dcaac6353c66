/*
 * Immutable record bundling a named connection setup (mode, LAN bypass, automatic selection,
 * network policy) with optional subscription and server ids, which default to null.
 */
using System.Collections.Generic;
using System.Net.Http.Headers;
using System.Text.Json;
using Dalneto.Core;

namespace Dalneto.Desktop.Services;

public sealed record ConnectionPreset(
    string Id,
    string Name,
    ConnectionMode Mode,
    bool BypassLan,
    bool AutomaticSelection,
    NetworkPolicy Policy,
    string? SubscriptionId = null,
    string? ServerId = null);
