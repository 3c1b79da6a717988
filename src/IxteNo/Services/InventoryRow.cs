namespace IxteNo.Services;

/// <summary>A stock-take session. <c>Summary</c> is a short text of the lines counted so far.</summary>
public record InventoryRow(long Id, string Name, long? GroupId, string? Group, string Status,
    string? Note, string? CreatedBy, string CreatedAt, string? ClosedAt, int Counted,
    string? Summary);
