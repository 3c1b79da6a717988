/*
 * Records for an import: the request with its token, column map and update flag, each planned item
 * with its status and message, and the plan's totals.
 */
namespace IxteNo.Services;

public record ImportReq(string Token, Dictionary<string, int> Cols, bool UpdateExisting = false);

public record ImportItem(string Name, string? Reference, string? Group, int Variants, decimal Stock, decimal Price, string Status, string Message, int FirstRow);

public record ImportPlan(int Total, int New, int Existing, int Errors, int Variants, decimal Stock, List<ImportItem> Items);
