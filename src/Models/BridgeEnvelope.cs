/*
 * Plain data shapes for bridge JSON messages: an envelope carrying a message type, an optional
 * request id and a raw payload, plus request and result shapes for printing and opening a cash
 * drawer.
 */
using System.Text.Json;

namespace BrileVik.Windows.Models;

public sealed class BridgeEnvelope
{
    public string type { get; set; }

    public string? requestId { get; set; }

    /// <summary>
    /// Held as an unparsed JsonElement; if never assigned, its default has ValueKind Undefined.
    /// </summary>
    public JsonElement payload { get; set; }
}

public sealed class EposPrintRequest
{
    public string address { get; set; } = string.Empty;

    public string request { get; set; } = string.Empty;

    public int timeout { get; set; }

    public string printJobId { get; set; } = string.Empty;
}

public sealed class EposTransportResult
{
    public bool success { get; set; }

    public string code { get; set; } = string.Empty;

    public long status { get; set; }

    public int battery { get; set; }

    public string printjobid { get; set; } = string.Empty;

    public int httpStatus { get; set; }

    public string raw { get; set; } = string.Empty;
}

public sealed class CashDrawerOpenRequest
{
    public string address { get; set; } = string.Empty;
}
