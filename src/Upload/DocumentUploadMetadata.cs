/*
 * Builds the metadata that travels with an uploaded scan and flattens it into string form fields.
 * Create fills a whole-document record from the app settings and the scan request, and CreatePage
 * reuses it to make a per-page record whose idempotency key comes from the scan session.
 * ToFormFields turns either kind into a case-insensitive map with snake_case keys. It leaves out
 * optional session, page and test fields unless they hold a value.
 */
using SOLVOTRA.ScannerAgent.Tray.Configuration;
using SOLVOTRA.ScannerAgent.Tray.Integration;

namespace SOLVOTRA.ScannerAgent.Tray.Upload;

internal sealed class DocumentUploadMetadata
{
    public string SourceSystem { get; set; } = "scanner_agent";

    public string ExternalDocumentKey { get; set; } = string.Empty;

    /// <summary>
    /// Create puts a fresh random GUID (32 hex digits, no dashes) here on every call. CreatePage
    /// overwrites it with a key built from the session and page number, so the same page always
    /// gets the same key.
    /// </summary>
    public string IdempotencyKey { get; set; } = string.Empty;

    public string ScannerId { get; set; } = string.Empty;

    public string DeviceName { get; set; } = string.Empty;

    public string AgentVersion { get; set; } = "0.1.0";

    public string SiteCode { get; set; } = string.Empty;

    public string BranchId { get; set; } = string.Empty;

    public string ScanMode { get; set; } = string.Empty;

    public int Dpi { get; set; }

    public string ColorMode { get; set; } = string.Empty;

    public string FileFormat { get; set; } = "pdf";

    public bool DuplexEnabled { get; set; }

    public bool FeederEnabled { get; set; } = true;

    public int PageCount { get; set; } = 1;

    public string ScanSessionId { get; set; } = string.Empty;

    /// <summary>
    /// PageNo and PageSequence stay null for whole-document uploads. ToFormFields sends them only
    /// when they have a value.
    /// </summary>
    public int? PageNo { get; set; }

    public int? PageSequence { get; set; }

    /// <summary>
    /// Neither factory sets TestMode. It reaches the form only if a caller assigns a non-blank
    /// value.
    /// </summary>
    public string TestMode { get; set; } = string.Empty;

    /// <summary>
    /// ScannerId falls back to the configured identity when the request's value is blank.
    /// AgentVersion is the first three parts of the assembly version, or "0.1.0" if the assembly
    /// has none. ScanMode comes from DuplexEnabled. PageCount is raised to at least 1, so 0 or -3
    /// both become 1.
    /// </summary>
    public static DocumentUploadMetadata Create(AppSettings settings, ScanRequest scanRequest, string deviceName, string localDocumentId, int pageCount = 1)
    {
        return new DocumentUploadMetadata
        {
            SourceSystem = "scanner_agent",
            ExternalDocumentKey = localDocumentId,
            IdempotencyKey = Guid.NewGuid().ToString("N"),
            ScannerId = string.IsNullOrWhiteSpace(scanRequest.ScannerId) ? settings.Identity.ScannerId : scanRequest.ScannerId,
            DeviceName = deviceName,
            AgentVersion = typeof(DocumentUploadMetadata).Assembly.GetName().Version?.ToString(3) ?? "0.1.0",
            SiteCode = settings.Identity.SiteCode,
            BranchId = settings.Identity.BranchId,
            ScanMode = scanRequest.DuplexEnabled ? "duplex" : "simplex",
            Dpi = scanRequest.Dpi,
            ColorMode = scanRequest.ColorMode,
            FileFormat = scanRequest.FileFormat,
            DuplexEnabled = scanRequest.DuplexEnabled,
            FeederEnabled = scanRequest.FeederEnabled,
            PageCount = Math.Max(1, pageCount)
        };
    }

    public static DocumentUploadMetadata CreatePage(AppSettings settings, ScanRequest scanRequest, string deviceName, string localDocumentId, string scanSessionId, int pageNo, int pageSequence)
    {
        var metadata = Create(settings, scanRequest, deviceName, localDocumentId, pageCount: 1);
        metadata.ExternalDocumentKey = localDocumentId;
        // The page number is padded to four digits. For example, session "s1" and page 7 give
        // "s1:page:0007", while page 12345 prints all five digits.
        metadata.IdempotencyKey = $"{scanSessionId}:page:{pageNo:0000}";
        metadata.ScanSessionId = scanSessionId;
        metadata.PageNo = pageNo;
        metadata.PageSequence = pageSequence;
        return metadata;
    }

    public IReadOnlyDictionary<string, string> ToFormFields()
    {
        // Keys are compared ignoring case. Booleans are written as lowercase "true"/"false", and
        // numbers use ToString.
        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["source_system"] = SourceSystem,
            ["external_document_key"] = ExternalDocumentKey,
            ["idempotency_key"] = IdempotencyKey,
            ["scanner_id"] = ScannerId,
            ["device_name"] = DeviceName,
            ["agent_version"] = AgentVersion,
            ["site_code"] = SiteCode,
            ["branch_id"] = BranchId,
            ["scan_mode"] = ScanMode,
            ["dpi"] = Dpi.ToString(),
            ["color_mode"] = ColorMode,
            ["file_format"] = FileFormat,
            ["duplex_enabled"] = DuplexEnabled ? "true" : "false",
            ["feeder_enabled"] = FeederEnabled ? "true" : "false",
            ["page_count"] = PageCount.ToString()
        };

        // Blank or whitespace session ids and test modes are left out rather than sent empty.
        if (!string.IsNullOrWhiteSpace(ScanSessionId))
        {
            fields["scan_session_id"] = ScanSessionId;
        }

        if (PageNo.HasValue)
        {
            fields["page_no"] = PageNo.Value.ToString();
        }

        if (PageSequence.HasValue)
        {
            fields["page_sequence"] = PageSequence.Value.ToString();
        }

        if (!string.IsNullOrWhiteSpace(TestMode))
        {
            fields["test_mode"] = TestMode;
        }

        return fields;
    }
}
