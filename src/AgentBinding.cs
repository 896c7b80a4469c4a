/*
 * Holds the settings for one agent binding. These cover its identity, its signing key name, its
 * role, and its log, UDP and HQSL sources. Normalize fills in defaults and, for the lookup-only
 * role, clears every ingest and image setting. Clone and CopyEditableValuesFrom copy every
 * property and give the receiver its own copy of the search-path list, so edits to one instance
 * never change the other's list.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Forms;

namespace DalriRix.Agent;

internal sealed class AgentBinding
{
    public const string DefaultCredentialTarget = "dalririx/windows-agent-token";

    public string DisplayName { get; set; } = "";
    public string HamlogHdbPath { get; set; } = "";
    public string AgentId { get; set; } = "";
    public string CredentialTarget { get; set; } = DefaultCredentialTarget;
    public string SigningKeyName { get; set; } = "";
    public bool Enabled { get; set; } = true;
    /// <summary>full | lookup-only</summary>
    public string Role { get; set; } = AgentRoles.Full;
    public string LocalDatabaseId { get; set; } = "";
    /// <summary>
    /// IsLookupOnly is computed from Role, so it is kept out of JSON. The comparison ignores case,
    /// so "LOOKUP-ONLY" also counts.
    /// </summary>
    [JsonIgnore]
    public bool IsLookupOnly => string.Equals(Role, AgentRoles.LookupOnly, StringComparison.OrdinalIgnoreCase);
    /// <summary>One-shot large full-table sync consent.</summary>
    public bool ApproveNextHdbMassChange { get; set; }
    public string WsjtXLogPath { get; set; } = "";
    public string JtAlertAdifLogPath { get; set; } = "";
    public bool WsjtXUdpEnabled { get; set; }
    public string WsjtXUdpBindAddress { get; set; } = "127.0.0.1";
    public int WsjtXUdpPort { get; set; } = 2237;
    public bool HqslFolderScanEnabled { get; set; }
    public string HqslFolderPath { get; set; } = "";
    public bool HqslImageServeEnabled { get; set; }
    public List<string> HqslImageSearchPaths { get; set; } = new();

    /// <summary>既定値を補い、役割が lookup-only なら取込系の設定を空にする。</summary>
    public void Normalize()
    {
        // A blank or whitespace-only bind address falls back to loopback; any other value is
        // trimmed.
        WsjtXUdpBindAddress = string.IsNullOrWhiteSpace(WsjtXUdpBindAddress) ? "127.0.0.1" : WsjtXUdpBindAddress.Trim();
        // Keeps the port in the valid range, so 0 becomes 1 and 70000 becomes 65535.
        WsjtXUdpPort = Math.Clamp(WsjtXUdpPort, 1, 65535);
        if (string.IsNullOrWhiteSpace(CredentialTarget)) CredentialTarget = DefaultCredentialTarget;
        // Canonicalises Role. A case-insensitive lookup-only match becomes AgentRoles.LookupOnly,
        // and any other value, including empty or unknown text, becomes AgentRoles.Full.
        Role = IsLookupOnly ? AgentRoles.LookupOnly : AgentRoles.Full;
        if (IsLookupOnly)
        {
            // lookup-only は取込・可視化系を持たない。
            HamlogHdbPath = "";
            WsjtXLogPath = "";
            JtAlertAdifLogPath = "";
            WsjtXUdpEnabled = false;
            HqslFolderScanEnabled = false;
            HqslFolderPath = "";
            HqslImageServeEnabled = false;
            // Assigns a fresh list instead of clearing the old one, so another instance that holds
            // the old list keeps its entries.
            HqslImageSearchPaths = new List<string>();
        }
    }

    /// <summary>署名・送信 API で使う鍵名（未設定は既定）。</summary>
    public string ResolveSigningKeyName()
    {
        // The stored name is trimmed; a null, empty or whitespace-only name falls back to the
        // store's default key name.
        if (!string.IsNullOrWhiteSpace(SigningKeyName)) return SigningKeyName.Trim();
        return AgentSigningKeyStore.DefaultKeyName;
    }

    /// <summary>
    /// ToList gives the clone its own search-path list, and a null list becomes an empty one.
    /// </summary>
    public AgentBinding Clone() => new()
    {
        DisplayName = DisplayName,
        HamlogHdbPath = HamlogHdbPath,
        AgentId = AgentId,
        CredentialTarget = CredentialTarget,
        SigningKeyName = SigningKeyName,
        Enabled = Enabled,
        Role = Role,
        LocalDatabaseId = LocalDatabaseId,
        ApproveNextHdbMassChange = ApproveNextHdbMassChange,
        WsjtXLogPath = WsjtXLogPath,
        JtAlertAdifLogPath = JtAlertAdifLogPath,
        WsjtXUdpEnabled = WsjtXUdpEnabled,
        WsjtXUdpBindAddress = WsjtXUdpBindAddress,
        WsjtXUdpPort = WsjtXUdpPort,
        HqslFolderScanEnabled = HqslFolderScanEnabled,
        HqslFolderPath = HqslFolderPath,
        HqslImageServeEnabled = HqslImageServeEnabled,
        HqslImageSearchPaths = (HqslImageSearchPaths ?? new List<string>()).ToList(),
    };

    /// <summary>
    /// source の全設定値をこのインスタンスへ写す（検索パス一覧は複製する）。
    /// </summary>
    public void CopyEditableValuesFrom(AgentBinding source)
    {
        DisplayName = source.DisplayName;
        HamlogHdbPath = source.HamlogHdbPath;
        AgentId = source.AgentId;
        CredentialTarget = source.CredentialTarget;
        SigningKeyName = source.SigningKeyName;
        Enabled = source.Enabled;
        Role = source.Role;
        LocalDatabaseId = source.LocalDatabaseId;
        ApproveNextHdbMassChange = source.ApproveNextHdbMassChange;
        WsjtXLogPath = source.WsjtXLogPath;
        JtAlertAdifLogPath = source.JtAlertAdifLogPath;
        WsjtXUdpEnabled = source.WsjtXUdpEnabled;
        WsjtXUdpBindAddress = source.WsjtXUdpBindAddress;
        WsjtXUdpPort = source.WsjtXUdpPort;
        HqslFolderScanEnabled = source.HqslFolderScanEnabled;
        HqslFolderPath = source.HqslFolderPath;
        HqslImageServeEnabled = source.HqslImageServeEnabled;
        // Copies the list, as Clone does, so later edits to source's list do not show up here.
        HqslImageSearchPaths = (source.HqslImageSearchPaths ?? new List<string>()).ToList();
    }
}
