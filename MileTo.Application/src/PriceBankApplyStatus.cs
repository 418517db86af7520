/*
 * Outcome of applying the price bank, with explicit values from 0 to 2.
 */
namespace MileTo;

public enum PriceBankApplyStatus
{
    Applied = 0,
    NothingToApply = 1,
    BlockedByFrozenPrices = 2
}
