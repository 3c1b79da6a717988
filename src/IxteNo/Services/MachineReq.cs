/*
 * Positional record holding a machine's name, account, fees, days and active flag.
 */
namespace IxteNo.Services;

public record MachineReq(
    string Name, long AccountId, decimal DebitFee, int DebitDays,
    decimal CreditFee, int CreditDays, decimal InstFee, int InstDays, bool Active = true);
