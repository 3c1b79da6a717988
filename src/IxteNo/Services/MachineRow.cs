/*
 * Describes one machine: its linked account, active flag, and a fee and day count for debit,
 * credit and Inst payments.
 */
namespace IxteNo.Services;

public record MachineRow(long Id, string Name, long AccountId, string Account,
    decimal DebitFee, int DebitDays, decimal CreditFee, int CreditDays,
    decimal InstFee, int InstDays, bool Active);
