namespace TELTATRO.CreateAReport.Data;

/// <summary>
/// A finished report to keep, referring to the answer it was built from by conversation and tool-use ID.
/// </summary>
public sealed class SaveByReferenceRequest
{
    public string Name { get; set; } = "";
    public Guid ConversationID { get; set; }
    /// <summary>
    /// Together with ConversationID, this picks out the answer the report is built from.
    /// </summary>
    public string ToolUseID { get; set; } = "";
    /// <summary>Whether the report is to be kept for the whole company.</summary>
    public bool CompanyWide { get; set; }
    /// <summary>The name shown on a listing's "Created by" column.</summary>
    public string? SavedByName { get; set; }
}
