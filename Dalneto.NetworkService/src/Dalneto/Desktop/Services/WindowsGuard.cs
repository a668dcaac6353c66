using System.ComponentModel;
using System.Security.Cryptography;
using System.Text;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.NetworkManagement.Ndis;
using Windows.Win32.NetworkManagement.WindowsFilteringPlatform;

namespace Dalneto.Desktop.Services;

/// <summary>
/// The kill switch: persistent WFP filters in the product's own sublayer that block every
/// connection except loopback, DHCP, the product's own programs and, once attached, the tunnel
/// adapter. The filters outlive the app, the network service and reboots until Disable removes
/// them. Changing them needs administrator rights (the network service runs as SYSTEM).
/// </summary>
public sealed unsafe class WindowsGuard
{
    private static readonly Guid SubLayer = new("8d3c61e2-5b0f-4f53-a1f6-3e9c2b7d4a10");

    private static readonly (string Name, Guid Layer, bool V6)[] Layers =
    [
        ("connect-v4", PInvoke.FWPM_LAYER_ALE_AUTH_CONNECT_V4, false),
        ("connect-v6", PInvoke.FWPM_LAYER_ALE_AUTH_CONNECT_V6, true),
        ("accept-v4", PInvoke.FWPM_LAYER_ALE_AUTH_RECV_ACCEPT_V4, false),
        ("accept-v6", PInvoke.FWPM_LAYER_ALE_AUTH_RECV_ACCEPT_V6, true),
    ];

    // Every filter has a key derived from its rule name, so the set on the system can be compared
    // with the set Enable writes without keeping any record of its own.
    private static readonly string[] Programs = ["program", "xray", "sing-box"];
    private static readonly HashSet<Guid> BaseKeys = Layers.SelectMany(l => new[] { "block", "loopback", "dhcp" }
        .Concat(Programs).Select(rule => Key(l.Name + "/" + rule))).ToHashSet();
    private static readonly HashSet<Guid> TunnelKeys = Layers.Select(l => Key(l.Name + "/tunnel")).ToHashSet();

    private readonly string? root;
    private readonly string? serviceRoot;

    /// <param name="root">The desktop program's folder (Welvifen.exe and engines/xray).</param>
    /// <param name="serviceRoot">The network service's folder (engines/sing-box).</param>
    /// Disable and ReadState need neither, so the --disable-guard helper passes none.
    public WindowsGuard(string root, string serviceRoot)
    {
        this.root = root;
        this.serviceRoot = serviceRoot;
    }

    public TunnelPhase ReadState()
    {
        var engine = Open();
        try
        {
            var present = OwnFilters(engine).Select(f => f.Key).ToHashSet();
            if (present.Count == 0) return TunnelPhase.Idle;
            var tunnelFilters = TunnelKeys.Count(present.Contains);
            if (!BaseKeys.IsSubsetOf(present) || present.Any(k => !BaseKeys.Contains(k) && !TunnelKeys.Contains(k))
                || tunnelFilters != 0 && tunnelFilters != TunnelKeys.Count)
                return TunnelPhase.Partial;
            return tunnelFilters == 0 ? TunnelPhase.Armed : TunnelPhase.Attached;
        }
        finally { PInvoke.FwpmEngineClose0(engine); }
    }

    /// <summary>Writes the whole set afresh in one transaction; a tunnel adapter that is up is
    /// let through at once, so enabling during a TUN session keeps it working.</summary>
    public void Enable()
    {
        if (root is null || serviceRoot is null) throw new InvalidOperationException("The guard needs the program folders.");
        string[] programs = [Path.Combine(root, "Welvifen.exe"), Path.Combine(root, "engines", "xray", "xray.exe"),
            Path.Combine(serviceRoot, "engines", "sing-box", "sing-box.exe")];
        var tunnel = TunnelLuid();
        Change(engine =>
        {
            Remove(engine, _ => true);
            AddSubLayer(engine);
            foreach (var (name, layer, v6) in Layers)
            {
                Add(engine, name + "/block", layer, FWP_ACTION_TYPE.FWP_ACTION_BLOCK, 0, []);
                var loopback = Scalar(PInvoke.FWPM_CONDITION_FLAGS, FWP_MATCH_TYPE.FWP_MATCH_FLAGS_ALL_SET, FWP_DATA_TYPE.FWP_UINT32, FWP_CONDITION_FLAGS.FWP_CONDITION_FLAG_IS_LOOPBACK);
                Add(engine, name + "/loopback", layer, FWP_ACTION_TYPE.FWP_ACTION_PERMIT, 10, [loopback]);
                // DHCP (v4: 68 to 67, v6: 546 to 547) keeps the physical adapter configured.
                Add(engine, name + "/dhcp", layer, FWP_ACTION_TYPE.FWP_ACTION_PERMIT, 10,
                [
                    Scalar(PInvoke.FWPM_CONDITION_IP_PROTOCOL, FWP_MATCH_TYPE.FWP_MATCH_EQUAL, FWP_DATA_TYPE.FWP_UINT8, 17),
                    Scalar(PInvoke.FWPM_CONDITION_IP_LOCAL_PORT, FWP_MATCH_TYPE.FWP_MATCH_EQUAL, FWP_DATA_TYPE.FWP_UINT16, v6 ? 546u : 68u),
                    Scalar(PInvoke.FWPM_CONDITION_IP_REMOTE_PORT, FWP_MATCH_TYPE.FWP_MATCH_EQUAL, FWP_DATA_TYPE.FWP_UINT16, v6 ? 547u : 67u),
                ]);
                // The desktop program resolves and reaches the server itself (DnsBootstrap), xray
                // carries the VPN to the server, and sing-box sends the routes that bypass it.
                for (var i = 0; i < Programs.Length; i++) AddProgram(engine, name + "/" + Programs[i], layer, programs[i]);
            }
            if (tunnel is { } luid) AddTunnel(engine, luid);
        });
    }

    /// <summary>Lets the current tunnel adapter through, replacing the permits of an earlier one.</summary>
    public void RefreshTunnel()
    {
        var luid = TunnelLuid() ?? throw new IOException("The tunnel adapter is not present.");
        Change(engine =>
        {
            Remove(engine, TunnelKeys.Contains);
            AddTunnel(engine, luid);
        });
    }

    /// <summary>Withdraws the tunnel permits; the blocking set stays.</summary>
    public void DetachTunnel() => Change(engine => Remove(engine, TunnelKeys.Contains));

    /// <summary>Removes every filter of the sublayer, whoever wrote it, and the sublayer itself.</summary>
    public void Disable() => Change(engine =>
    {
        Remove(engine, _ => true);
        var key = SubLayer;
        var result = PInvoke.FwpmSubLayerDeleteByKey0(engine, &key);
        if (result != FWP_E.FWP_E_SUBLAYER_NOT_FOUND) Check(result);
    });

    internal static Guid Key(string rule)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes("Welvifen kill switch/" + rule));
        // Marked as a name-based (version 5, RFC 4122 variant) GUID.
        hash[7] = (byte)(hash[7] & 0x0F | 0x50);
        hash[8] = (byte)(hash[8] & 0x3F | 0x80);
        return new Guid(hash.AsSpan(0, 16));
    }

    private static FWPM_ENGINE_HANDLE Open()
    {
        // A plain (not dynamic) session: what it adds stays after the handle closes.
        var session = new FWPM_SESSION0 { txnWaitTimeoutInMSec = 10000 };
        FWPM_ENGINE_HANDLE engine;
        Check(PInvoke.FwpmEngineOpen0(default, PInvoke.RPC_C_AUTHN_WINNT, null, &session, &engine));
        return engine;
    }

    private static void Change(Action<FWPM_ENGINE_HANDLE> change)
    {
        var engine = Open();
        try
        {
            Check(PInvoke.FwpmTransactionBegin0(engine, 0));
            try
            {
                change(engine);
                Check(PInvoke.FwpmTransactionCommit0(engine));
            }
            catch
            {
                PInvoke.FwpmTransactionAbort0(engine);
                throw;
            }
        }
        finally { PInvoke.FwpmEngineClose0(engine); }
    }

    private static List<(Guid Key, ulong Id)> OwnFilters(FWPM_ENGINE_HANDLE engine)
    {
        const uint page = 256;
        var found = new List<(Guid, ulong)>();
        HANDLE enumeration;
        Check(PInvoke.FwpmFilterCreateEnumHandle0(engine, null, &enumeration));
        try
        {
            uint count;
            do
            {
                FWPM_FILTER0** entries = null;
                Check(PInvoke.FwpmFilterEnum0(engine, enumeration, page, &entries, &count));
                try
                {
                    for (var i = 0; i < count; i++)
                        if (entries[i]->subLayerKey == SubLayer) found.Add((entries[i]->filterKey, entries[i]->filterId));
                }
                finally { if (entries != null) PInvoke.FwpmFreeMemory0((void**)&entries); }
            }
            while (count == page);
        }
        finally { PInvoke.FwpmFilterDestroyEnumHandle0(engine, enumeration); }
        return found;
    }

    private static void Remove(FWPM_ENGINE_HANDLE engine, Func<Guid, bool> which)
    {
        foreach (var (key, id) in OwnFilters(engine))
        {
            if (!which(key)) continue;
            var result = PInvoke.FwpmFilterDeleteById0(engine, id);
            if (result != FWP_E.FWP_E_FILTER_NOT_FOUND) Check(result);
        }
    }

    private static void AddSubLayer(FWPM_ENGINE_HANDLE engine)
    {
        fixed (char* name = "Welvifen Kill Switch")
        {
            var subLayer = new FWPM_SUBLAYER0
            {
                subLayerKey = SubLayer,
                displayData = new FWPM_DISPLAY_DATA0 { name = name },
                flags = FWPM_SUBLAYER_FLAGS.FWPM_SUBLAYER_FLAG_PERSISTENT,
                weight = 0x8000,
            };
            var result = PInvoke.FwpmSubLayerAdd0(engine, &subLayer, default);
            if (result != FWP_E.FWP_E_ALREADY_EXISTS) Check(result);
        }
    }

    private static void AddProgram(FWPM_ENGINE_HANDLE engine, string rule, Guid layer, string program)
    {
        if (!File.Exists(program)) throw new FileNotFoundException("A program the guard lets through is missing.", program);
        FWP_BYTE_BLOB* appId = null;
        fixed (char* path = program) Check(PInvoke.FwpmGetAppIdFromFileName0(path, &appId));
        try
        {
            var condition = new FWPM_FILTER_CONDITION0 { fieldKey = PInvoke.FWPM_CONDITION_ALE_APP_ID, matchType = FWP_MATCH_TYPE.FWP_MATCH_EQUAL };
            condition.conditionValue.type = FWP_DATA_TYPE.FWP_BYTE_BLOB_TYPE;
            condition.conditionValue.Anonymous.byteBlob = appId;
            Add(engine, rule, layer, FWP_ACTION_TYPE.FWP_ACTION_PERMIT, 10, [condition]);
        }
        finally { PInvoke.FwpmFreeMemory0((void**)&appId); }
    }

    private static void AddTunnel(FWPM_ENGINE_HANDLE engine, ulong luid)
    {
        foreach (var (name, layer, _) in Layers)
        {
            var condition = new FWPM_FILTER_CONDITION0 { fieldKey = PInvoke.FWPM_CONDITION_IP_LOCAL_INTERFACE, matchType = FWP_MATCH_TYPE.FWP_MATCH_EQUAL };
            condition.conditionValue.type = FWP_DATA_TYPE.FWP_UINT64;
            condition.conditionValue.Anonymous.uint64 = &luid;
            Add(engine, name + "/tunnel", layer, FWP_ACTION_TYPE.FWP_ACTION_PERMIT, 12, [condition]);
        }
    }

    private static FWPM_FILTER_CONDITION0 Scalar(Guid field, FWP_MATCH_TYPE match, FWP_DATA_TYPE type, uint value)
    {
        var condition = new FWPM_FILTER_CONDITION0 { fieldKey = field, matchType = match };
        condition.conditionValue.type = type;
        switch (type)
        {
            case FWP_DATA_TYPE.FWP_UINT8: condition.conditionValue.Anonymous.uint8 = checked((byte)value); break;
            case FWP_DATA_TYPE.FWP_UINT16: condition.conditionValue.Anonymous.uint16 = checked((ushort)value); break;
            default: condition.conditionValue.Anonymous.uint32 = value; break;
        }
        return condition;
    }

    private static void Add(FWPM_ENGINE_HANDLE engine, string rule, Guid layer, FWP_ACTION_TYPE action, byte weight,
        ReadOnlySpan<FWPM_FILTER_CONDITION0> conditions)
    {
        fixed (char* name = "Welvifen Kill Switch: " + rule)
        fixed (FWPM_FILTER_CONDITION0* condition = conditions)
        {
            var filter = new FWPM_FILTER0
            {
                filterKey = Key(rule),
                displayData = new FWPM_DISPLAY_DATA0 { name = name },
                flags = FWPM_FILTER_FLAGS.FWPM_FILTER_FLAG_PERSISTENT,
                layerKey = layer,
                subLayerKey = SubLayer,
                numFilterConditions = (uint)conditions.Length,
                filterCondition = condition,
            };
            // Within the sublayer the heavier filter decides: permits (10, the tunnel 12) win over
            // the block (0).
            filter.weight.type = FWP_DATA_TYPE.FWP_UINT8;
            filter.weight.Anonymous.uint8 = weight;
            filter.action.type = action;
            ulong id;
            Check(PInvoke.FwpmFilterAdd0(engine, &filter, default, &id));
        }
    }

    private static ulong? TunnelLuid()
    {
        if (WindowsTunnelAddress.CaptureAdapterId() is not { } id) return null;
        var adapter = Guid.Parse(id);
        NET_LUID_LH luid;
        var error = PInvoke.ConvertInterfaceGuidToLuid(&adapter, &luid);
        if (error != WIN32_ERROR.NO_ERROR) throw new Win32Exception((int)error);
        return luid.Value;
    }

    private static void Check(uint result)
    {
        if (result != 0) throw new Win32Exception(unchecked((int)result));
    }
}
